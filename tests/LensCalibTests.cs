using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using JalveTia;
using Newtonsoft.Json;
using Xunit;

namespace CyveTro.Tests
{
    /// <summary>
    /// Lens calibration (IntrinsicData, ExtrinsicData) on chessboard views projected here from a
    /// known camera: 640x480, a 9x6-corner board of 30 mm squares.
    /// </summary>
    public class LensCalibTests
    {
        const int W = 640, H = 480, Nx = 9, Ny = 6;
        const float Sq = 30;
        const double Fx = 520, Fy = 515, Cx = 322, Cy = 238;
        static readonly double[] PinholeD = { -0.12, 0.03, 0.004, 0.0012, -0.0009 }; // k1, k2, k3, p1, p2
        static readonly double[] FisheyeD = { 0.05, -0.02, 0.01, -0.004 };           // k1..k4

        static IntrinsicData Known(bool fisheye, int w = W, int h = H) => fisheye
            ? new IntrinsicData(w, h, (float)Fx, (float)Fy, (float)Cx, (float)Cy, 0.05f, -0.02f, 0.01f, -0.004f, float.NaN, float.NaN, float.NaN, float.NaN, 0, double.NaN)
            : new IntrinsicData(w, h, (float)Fx, (float)Fy, (float)Cx, (float)Cy, -0.12f, 0.03f, 0.004f, float.NaN, float.NaN, float.NaN, 0.0012f, -0.0009f, 0, double.NaN);

        /// <summary>Pixel of the camera-frame point (x, y, z) seen by the known camera.</summary>
        static PointF Project(bool fisheye, double x, double y, double z)
        {
            double a = x / z, b = y / z, r2 = a * a + b * b, xd, yd;
            if (fisheye)
            {
                double r = Math.Sqrt(r2), t = Math.Atan(r), t2 = t * t, k = FisheyeD[0] + t2 * (FisheyeD[1] + t2 * (FisheyeD[2] + t2 * FisheyeD[3]));
                double s = r > 0 ? t * (1 + t2 * k) / r : 1;
                xd = a * s; yd = b * s;
            }
            else
            {
                double[] d = PinholeD;
                double rad = 1 + r2 * (d[0] + r2 * (d[1] + r2 * d[2]));
                xd = a * rad + 2 * d[3] * a * b + d[4] * (r2 + 2 * a * a);
                yd = b * rad + d[3] * (r2 + 2 * b * b) + 2 * d[4] * a * b;
            }
            return new PointF((float)(Fx * xd + Cx), (float)(Fy * yd + Cy));
        }

        /// <summary>Rotation matrix of a rotation vector (Rodrigues).</summary>
        static double[,] Rot(double[] r)
        {
            double th = Math.Sqrt(r.Sum(v => v * v)), c = Math.Cos(th), s = Math.Sin(th);
            double x = r[0] / th, y = r[1] / th, z = r[2] / th;
            return new[,] {
                { c + (1 - c) * x * x, (1 - c) * x * y - s * z, (1 - c) * x * z + s * y },
                { (1 - c) * y * x + s * z, c + (1 - c) * y * y, (1 - c) * y * z - s * x },
                { (1 - c) * z * x - s * y, (1 - c) * z * y + s * x, c + (1 - c) * z * z } };
        }

        /// <summary>Translation that puts the board's centre at (dx, dy, dz) in front of the camera.</summary>
        static double[] Trl(double[,] R, double dx, double dy, double dz)
        {
            double ox = (Nx - 1) * Sq / 2, oy = (Ny - 1) * Sq / 2;
            return new[] { dx - R[0, 0] * ox - R[0, 1] * oy, dy - R[1, 0] * ox - R[1, 1] * oy, dz - R[2, 0] * ox - R[2, 1] * oy };
        }

