// Stand-in for Emgu CV (the .NET wrapper of OpenCV): only the types and members this project
// calls, each handing the work on to OpenCvSharp4. The value types here are plain structs that
// load no native code.
namespace Emgu.CV.Structure
{
    public struct MCvPoint3D32f
    {
        public float X;
        public float Y;
        public float Z;
        public MCvPoint3D32f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct MCvPoint3D64f
    {
        public double X;
        public double Y;
        public double Z;
        public MCvPoint3D64f(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Stop after max_iter iterations or when a step changes less than epsilon.</summary>
    public struct MCvTermCriteria
    {
        internal CvEnum.TermCritType type;
        internal int max_iter;
        internal double epsilon;
        public MCvTermCriteria(int maxIteration, double eps)
        {
            type = CvEnum.TermCritType.Iter | CvEnum.TermCritType.Eps;
            max_iter = maxIteration;
            epsilon = eps;
        }
    }

    /// <summary>One-channel colour.</summary>
    public struct Gray
    {
        public double Intensity;
        public Gray(double intensity) { Intensity = intensity; }
    }
}
