// Stand-in for Emgu CV (the .NET wrapper of OpenCV): only the types and members this project
// calls, each handing the work on to OpenCvSharp4. Written from the callers.
using System;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    /// <summary>Anything a CvInvoke function reads.</summary>
    public interface IInputArray { }
    /// <summary>Anything a CvInvoke function writes.</summary>
    public interface IOutputArray : IInputArray { }
    /// <summary>Anything a CvInvoke function reads and writes.</summary>
    public interface IInputOutputArray : IOutputArray { }

    /// <summary>One array handed to OpenCvSharp as a Mat and filled back from a Mat.</summary>
    internal interface ICvData
    {
        OpenCvSharp.Mat ToCv();
        void FromCv(OpenCvSharp.Mat m);
    }

    /// <summary>An array of arrays (one per view), handed to OpenCvSharp as a list of Mats.</summary>
    internal interface ICvViews
    {
        OpenCvSharp.Mat[] ToCvViews();
        void FromCvViews(OpenCvSharp.Mat[] views);
    }

    internal static class CvData
    {
        internal static int Depth(Type t)
        {
            if (t == typeof(byte)) return OpenCvSharp.MatType.CV_8U;
            if (t == typeof(sbyte)) return OpenCvSharp.MatType.CV_8S;
            if (t == typeof(ushort)) return OpenCvSharp.MatType.CV_16U;
            if (t == typeof(short)) return OpenCvSharp.MatType.CV_16S;
            if (t == typeof(int)) return OpenCvSharp.MatType.CV_32S;
            if (t == typeof(float)) return OpenCvSharp.MatType.CV_32F;
            if (t == typeof(double)) return OpenCvSharp.MatType.CV_64F;
            throw new NotSupportedException("Depth type " + t);
        }

        /// <summary>Copies a managed array (rows x cols x channels values, row-major) into a new Mat.</summary>
        internal static unsafe OpenCvSharp.Mat ToMat(Array data, int rows, int cols, int channels)
        {
            var m = new OpenCvSharp.Mat(rows, cols, OpenCvSharp.MatType.MakeType(Depth(data.GetType().GetElementType()), channels));
            long bytes = Buffer.ByteLength(data);
            if (bytes == 0)
                return m;
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Buffer.MemoryCopy((void*)h.AddrOfPinnedObject(), (void*)m.Data, bytes, bytes); }
            finally { h.Free(); }
            return m;
        }

        /// <summary>Copies a Mat into a managed array of the same size, converting to its element type.</summary>
        internal static unsafe void FromMat(OpenCvSharp.Mat m, Array data)
        {
            long bytes = Buffer.ByteLength(data);
            if (bytes == 0)
                return;
            int depth = Depth(data.GetType().GetElementType());
            var src = m;
            if (src.Depth() != depth)
            {
                src = new OpenCvSharp.Mat();
                m.ConvertTo(src, OpenCvSharp.MatType.MakeType(depth, m.Channels()));
            }
            if (!src.IsContinuous())
                src = src.Clone();
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Buffer.MemoryCopy((void*)src.Data, (void*)h.AddrOfPinnedObject(), bytes, bytes); }
            finally { h.Free(); }
        }

        internal static OpenCvSharp.Mat In(IInputArray a) => a == null ? null : ((ICvData)a).ToCv();

        internal static OpenCvSharp.InputArray InOrNone(IInputArray a) => a == null ? null : OpenCvSharp.InputArray.Create(((ICvData)a).ToCv());

        internal static void Out(IOutputArray a, OpenCvSharp.Mat m)
        {
            if (a != null)
                ((ICvData)a).FromCv(m);
        }
    }

    /// <summary>
    /// An OpenCV matrix of any type. Outputs written into it replace its content, as in OpenCV.
    /// </summary>
    public class Mat : IInputOutputArray, ICvData
    {
        private OpenCvSharp.Mat cv_;

        public Mat() { cv_ = new OpenCvSharp.Mat(); }
        internal Mat(OpenCvSharp.Mat m) { cv_ = m; }

        public int Rows => cv_.Rows;
        public int Cols => cv_.Cols;
        public int NumberOfChannels => cv_.Channels();

        /// <summary>Same data seen with cn channels (0: unchanged) in the given number of rows.</summary>
        public Mat Reshape(int cn, int rows) => new Mat(cv_.Reshape(cn, rows));

        public void CopyTo(IOutputArray dst) => CvData.Out(dst, cv_.Clone());

        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false)
            where TColor : struct where TDepth : new()
        {
            var img = new Image<TColor, TDepth>(Cols, Rows);
            ((ICvData)img).FromCv(cv_);
            return img;
        }

        OpenCvSharp.Mat ICvData.ToCv() => cv_;
        void ICvData.FromCv(OpenCvSharp.Mat m) { cv_ = m; }
    }

    /// <summary>
    /// A matrix held in managed memory: Data is [rows, cols * channels], the channels of one
    /// element side by side. Constructors take (rows, cols[, channels]) as in Emgu.
    /// </summary>
    public class Matrix<TDepth> : IInputOutputArray, ICvData where TDepth : struct
    {
        private TDepth[,] data_;
        private int channels_;

        public Matrix(int rows, int cols, int channels)
        {
            data_ = new TDepth[rows, cols * channels];
            channels_ = channels;
        }
        public Matrix(int rows, int cols) : this(rows, cols, 1) { }
        public Matrix(TDepth[,] data)
        {
            data_ = data;
            channels_ = 1;
        }
        /// <summary>A column vector of the values.</summary>
        public Matrix(TDepth[] data) : this(data.Length, 1)
        {
            for (int i = 0; i < data.Length; i++)
                data_[i, 0] = data[i];
        }

        public TDepth[,] Data => data_;
        public int Rows => data_.GetLength(0);
        public int Cols => data_.GetLength(1) / channels_;
        public int NumberOfChannels => channels_;
        public int Width => Cols;
        public int Height => Rows;

        /// <summary>A Mat holding a copy of the values.</summary>
        public Mat Mat => new Mat(((ICvData)this).ToCv());

        public void SetZero() => Array.Clear(data_, 0, data_.Length);

        /// <summary>The same values as cn channels (0: unchanged) in the given number of rows.</summary>
        public Matrix<TDepth> Reshape(int cn, int rows)
        {
            int ch = cn == 0 ? channels_ : cn;
            var res = new Matrix<TDepth>(rows, data_.Length / (rows * ch), ch);
            Buffer.BlockCopy(data_, 0, res.data_, 0, Buffer.ByteLength(data_));
            return res;
        }

        OpenCvSharp.Mat ICvData.ToCv() => CvData.ToMat(data_, Rows, Cols, channels_);

        void ICvData.FromCv(OpenCvSharp.Mat m)
        {
            if (m.Rows != Rows || m.Cols != Cols || m.Channels() != channels_)
            {
                channels_ = m.Channels();
                data_ = new TDepth[m.Rows, m.Cols * channels_];
            }
            CvData.FromMat(m, data_);
        }
    }

    /// <summary>
    /// A one-channel (Gray, the only colour the project uses) image held in managed memory, Data is
    /// [rows, cols, 1]. Constructed from (width, height); indexed [row, col].
    /// </summary>
    public class Image<TColor, TDepth> : IInputOutputArray, ICvData where TColor : struct where TDepth : new()
    {
        private TDepth[,,] data_;

        public Image(int width, int height)
        {
            data_ = new TDepth[height, width, 1];
        }

        public int Rows => data_.GetLength(0);
        public int Cols => data_.GetLength(1);

        public TColor this[int row, int col]
        {
            get { return (TColor)(object)new Structure.Gray(Convert.ToDouble(data_[row, col, 0])); }
            set { data_[row, col, 0] = (TDepth)Convert.ChangeType(((Structure.Gray)(object)value).Intensity, typeof(TDepth)); }
        }

        /// <summary>A Mat holding a copy of the pixels.</summary>
        public Mat Mat => new Mat(((ICvData)this).ToCv());

        OpenCvSharp.Mat ICvData.ToCv() => CvData.ToMat(data_, Rows, Cols, data_.GetLength(2));

        void ICvData.FromCv(OpenCvSharp.Mat m)
        {
            if (m.Channels() != data_.GetLength(2))
                throw new NotSupportedException("Image of " + data_.GetLength(2) + " channels from a Mat of " + m.Channels());
            if (m.Rows != Rows || m.Cols != Cols)
                data_ = new TDepth[m.Rows, m.Cols, data_.GetLength(2)];
            CvData.FromMat(m, data_);
        }
    }
}