        /// <summary>The board's corners, row by row, as the camera sees them in pose (r, t).</summary>
        static PointF[] View(bool fisheye, double[] r, double[] t)
        {
            var R = Rot(r);
            var pts = new List<PointF>();
            for (int i = 0; i < Ny; i++)
                for (int j = 0; j < Nx; j++)
                {
                    double X = j * Sq, Y = i * Sq;
                    pts.Add(Project(fisheye, R[0, 0] * X + R[0, 1] * Y + t[0], R[1, 0] * X + R[1, 1] * Y + t[1], R[2, 0] * X + R[2, 1] * Y + t[2]));
                }
            return pts.ToArray();
        }

        static void Near(double expected, double actual, double tol) =>
            Assert.True(Math.Abs(expected - actual) <= tol, "expected " + expected + " +- " + tol + ", got " + actual);

        [X64Fact] public void IntrinsicCalibrationFindsPinholeCamera() => CheckIntrinsic(false);
        [X64Fact] public void IntrinsicCalibrationFindsFisheyeCamera() => CheckIntrinsic(true);

        static void CheckIntrinsic(bool fisheye)
        {
            var views = new List<PointF[]>();
            for (int i = 0; i < 10; i++)
            {
                var r = new[] { 0.45 * Math.Cos(i * 0.9), 0.45 * Math.Sin(i * 0.9), 0.15 * (i % 3 - 1) };
                views.Add(View(fisheye, r, Trl(Rot(r), 110 * Math.Cos(i * 1.7), 70 * Math.Sin(i * 1.3), 420 + 25 * i)));
            }
            var d = new IntrinsicData(W, H, Nx, Ny, Sq, views, fisheye);

            Assert.Equal(fisheye, d.isFisheyeModel);
            Near(Fx, d.fx, 0.5); Near(Fy, d.fy, 0.5); Near(Cx, d.cx, 0.5); Near(Cy, d.cy, 0.5);
            var k = fisheye ? new double[] { d.k1, d.k2, d.k3, d.k4 } : new double[] { d.k1, d.k2, d.k3, d.p1, d.p2 };
            var known = fisheye ? FisheyeD : PinholeD;
            for (int i = 0; i < k.Length; i++)
                Near(known[i], k[i], 0.01);
            // Undistorting pixels gives their ideal directions: seen by the known camera, each
            // direction lands on its pixel again.
            foreach (var px in new[] { new Point(0, 0), new Point(W - 1, H - 1), new Point(100, 400), new Point(322, 238) })
            {
                var v = d.vectors[px.X][px.Y];
                Near(1, v.X * v.X + v.Y * v.Y + v.Z * v.Z, 1e-5);
                var p = Project(fisheye, v.X, v.Y, v.Z);
                Near(px.X, p.X, 0.1); Near(px.Y, p.Y, 0.1);
            }
        }

