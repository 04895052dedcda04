// Stand-in for Emgu CV (the .NET wrapper of OpenCV): the feature detector this project hands to
// CvInvoke.FindCirclesGrid, created through OpenCvSharp4.
namespace Emgu.CV.Features2D
{
    public abstract class Feature2D
    {
        internal OpenCvSharp.Feature2D Detector;
    }

    /// <summary>Settings of a SimpleBlobDetector; the project passes none (null: OpenCV's defaults).</summary>
    public class SimpleBlobDetectorParams { }

    public class SimpleBlobDetector : Feature2D
    {
        public SimpleBlobDetector(SimpleBlobDetectorParams parameters)
        {
            Detector = OpenCvSharp.SimpleBlobDetector.Create();
        }
    }
}
