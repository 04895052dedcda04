// Stand-in for Emgu CV (the .NET wrapper of OpenCV): the vectors this project fills and reads,
// handed on to OpenCvSharp4 as Mats of points (one Mat per view for the vectors of vectors).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.Structure;

namespace Emgu.CV.Util
{
    /// <summary>An error reported by OpenCV.</summary>
    public class CvException : Exception
    {
        public CvException(string message) : base(message) { }
    }

    public class VectorOfPointF : IInputOutputArray, ICvData, IDisposable
    {
        private readonly List<PointF> items_ = new List<PointF>();

        public VectorOfPointF() { }
        /// <summary>A vector of size zero points.</summary>
        public VectorOfPointF(int size) { items_.AddRange(new PointF[size]); }
        public VectorOfPointF(PointF[] values) { Push(values); }

        public void Push(PointF[] values) => items_.AddRange(values);
        public int Size => items_.Count;
        public PointF this[int index] => items_[index];

        OpenCvSharp.Mat ICvData.ToCv()
        {
            var m = new OpenCvSharp.Mat(items_.Count, 1, OpenCvSharp.MatType.CV_32FC2);
            if (items_.Count > 0)
                m.SetArray(items_.Select(p => new OpenCvSharp.Point2f(p.X, p.Y)).ToArray());
            return m;
        }

        void ICvData.FromCv(OpenCvSharp.Mat m)
        {
            var pts = new float[m.Total() * m.Channels()];
            CvData.FromMat(m, pts);
            items_.Clear();
            for (int i = 0; i + 1 < pts.Length; i += 2)
                items_.Add(new PointF(pts[i], pts[i + 1]));
        }

        public void Dispose() { }
    }

    public class VectorOfPoint3D32F : IInputOutputArray, ICvData
    {
        private readonly List<MCvPoint3D32f> items_ = new List<MCvPoint3D32f>();

        public VectorOfPoint3D32F() { }
        public VectorOfPoint3D32F(MCvPoint3D32f[] values) { items_.AddRange(values); }

        OpenCvSharp.Mat ICvData.ToCv()
        {
            var m = new OpenCvSharp.Mat(items_.Count, 1, OpenCvSharp.MatType.CV_32FC3);
            if (items_.Count > 0)
                m.SetArray(items_.Select(p => new OpenCvSharp.Point3f(p.X, p.Y, p.Z)).ToArray());
            return m;
        }

        void ICvData.FromCv(OpenCvSharp.Mat m)
        {
            var pts = new float[m.Total() * m.Channels()];
            CvData.FromMat(m, pts);
            items_.Clear();
            for (int i = 0; i + 2 < pts.Length; i += 3)
                items_.Add(new MCvPoint3D32f(pts[i], pts[i + 1], pts[i + 2]));
        }
    }

    /// <summary>Points of several views.</summary>
    public class VectorOfVectorOfPointF : IInputArray, ICvViews, IDisposable
    {
        private readonly List<VectorOfPointF> views_ = new List<VectorOfPointF>();

        public VectorOfVectorOfPointF(params PointF[][] values) { views_.AddRange(values.Select(v => new VectorOfPointF(v))); }
        public VectorOfVectorOfPointF(params VectorOfPointF[] values) { views_.AddRange(values); }

        OpenCvSharp.Mat[] ICvViews.ToCvViews() => views_.Select(v => ((ICvData)v).ToCv()).ToArray();
        void ICvViews.FromCvViews(OpenCvSharp.Mat[] views) => throw new NotSupportedException();

        public void Dispose() { }
    }

    /// <summary>Object points of several views.</summary>
    public class VectorOfVectorOfPoint3D32F : IInputArray, ICvViews, IDisposable
    {
        private readonly List<VectorOfPoint3D32F> views_ = new List<VectorOfPoint3D32F>();

        public VectorOfVectorOfPoint3D32F(params MCvPoint3D32f[][] values) { views_.AddRange(values.Select(v => new VectorOfPoint3D32F(v))); }
        public VectorOfVectorOfPoint3D32F(params VectorOfPoint3D32F[] values) { views_.AddRange(values); }

        OpenCvSharp.Mat[] ICvViews.ToCvViews() => views_.Select(v => ((ICvData)v).ToCv()).ToArray();
        void ICvViews.FromCvViews(OpenCvSharp.Mat[] views) => throw new NotSupportedException();

        public void Dispose() { }
    }

    /// <summary>One Mat per view, e.g. the rotation vectors of a calibration.</summary>
    public class VectorOfMat : IOutputArray, ICvViews, IDisposable
    {
        private readonly List<Mat> items_ = new List<Mat>();

        OpenCvSharp.Mat[] ICvViews.ToCvViews() => items_.Select(m => CvData.In(m)).ToArray();
        void ICvViews.FromCvViews(OpenCvSharp.Mat[] views)
        {
            items_.Clear();
            items_.AddRange(views.Select(v => new Mat(v)));
        }

        public void Dispose() { }
    }
}