        [X64Fact]
        public void LenscalibHoldsEachPixelsDirectionAndCrc()
        {
            const int w = 64, h = 48;
            var d = Known(false, w, h); // centre (322, 238) lies outside: every pixel looks up-left
            // Written before anything has read the directions, as the lens calibration job does.
            var bin = d.getLenscalib(7, true);
            Assert.Equal(w, d.vectors.Count);
            Assert.Equal(h, d.vectors[0].Count);
            Assert.Equal(50 + 6 * w * h + 4, bin.Length);
            Func<int, int> u16 = i => BitConverter.ToUInt16(bin, 2 * i);
            Assert.Equal(new[] { 61457, 45485, 1, 7, 7, w, h, 2 }, Enumerable.Range(0, 8).Select(u16));
            int mul = u16(8);
            var v = d.vectors[5][9];
            Assert.Equal((int)Math.Floor(32767 / d.vectors.SelectMany(c => c).Max(p => Math.Max(Math.Abs(p.X), Math.Max(Math.Abs(p.Y), p.Z)))), mul);
            // Camera axes: forward (optical z), left (-x), up (-y); pixel (5, 9) sits at 50 + 6 * (5 + 9 * w).
            Func<int, short> s16 = i => BitConverter.ToInt16(bin, 50 + 6 * (5 + 9 * w) + 2 * i);
            Assert.Equal(new[] { (short)(v.Z * mul), (short)(-v.X * mul), (short)(-v.Y * mul) }, Enumerable.Range(0, 3).Select(s16));
            Assert.True(s16(1) > 0 && s16(2) > 0);

            uint crc = 0xFFFFFFFF; // CRC-32 (zlib) over all but the last four bytes
            foreach (var x in bin.Take(bin.Length - 4))
            {
                crc ^= x;
                for (int b = 0; b < 8; b++)
                    crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            Assert.Equal(~crc, BitConverter.ToUInt32(bin, bin.Length - 4));
        }

        [Fact]
        public void JsonRoundTripKeepsIntrinsicAndExtrinsicData()
        {
            var intr = Known(true);
            var intrJson = JsonConvert.SerializeObject(intr);
            var intrBack = JsonConvert.DeserializeObject<IntrinsicData>(intrJson);
            Assert.Equal(intrJson, JsonConvert.SerializeObject(intrBack));
            Assert.True(intrBack.isFisheyeModel);
            Assert.Equal(intr.k4, intrBack.k4);

            var extr = new ExtrinsicData(new Matrix<float>(new[] { 0.1f, -0.2f, 0.3f }), new Matrix<float>(new[] { 10f, 20f, 600f }));
            var extrJson = JsonConvert.SerializeObject(extr);
            var extrBack = JsonConvert.DeserializeObject<ExtrinsicData>(extrJson);
            Assert.Equal(extrJson, JsonConvert.SerializeObject(extrBack));
            Assert.Equal(extr.trlVec.Data, extrBack.trlVec.Data);
            Assert.Equal(extr.rotVec.Data, extrBack.rotVec.Data);
        }

        [X64Fact] public void ExtrinsicPoseFromPinholeView() => CheckExtrinsic(false);
        [X64Fact] public void ExtrinsicPoseFromFisheyeView() => CheckExtrinsic(true);

        static void CheckExtrinsic(bool fisheye)
        {
            var r = new[] { 0.25, -0.35, 0.1 };
            var t = Trl(Rot(r), 40, -30, 650);
            // Detected corners are never exact: the pose must come from the given intrinsics,
            // not from intrinsics refitted to one view.
            var view = View(fisheye, r, t).Select((p, i) => new PointF(p.X + 0.3f * (float)Math.Sin(7 * i), p.Y + 0.3f * (float)Math.Cos(5 * i))).ToArray();
            var e = new ExtrinsicData(W, H, Nx, Ny, new List<PointF[]> { view, view }, 0.01,
                new MCvPoint3D32f(0, 0, 0), new MCvPoint3D32f((Nx - 1) * Sq, 0, 0), new MCvPoint3D32f(0, (Ny - 1) * Sq, 0),
                new MCvPoint3D32f((Nx - 1) * Sq, (Ny - 1) * Sq, 0), Known(fisheye));
            for (int i = 0; i < 3; i++)
            {
                Near(r[i], e.rotVec.Data[i, 0], 5e-3);
                Near(t[i], e.trlVec.Data[i, 0], 1);
            }
            // [R|t] after [R|t]^-1, both as 4x4 with a last row 0 0 0 1, is the identity.
            float[,] m = e.rotTrlMat.Data, inv = e.rotTrlMatInv.Data;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    Near(i == j ? 1 : 0, Enumerable.Range(0, 3).Sum(k => m[i, k] * inv[k, j]) + (j == 3 ? m[i, 3] : 0), 1e-3);
            // The inverse as stored in the geometry model reads back as the same pose.
            var back = ExtrinsicData.fromRotTrlMatInv(inv.Cast<float>().ToArray());
            for (int i = 0; i < 3; i++)
                Near(e.trlVec.Data[i, 0], back.trlVec.Data[i, 0], 1e-2);
        }
    }
}
