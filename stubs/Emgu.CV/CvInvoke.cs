// Stand-in for Emgu CV (the .NET wrapper of OpenCV): the OpenCV functions this project calls,
// with Emgu's argument order, each handing the work on to OpenCvSharp4 (Cv2, Cv2.FishEye).
using System;
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv2 = OpenCvSharp.Cv2;
using CvMat = OpenCvSharp.Mat;

namespace Emgu.CV
{
    internal static class Run
    {
        /// <summary>Runs an OpenCvSharp call and reports OpenCV's errors as CvException.</summary>
        internal static T Cv<T>(Func<T> call)
        {
            try { return call(); }
            catch (OpenCvSharp.OpenCVException e) { throw new CvException(e.Message); }
        }
        internal static void Cv(Action call) => Cv(() => { call(); return 0; });

        internal static OpenCvSharp.Size Size(Size s) => new OpenCvSharp.Size(s.Width, s.Height);
        internal static OpenCvSharp.TermCriteria Term(MCvTermCriteria t) => new OpenCvSharp.TermCriteria((OpenCvSharp.CriteriaTypes)t.type, t.max_iter, t.epsilon);

        internal static CvMat[] Views(IInputArray a) => ((ICvViews)a).ToCvViews();

        /// <summary>
        /// Writes one vector per view: into a VectorOfMat one Mat each, into any other array a
        /// column of 3-channel elements, one per view.
        /// </summary>
        internal static void OutViews(IOutputArray a, CvMat[] views)
        {
            if (a == null)
                return;
            if (a is ICvViews v)
            {
                v.FromCvViews(views);
                return;
            }
            var m = new CvMat(views.Length, 1, OpenCvSharp.MatType.CV_64FC3);
            for (int i = 0; i < views.Length; i++)
            {
                var d = new double[3];
                CvData.FromMat(views[i], d);
                m.Set(i, 0, new OpenCvSharp.Vec3d(d[0], d[1], d[2]));
            }
            CvData.Out(a, m);
        }
    }

