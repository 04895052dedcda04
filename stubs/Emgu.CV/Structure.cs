// Stand-in for Emgu CV (the .NET wrapper of OpenCV): only the types and members this project
// calls, each handing the work on to OpenCvSharp4. The value types here are plain structs that
// load no native code.
namespace Emgu.CV
{
    /// <summary>A colour of an Image: its channel count and values.</summary>
    public interface IColor
    {
        int Dimension { get; }
        Structure.MCvScalar MCvScalar { get; set; }
    }
}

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

    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
    }

    /// <summary>Stop after max_iter iterations or when a step changes less than epsilon.</summary>
    public struct MCvTermCriteria
    {
        public CvEnum.TermCritType type;
        public int max_iter;
        public double epsilon;
        public MCvTermCriteria(int maxIteration, double eps)
        {
            type = CvEnum.TermCritType.Iter | CvEnum.TermCritType.Eps;
            max_iter = maxIteration;
            epsilon = eps;
        }
    }

    /// <summary>One-channel colour.</summary>
    public struct Gray : IColor
    {
        public double Intensity;
        public Gray(double intensity) { Intensity = intensity; }
        public int Dimension => 1;
        public MCvScalar MCvScalar
        {
            get { return new MCvScalar(Intensity); }
            set { Intensity = value.V0; }
        }
    }
}
