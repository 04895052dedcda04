/*
 * Provides Emgu CV helpers for camera calibration targets held in a LorvedorChannel. They detect
 * chessboard corners or asymmetric circle-grid centres, measure where the board sits, how bright
 * it is and how it is rotated, and crop the channel to it. They also run intrinsic and extrinsic
 * calibration through IntrinsicData and ExtrinsicData. Detection converts the channel to an 8-bit
 * gray matrix and enlarges narrow images by 2 to 4 before calling OpenCV. It then divides the
 * found points by the zoom, so every returned coordinate is in source pixels. The helpers index
 * point lists as rows of edgeCountHor points. Calibration runs log through Log and wrap failures
 * in TestFailedException.
 */
using JalveTia;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelbeNix
{
    internal class Cv
    {
        /// <summary>
        /// Returns null for a missing or zero-sized channel or when no board is found. Otherwise it
        /// returns the edgeCountHor by edgeCountVert inner corners in source-pixel coordinates, in
        /// the order OpenCV delivers them.
        /// </summary>
        internal static List<System.Drawing.PointF> findChessBoardCorners(LorvedorChannel channel, int edgeCountHor, int edgeCountVert)
        {
            if (channel == null || channel.xRes <= 0 || channel.yRes <= 0)
            {
                return null;
            }
            Matrix<byte> matSrc = channel.toMatGrayUint8();
            int zoom = 1;
            // Only the width is tested, and the height is scaled by the same factor. 1080 / 9 is
            // integer 120, so widths up to 120 get zoom 4, widths 121–160 get 3 and widths 161–213
            // get 2; for example, 150 columns become 450. Wider images keep zoom 1 and skip the
            // resize.
            if (matSrc.Cols <= 1080 / 9) // if there is less that 9 pixel per chessboard field zoom up
            {
                zoom = 4;
            }
            else
            if (matSrc.Cols <= 160)
            {
                zoom = 3;
            }
            else if (matSrc.Cols <= 213)
            {
                zoom = 2;
            }

            Matrix<byte> matSrcZoomed;

            if (zoom == 1)
            {
                matSrcZoomed = matSrc;
            }
            else
            {
                matSrcZoomed = new Matrix<byte>(zoom * matSrc.Rows, zoom * matSrc.Cols);
                // A Size of (0,0) makes Resize take the output size from the two scale factors,
                // which matches the preallocated zoom*rows by zoom*cols matrix.
                CvInvoke.Resize(matSrc, matSrcZoomed, new System.Drawing.Size(0, 0), zoom, zoom, Inter.Linear);
            }

            using (Emgu.CV.Util.VectorOfPointF vectorOfPointF = new VectorOfPointF())
            {
                // Adaptive thresholding is combined with the fast check, which lets OpenCV give up
                // quickly on frames that contain no board.
                CalibCbType cbType = CalibCbType.AdaptiveThresh;
                cbType |= CalibCbType.FastCheck;

                bool found = CvInvoke.FindChessboardCorners(matSrcZoomed,
                    new System.Drawing.Size(edgeCountHor, edgeCountVert), vectorOfPointF, cbType);
                if (!found)
                {
                    return null;
                }

                // The half-size of the refinement window grows with the zoomed width: 640 columns
                // give 640/80 = 8 pixels on each side. Size(-1,-1) sets no dead zone. With an
                // epsilon of double.Epsilon, the 30-iteration limit is the stop that ends
                // refinement in practice.
                CvInvoke.CornerSubPix(matSrcZoomed, vectorOfPointF, new System.Drawing.Size(matSrcZoomed.Cols / 80, matSrcZoomed.Cols / 80), new System.Drawing.Size(-1, -1),
                    new MCvTermCriteria(30, double.Epsilon));
                List<System.Drawing.PointF> cornerList = new List<System.Drawing.PointF>();
                for (int i = 0; i < vectorOfPointF.Size; i++) // loop through the vector of points
                {
                    // Maps each point back to source pixels; for example, x = 301.5 in a zoom-3
                    // image becomes 100.5.
                    float X = vectorOfPointF[i].X / zoom; // column
                    float Y = vectorOfPointF[i].Y / zoom;
                    cornerList.Add(new System.Drawing.PointF(X, Y));
                }
                return cornerList;
            }
        }

        /// <summary>
        /// Uses the same null rules and zoom as findChessBoardCorners, but searches for an
        /// asymmetric circle grid with a default blob detector. The `fast` flag is not read. No
        /// subpixel refinement follows detection.
        /// </summary>
        internal static List<System.Drawing.PointF> findCirclesGrid(LorvedorChannel channel, int edgeCountHor, int edgeCountVert, bool fast)
        {
            if (channel == null || channel.xRes <= 0 || channel.yRes <= 0)
            {
                return null;
            }
            Matrix<byte> matSrc = channel.toMatGrayUint8();
            int zoom = 1;
            if (matSrc.Cols <= 1080 / 9) // if there is less that 9 pixel per chessboard field zoom up
            {
                zoom = 4;
            }
            else
            if (matSrc.Cols <= 160)
            {
                zoom = 3;
            }
            else if (matSrc.Cols <= 213)
            {
                zoom = 2;
            }

            Matrix<byte> matSrcZoomed;

            if (zoom == 1)
            {
                matSrcZoomed = matSrc;
            }
            else
            {
                matSrcZoomed = new Matrix<byte>(zoom * matSrc.Rows, zoom * matSrc.Cols);
                CvInvoke.Resize(matSrc, matSrcZoomed, new System.Drawing.Size(0, 0), zoom, zoom, Inter.Linear);
            }

            using (Emgu.CV.Util.VectorOfPointF vectorOfPointF = new VectorOfPointF())
            {
                CalibCgType cgType = CalibCgType.AsymmetricGrid;

                bool found = CvInvoke.FindCirclesGrid(matSrcZoomed,
                    new System.Drawing.Size(edgeCountHor, edgeCountVert), vectorOfPointF, cgType, new SimpleBlobDetector(null));
                if (!found)
                {
                    return null;
                }
                List<System.Drawing.PointF> cornerList = new List<System.Drawing.PointF>();
                for (int i = 0; i < vectorOfPointF.Size; i++) // loop through the vector of points
                {
                    float X = vectorOfPointF[i].X / zoom; // column
                    float Y = vectorOfPointF[i].Y / zoom;
                    cornerList.Add(new System.Drawing.PointF(X, Y));
                }
                return cornerList;
            }
        }

        /// <summary>
        /// Decides whether a frame's points can join a calibration set. Without the fisheye model
        /// it accepts every frame without checking; with it, null points are rejected. Otherwise it
        /// accepts the frame only if a calibration over all earlier frames plus this one completes.
        /// </summary>
        internal static bool testFrameForIntrinsicCalibration(BatchWorkerWindow bww, int xRes, int yRes, List<System.Drawing.PointF> imagePointsToTest,
            List<System.Drawing.PointF[]> imagePointsListAlreadyTested, int edgeCountHor, int edgeCountVert, float squareSize, bool useFisheyeModel = true)
        {
            if (!useFisheyeModel)
            {
                return true;
            }

            if (imagePointsToTest == null)
            {
                return false;
            }

            // Builds a new list, so the caller's list of already tested frames is not extended;
            // the candidate goes last.
            List<System.Drawing.PointF[]> newImagePointsList = new List<System.Drawing.PointF[]>
                (imagePointsListAlreadyTested.ToArray());
            newImagePointsList.Add(imagePointsToTest.ToArray());
            try
            {
                // Only success matters and the result is discarded. Only TestFailedException turns
                // into false; any other exception reaches the caller.
                IntrinsicData intDataTest = new IntrinsicData(xRes, yRes, edgeCountHor, edgeCountVert, squareSize, newImagePointsList, useFisheyeModel);
            }
            catch (TestFailedException)
            {
                return false;
            }
            return true;
        }

        // returns the center of the imagePoints - and the spaces within the image
        internal static void getChessboardPosition(int xRes, int yRes, List<System.Drawing.PointF> imagePoints,
            out double x, out double y, out double xGapL, out double yGapU, out double xGapR, out double yGapD)
        {
            // x and y are the mean point position; the gaps run from the outermost points to each
            // image edge. For example, with xRes 640 and points spanning x 100..500, xGapL is 100
            // and xGapR is 140. An empty list gives NaN for x and y, because the float sum 0 is
            // divided by a count of 0.
            float xAv, yAv, xMin, yMin, xMax, yMax;
            xAv = 0;
            yAv = 0;
            xMin = float.MaxValue;
            yMin = float.MaxValue;
            xMax = float.MinValue;
            yMax = float.MinValue;
            foreach (System.Drawing.PointF p in imagePoints)
            {
                xAv += p.X;
                yAv += p.Y;
                if (p.X < xMin) xMin = p.X;
                if (p.Y < yMin) yMin = p.Y;
                if (p.X > xMax) xMax = p.X;
                if (p.Y > yMax) yMax = p.Y;
            }

            x = xAv / imagePoints.Count;
            y = yAv / imagePoints.Count;

            xGapL = xMin;
            yGapU = yMin;
            xGapR = xRes - xMax;
            yGapD = yRes - yMax;
        }

        /// <summary>
        /// Averages the channel value at the centre of every other square between the inner corners
        /// and returns at least 1.
        /// </summary>
        internal static double getChessboardBrightness(LorvedorChannel channel,
            List<System.Drawing.PointF> imagePoints, int edgeCountHor, int edgeCountVert)
        {
            AvgStdDevCalc aVal = new AvgStdDevCalc(channel.id, null);
            for (int q = 0; q < edgeCountVert - 1; q++)
            {
                for (int p = 0; p < edgeCountHor - 1; p++)
                {
                    // Equality binds tighter than ^, so a square is chosen when exactly one of p
                    // and q is even. With 4 by 3 corners, there are 3 by 2 squares, and (1,0),
                    // (0,1) and (2,1) are chosen.
                    if (p % 2 == 0 ^ q % 2 == 0)
                    {
                        double xSum = imagePoints[p + q * edgeCountHor].X, ySum = imagePoints[p + q * edgeCountHor].Y;
                        xSum += imagePoints[(p + 1) + q * edgeCountHor].X; ySum += imagePoints[(p + 1) + q * edgeCountHor].Y;
                        xSum += imagePoints[p + (q + 1) * edgeCountHor].X; ySum += imagePoints[p + (q + 1) * edgeCountHor].Y;
                        xSum += imagePoints[(p + 1) + (q + 1) * edgeCountHor].X; ySum += imagePoints[(p + 1) + (q + 1) * edgeCountHor].Y;
                        // Each centre is the mean of the square's four corners, rounded by adding
                        // 0.5 before truncation, and is read from data at x + y * xRes.
                        aVal.add(channel.data[((int)(xSum / 4 + 0.5)) + ((int)(ySum / 4 + 0.5)) * channel.xRes]);
                    }
                }
            }
            return Math.Max(1,aVal.getAverage());
        }

        /// <summary>
        /// Returns the mean direction, in degrees, from the first to the last point of each row.
        /// </summary>
        internal static double getChessboardOrientation(
            List<System.Drawing.PointF> imagePoints,
            int edgeCountHor, int edgeCountVert)
        {
            // A board with an even count one way and an odd count the other is required; both even
            // or both odd throws.
            if (edgeCountHor % 2 == edgeCountVert % 2)
            {
                throw new TestFailedException("Cv.getChessboardOrientation: ambiguous chessboard");
            }
            // Calc angle for each pixel row
            // first a simple average of the angle is used.

            List<double> angles = new List<double>();
            if (edgeCountHor > edgeCountVert)
            {
                // Starts at the first point of each of the edgeCountVert rows.
                for (int index = 0; (index < edgeCountHor * edgeCountVert); index += edgeCountHor)
                {
                    // Negating the vector and adding 180 gives the direction from the row's first
                    // to its last point in the range 0–360. For a row from (0,0) to (100,10),
                    // atan2(-10,-100) is about -174.3, giving 5.7.
                    double winkel = 180 + 180 * Math.Atan2(imagePoints[index].Y - imagePoints[index + edgeCountHor - 1].Y,
                    imagePoints[index].X - imagePoints[index + edgeCountHor - 1].X) / Math.PI;
                    // Shifts each new angle by 360 when it lies more than 180 from the running
                    // mean. For example, after 359, a new angle of 2 becomes 362; the mean of
                    // 360.5 is then wrapped to 0.5.
                    if (angles.Count != 0 && angles.Average() - winkel > 180)
                    {
                        winkel += 360;
                    }
                    if (angles.Count != 0 && angles.Average() - winkel < -180)
                    {
                        winkel -= 360;
                    }
                    angles.Add(winkel);
                }
                double average = angles.Average();
                if (average > 360) average -= 360;
                if (average < 0) average += 360;
                return average;
            }
            // Reached when edgeCountHor is not larger than edgeCountVert; that layout always
            // throws.
            throw new TestFailedException("Cv.getChessboardOrientation: implement me");
        }

        /// <summary>
        /// Returns the four outermost points as a loop: the start of the first row, the end of the
        /// first row, the end of the last row and the start of the last row. For 9 by 6 corners,
        /// these are indices 0, 8, 53 and 45.
        /// </summary>
        internal static List<System.Drawing.PointF> getChessboardCorners(List<System.Drawing.PointF> points, int edgeCountHor, int edgeCountVert)
        {
            List<System.Drawing.PointF> corners = new List<System.Drawing.PointF>();
            corners.Add(points[0]);
            corners.Add(points[edgeCountHor - 1]);
            corners.Add(points[edgeCountHor * edgeCountVert - 1]);
            corners.Add(points[edgeCountHor * (edgeCountVert - 1)]);
            return corners;
        }

        /// <summary>
        /// Crops the channel to the board's bounding box plus a margin and replaces the caller's
        /// channel with the cut.
        /// </summary>
        internal static void cropChessboard(ref LorvedorChannel channel, int edgeCountHor, int edgeCountVert, List<System.Drawing.PointF> imagePoints, double border)
        {
            double xMax = 0;
            double xMin = channel.xRes;
            double yMax = 0;
            double yMin = channel.yRes;

            for (int i = 0; i < imagePoints.Count; i++)
            {
                xMax = Math.Max(xMax, imagePoints[i].X);
                xMin = Math.Min(xMin, imagePoints[i].X);
                yMax = Math.Max(yMax, imagePoints[i].Y);
                yMin = Math.Min(yMin, imagePoints[i].Y);
            }

            int x0 = Math.Max(0, (int)Math.Round(xMin) - (int)border);
            int x1 = Math.Min(channel.xRes - 1, (int)Math.Round(xMax) + (int)border);
            if (edgeCountHor > 1)
            {
                // With more than one corner per row, border counts in corner spacings plus one
                // extra spacing, not in pixels. For xMin 100, xMax 500 and 9 corners, the spacing
                // is 50; a border of 0.5 gives a margin of 75, so the range is 25..575 before
                // clamping to the image.
                x0 = Math.Max(0, (int)Math.Round(xMin - (1 + border) * (xMax - xMin) / (edgeCountHor - 1)));
                x1 = Math.Min(channel.xRes - 1, (int)Math.Round(xMax + (1 + border) * (xMax - xMin) / (edgeCountHor - 1)));
            }
            // Widens the range by one pixel on each side per pass until x0 ≤ x1. An inverted box,
            // such as one from an empty point list where xMin stays at xRes and xMax at 0, would
            // otherwise be passed to cutToRoi.
            while (x0 > x1)
            {
                x0 = Math.Max(0, x0 - 1);
                x1 = Math.Min(channel.xRes - 1, x1 + 1);
            }

            int y0 = Math.Max(0, (int)Math.Round(yMin) - (int)border);
            int y1 = Math.Min(channel.yRes - 1, (int)Math.Round(yMax) + (int)border);
            if (edgeCountVert > 1)
            {
                y0 = Math.Max(0, (int)Math.Round(yMin - (1 + border) * (yMax - yMin) / (edgeCountVert - 1)));
                y1 = Math.Min(channel.yRes - 1, (int)Math.Round(yMax + (1 + border) * (yMax - yMin) / (edgeCountVert - 1)));
            }
            while (y0 > y1)
            {
                y0 = Math.Max(0, y0 - 1);
                y1 = Math.Min(channel.yRes - 1, y1 + 1);
            }
            // Because channel is passed by ref, the caller's variable now refers to the cropped
            // channel.
            channel = channel.cutToRoi(x0, y0, x1, y1);
        }
        /// <summary>
        /// Runs a fisheye or pinhole calibration over all frames and logs the resulting
        /// coefficients when logEn is On.
        /// </summary>
        internal static IntrinsicData calcIntrinsicData(BatchWorkerWindow bww, int xRes, int yRes, int edgeCountHor, int edgeCountVert,
            float squareSize, List<System.Drawing.PointF[]> imagePointsList, bool useFisheyeModel = false, LogEn logEn = LogEn.On)
        {
            if (useFisheyeModel)
            {
                if (logEn == LogEn.On) Log.beginAction(bww, "Intrinsic calibration " + xRes + "x" + yRes + " (fisheye) with " + imagePointsList.Count + " images");
            }
            else
            {
                if (logEn == LogEn.On) Log.beginAction(bww, "Intrinsic calibration " + xRes + "x" + yRes + " (pinhole) with " + imagePointsList.Count + " images");
            }

            IntrinsicData intData;
            try
            {
                intData = new IntrinsicData(xRes, yRes, edgeCountHor, edgeCountVert, squareSize, imagePointsList, useFisheyeModel);
            }
            catch (Exception e)
            {
                // Wraps every constructor exception, including TestFailedException, with the
                // original as the inner exception.
                throw new TestFailedException("IntrinsicData constructor failed", e);
            }
            if (useFisheyeModel)
            {
                if (logEn == LogEn.On) Log.appendResult(bww, "f=(" + intData.fx + "; " + intData.fy + ")");
                if (logEn == LogEn.On) Log.appendResult(bww, "c=(" + intData.cx + "; " + intData.cy + ")");
                if (logEn == LogEn.On) Log.appendResult(bww, "k1=" + intData.k1);
                if (logEn == LogEn.On) Log.appendResult(bww, "k2=" + intData.k2);
                if (logEn == LogEn.On) Log.appendResult(bww, "k3=" + intData.k3);
                if (logEn == LogEn.On) Log.appendResult(bww, "k4=" + intData.k4);
            }
            else
            {
                // The pinhole branch logs p1, p2 and the reprojection error, which the fisheye
                // branch does not; the fisheye branch logs k4 instead.
                if (logEn == LogEn.On) Log.appendResult(bww, "f=(" + intData.fx + "; " + intData.fy + ")");
                if (logEn == LogEn.On) Log.appendResult(bww, "c=(" + intData.cx + "; " + intData.cy + ")");
                if (logEn == LogEn.On) Log.appendResult(bww, "k1=" + intData.k1);
                if (logEn == LogEn.On) Log.appendResult(bww, "k2=" + intData.k2);
                if (logEn == LogEn.On) Log.appendResult(bww, "k3=" + intData.k3);
                if (logEn == LogEn.On) Log.appendResult(bww, "p1=" + intData.p1);
                if (logEn == LogEn.On) Log.appendResult(bww, "p2=" + intData.p2);
                if (logEn == LogEn.On) Log.appendResult(bww, "reprojectionError=" + intData.reprojectionError);
            }
            return intData;
        }

        /// <summary>
        /// Builds ExtrinsicData from the frames, the intrinsic result, stdDevMax and the four opC
        /// points, and logs its ToString when logEn is On.
        /// </summary>
        internal static ExtrinsicData calcExtrinsicData(BatchWorkerWindow bww, int xRes, int yRes, int edgeCountHor, 
            int edgeCountVert, List<System.Drawing.PointF[]> imagePointsList, double stdDevMax, 
            MCvPoint3D32f opC1, MCvPoint3D32f opC2, MCvPoint3D32f opC3, MCvPoint3D32f opC4, IntrinsicData intData, 
            LogEn logEn = LogEn.On)
        {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extrinsic parameter calculation");
            ExtrinsicData extData;
            try
            {
                extData = new ExtrinsicData(xRes, yRes, edgeCountHor, edgeCountVert, imagePointsList, stdDevMax, opC1, opC2, opC3, opC4, intData);
            }
            catch (Exception e)
            {
                // Any failure in the constructor is rethrown as TestFailedException with the
                // original as its inner exception.
                throw new TestFailedException("IntrinsicData constructor failed", e);
            }
            if (logEn == LogEn.On) Log.appendResult(bww, extData.ToString());
            return extData;
        }
    }
}