    public static class CvInvoke
    {
        public static void Laplacian(IInputArray src, IOutputArray dst, DepthType ddepth, int ksize, double scale, double delta, BorderType borderType)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.Laplacian(CvData.In(src), res, (int)ddepth, ksize, scale, delta, (OpenCvSharp.BorderTypes)borderType));
            CvData.Out(dst, res);
        }

        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY, BorderType borderType)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.GaussianBlur(CvData.In(src), res, Run.Size(ksize), sigmaX, sigmaY, (OpenCvSharp.BorderTypes)borderType));
            CvData.Out(dst, res);
        }

        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx, double fy, Inter interpolation)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.Resize(CvData.In(src), res, Run.Size(dsize), fx, fy, (OpenCvSharp.InterpolationFlags)interpolation));
            CvData.Out(dst, res);
        }

        public static bool FindChessboardCorners(IInputArray image, Size patternSize, IOutputArray corners, CalibCbType flags)
        {
            var res = new CvMat();
            bool found = Run.Cv(() => Cv2.FindChessboardCorners(CvData.In(image), Run.Size(patternSize), res, (OpenCvSharp.ChessboardFlags)flags));
            CvData.Out(corners, res);
            return found;
        }

        /// <summary>Refines the corners in place.</summary>
        public static void CornerSubPix(IInputArray image, IInputOutputArray corners, Size win, Size zeroZone, MCvTermCriteria criteria)
        {
            var m = CvData.In(corners);
            var pts = new float[m.Total() * 2];
            CvData.FromMat(m, pts);
            var input = Enumerable.Range(0, pts.Length / 2).Select(i => new OpenCvSharp.Point2f(pts[2 * i], pts[2 * i + 1])).ToArray();
            var refined = Run.Cv(() => Cv2.CornerSubPix(CvData.In(image), input, Run.Size(win), Run.Size(zeroZone), Run.Term(criteria)));
            var res = new CvMat(refined.Length, 1, OpenCvSharp.MatType.CV_32FC2);
            if (refined.Length > 0)
                res.SetArray(refined);
            CvData.Out(corners, res);
        }

        public static bool FindCirclesGrid(IInputArray image, Size patternSize, IOutputArray centers, CalibCgType flags, Feature2D featureDetector)
        {
            var res = new CvMat();
            bool found = Run.Cv(() => Cv2.FindCirclesGrid(CvData.In(image), Run.Size(patternSize), res, (OpenCvSharp.FindCirclesGridFlags)flags, featureDetector?.Detector));
            CvData.Out(centers, res);
            return found;
        }

        /// <summary>dst = alpha * src1 * src2 + beta * src3 (src3 may be null).</summary>
        public static void Gemm(IInputArray src1, IInputArray src2, double alpha, IInputArray src3, double beta, IOutputArray dst, GemmType tAbc)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.Gemm(CvData.In(src1), CvData.In(src2), alpha, CvData.In(src3) ?? new CvMat(), beta, res, (OpenCvSharp.GemmFlags)tAbc));
            CvData.Out(dst, res);
        }

        public static double Invert(IInputArray src, IOutputArray dst, DecompMethod method)
        {
            var res = new CvMat();
            double d = Run.Cv(() => Cv2.Invert(CvData.In(src), res, (OpenCvSharp.DecompTypes)method));
            CvData.Out(dst, res);
            return d;
        }

        /// <summary>Rotation vector to rotation matrix or back.</summary>
        public static void Rodrigues(IInputArray src, IOutputArray dst, IOutputArray jacobian = null)
        {
            var res = new CvMat();
            var jac = new CvMat();
            Run.Cv(() => Cv2.Rodrigues(CvData.In(src), res, jac));
            CvData.Out(dst, res);
            CvData.Out(jacobian, jac);
        }

        /// <summary>Pixels to normalised coordinates (or to P's pixels when P is given).</summary>
        public static void UndistortPoints(IInputArray src, IOutputArray dst, IInputArray cameraMatrix, IInputArray distCoeffs,
            IInputArray R, IInputArray P)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.UndistortPoints(CvData.In(src), res, CvData.In(cameraMatrix), CvData.In(distCoeffs), CvData.InOrNone(R), CvData.InOrNone(P)));
            CvData.Out(dst, res);
        }

        public static void ProjectPoints(IInputArray objectPoints, IInputArray rvec, IInputArray tvec, IInputArray cameraMatrix, IInputArray distCoeffs,
            IOutputArray imagePoints, IOutputArray jacobian, double aspectRatio)
        {
            var res = new CvMat();
            var jac = new CvMat();
            Run.Cv(() => Cv2.ProjectPoints(CvData.In(objectPoints), CvData.In(rvec), CvData.In(tvec), CvData.In(cameraMatrix), CvData.In(distCoeffs),
                res, jacobian == null ? null : (OpenCvSharp.OutputArray)jac, aspectRatio));
            CvData.Out(imagePoints, res);
            CvData.Out(jacobian, jac);
        }

        /// <summary>Pose of the object points seen at the image points.</summary>
        public static bool SolvePnP(MCvPoint3D32f[] objectPoints, PointF[] imagePoints, IInputArray intrinsicMatrix, IInputArray distortionCoeffs,
            IOutputArray rotationVector, IOutputArray translationVector, bool useExtrinsicGuess, SolvePnpMethod flags)
        {
            var rvec = CvData.In(rotationVector);
            var tvec = CvData.In(translationVector);
            Run.Cv(() => Cv2.SolvePnP(CvData.In(new VectorOfPoint3D32F(objectPoints)), CvData.In(new VectorOfPointF(imagePoints)),
                CvData.In(intrinsicMatrix), CvData.In(distortionCoeffs), rvec, tvec, useExtrinsicGuess, (OpenCvSharp.SolvePnPMethod)flags));
            CvData.Out(rotationVector, rvec);
            CvData.Out(translationVector, tvec);
            // OpenCvSharp drops OpenCV's result (whether a pose was found): a pose was found when
            // OpenCV wrote one.
            return !rvec.Empty() && !tvec.Empty();
        }

        /// <summary>Intrinsics from several views of a pattern; returns the RMS reprojection error.</summary>
        public static double CalibrateCamera(IInputArray objectPoints, IInputArray imagePoints, Size imageSize,
            IInputOutputArray cameraMatrix, IInputOutputArray distortionCoeffs, IOutputArray rotationVectors, IOutputArray translationVectors,
            CalibType flags, MCvTermCriteria termCriteria)
        {
            var k = CvData.In(cameraMatrix);
            var d = CvData.In(distortionCoeffs);
            CvMat[] rvecs = null, tvecs = null;
            double err = Run.Cv(() => Cv2.CalibrateCamera(Run.Views(objectPoints), Run.Views(imagePoints), Run.Size(imageSize), k, d,
                out rvecs, out tvecs, (OpenCvSharp.CalibrationFlags)flags, Run.Term(termCriteria)));
            CvData.Out(cameraMatrix, k);
            CvData.Out(distortionCoeffs, d);
            Run.OutViews(rotationVectors, rvecs);
            Run.OutViews(translationVectors, tvecs);
            return err;
        }
    }

    /// <summary>OpenCV's fisheye camera model (k1..k4).</summary>
    public static class Fisheye
    {
        [Flags]
        public enum CalibrationFlag
        {
            /// <summary>
            /// Only four of the fisheye calibration flags are here, unlike Emgu's enum, which has
            /// more (such as FixK1 to FixK4); their values match OpenCV's, so the cast in Calibrate
            /// hands them on unchanged.
            /// </summary>
            UseIntrinsicGuess = 1, RecomputeExtrinsic = 2, CheckCond = 4, FixSkew = 8
        }

        /// <summary>Intrinsics (and per-view poses) from several views of a pattern; returns the RMS reprojection error.</summary>
        public static double Calibrate(IInputArray objectPoints, IInputArray imagePoints, Size imageSize,
            IInputOutputArray K, IInputOutputArray D, IOutputArray rvecs, IOutputArray tvecs, CalibrationFlag flags, MCvTermCriteria criteria)
        {
            var k = CvData.In(K);
            var d = CvData.In(D);
            System.Collections.Generic.IEnumerable<CvMat> r = null, t = null;
            double err = Run.Cv(() => Cv2.FishEye.Calibrate(Run.Views(objectPoints), Run.Views(imagePoints), Run.Size(imageSize), k, d,
                out r, out t, (OpenCvSharp.FishEyeCalibrationFlags)flags, Run.Term(criteria)));
            CvData.Out(K, k);
            CvData.Out(D, d);
            Run.OutViews(rvecs, r.ToArray());
            Run.OutViews(tvecs, t.ToArray());
            return err;
        }

        /// <summary>Pixels to normalised coordinates (or to P's pixels when P is given).</summary>
        public static void UndistorPoints(IInputArray distorted, IOutputArray undistorted, IInputArray K, IInputArray D, IInputArray R, IInputArray P)
        {
            var res = new CvMat();
            Run.Cv(() => Cv2.FishEye.UndistortPoints(CvData.In(distorted), res, CvData.In(K), CvData.In(D), CvData.InOrNone(R), CvData.InOrNone(P)));
            CvData.Out(undistorted, res);
        }

        public static void ProjectPoints(IInputArray objectPoints, IOutputArray imagePoints, IInputArray rvec, IInputArray tvec,
            IInputArray K, IInputArray D, double alpha, IOutputArray jacobian)
        {
            var res = new CvMat();
            var jac = new CvMat();
            Run.Cv(() => Cv2.FishEye.ProjectPoints(CvData.In(objectPoints), res, CvData.In(rvec), CvData.In(tvec), CvData.In(K), CvData.In(D),
                alpha, jacobian == null ? null : (OpenCvSharp.OutputArray)jac));
            CvData.Out(imagePoints, res);
            CvData.Out(jacobian, jac);
        }
    }
}
