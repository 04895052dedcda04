// Stand-in for Emgu CV (the .NET wrapper of OpenCV): the enums this project names, with
// OpenCV's values, handed on to OpenCvSharp4.
using System;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Default = -1, Cv8U = 0, Cv8S = 1, Cv16U = 2, Cv16S = 3, Cv32S = 4, Cv32F = 5, Cv64F = 6 }

    public enum BorderType { Constant = 0, Replicate = 1, Reflect = 2, Wrap = 3, Reflect101 = 4, Default = 4, Isolated = 16 }

    public enum DecompMethod { LU = 0, Svd = 1, Eig = 2, Cholesky = 3, QR = 4, Normal = 16 }

    [Flags]
    public enum CalibType { Default = 0 }

    public enum SolvePnpMethod { Iterative = 0 }

    [Flags]
    public enum GemmType { Default = 0, Src1Transpose = 1, Src2Transpose = 2, Src3Transpose = 4 }

    public enum Inter { Nearest = 0, Linear = 1, Cubic = 2, Area = 3, Lanczos4 = 4 }

    [Flags]
    public enum CalibCbType { Default = 0, AdaptiveThresh = 1, NormalizeImage = 2, FilterQuads = 4, FastCheck = 8 }

    [Flags]
    public enum CalibCgType { SymmetricGrid = 1, AsymmetricGrid = 2, Clustering = 4 }

    [Flags]
    public enum TermCritType { Iter = 1, Eps = 2 }
}
