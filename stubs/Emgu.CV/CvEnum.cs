// Stand-in for Emgu CV (the .NET wrapper of OpenCV): the enums this project names, with
// OpenCV's values, handed on to OpenCvSharp4.
using System;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv32F = 5 }

    public enum BorderType { Replicate = 1 }

    public enum DecompMethod { LU = 0 }

    public enum CalibType { Default = 0 }

    public enum SolvePnpMethod { Iterative = 0 }

    public enum GemmType { Default = 0 }

    public enum Inter { Linear = 1 }

    [Flags]
    public enum CalibCbType { AdaptiveThresh = 1, FastCheck = 8 }

    public enum CalibCgType { AsymmetricGrid = 2 }

    [Flags]
    internal enum TermCritType { Iter = 1, Eps = 2 }
}
