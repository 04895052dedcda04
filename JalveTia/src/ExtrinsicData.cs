/*
 * Holds a camera pose as a Rodrigues rotation vector and a translation, kept as two three-float
 * arrays that are the only JSON-serialized state. Emgu matrices are derived from these arrays on
 * first read and then cached. A pose can come from a row-major 3x4 array, from its inverse layout,
 * or from vectors or 3x3 matrices. It can also come from a calibration run, which builds a planar
 * grid of object points from four corners, averages several detections of the image corners and
 * rejects the set if it was too unsteady. It then solves the pose with the fisheye or the pinhole
 * model of the given intrinsics.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using System.Drawing;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV.Util;

namespace JalveTia
{
	public class ExtrinsicData
	{
		/// <summary>
		/// Rotation as a Rodrigues vector, whose direction is the axis and whose length is the
		/// angle; every matrix below is derived from it and from trlArr_.
		/// </summary>
		[JsonProperty]
		float[] rotArr_;
		[JsonProperty]
		float[] trlArr_;
		/// <summary>
		/// Lazy caches, each filled on its first property read and never rebuilt afterwards, so
		/// they rely on the two arrays staying fixed once a property has been read; JSON ignores
		/// them and a deserialized object rebuilds them from the arrays.
		/// </summary>
		[JsonIgnore]
		private Matrix<float> rotVec_;
		[JsonIgnore]
		private Matrix<float> trlVec_;
		[JsonIgnore]
		private Matrix<float> rotMat_;
		[JsonIgnore]
		private Matrix<float> trlMat_;
		[JsonIgnore]
		private Matrix<float> rotTrlMat_;
		[JsonIgnore]
		private Matrix<float> rotTrlMatInv_;

		[JsonIgnore]
		public Matrix<float> rotVec
		{
			get
			{
				if (rotVec_ == null)
				{
					// Built as a 3x1 column, the layout that rotTrlMat and the Gemm calls index by
					// row.
					rotVec_ = new Matrix<float>(rotArr_);
				}
				return rotVec_;
			}
		}
		[JsonIgnore]
		public Matrix<float> trlVec
		{
			get
			{
				if (trlVec_ == null)
				{
					trlVec_ = new Matrix<float>(trlArr_);
				}
				return trlVec_;
			}
		}
		[JsonIgnore]
		public Matrix<float> rotMat
		{
			get
			{
				if (rotMat_ == null)
				{
					Mat rotMat = new Mat();
					// Rodrigues expands the axis-angle vector into the 3x3 rotation matrix R.
					CvInvoke.Rodrigues(rotVec, rotMat);
					rotMat_ = rotMat.toMyMat();
				}
				return rotMat_;
			}
		}
		[JsonIgnore]
		public Matrix<float> trlMat
		{
			get
			{
				if (trlMat_ == null)
				{
					Mat trlMat = new Mat();
					CvInvoke.Rodrigues(trlVec, trlMat);
					trlMat_ = trlMat.toMyMat();
				}
				return trlMat_;
			}
		}
		[JsonIgnore]
		public Matrix<float> rotTrlMat
		{
			get
			{
				if (rotTrlMat_ == null)
				{
					// One-channel 3x4 [R | t]: columns 0 to 2 copy R entry by entry and column 3
					// holds t; the third argument of get and set is the channel.
					rotTrlMat_ = new Matrix<float>(3, 4, 1);
					rotTrlMat_.set(0, 0, 0, rotMat.get(0, 0, 0));
					rotTrlMat_.set(0, 1, 0, rotMat.get(0, 1, 0));
					rotTrlMat_.set(0, 2, 0, rotMat.get(0, 2, 0));
					rotTrlMat_.set(1, 0, 0, rotMat.get(1, 0, 0));
					rotTrlMat_.set(1, 1, 0, rotMat.get(1, 1, 0));
					rotTrlMat_.set(1, 2, 0, rotMat.get(1, 2, 0));
					rotTrlMat_.set(2, 0, 0, rotMat.get(2, 0, 0));
					rotTrlMat_.set(2, 1, 0, rotMat.get(2, 1, 0));
					rotTrlMat_.set(2, 2, 0, rotMat.get(2, 2, 0));
					rotTrlMat_.set(0, 3, 0, trlVec.get(0, 0, 0));
					rotTrlMat_.set(1, 3, 0, trlVec.get(1, 0, 0));
					rotTrlMat_.set(2, 3, 0, trlVec.get(2, 0, 0));
				}
				return rotTrlMat_;
			}
		}
		/// <summary>
		/// The left 3x3 block is the inverse of R and the last column is -R^-1 t, so this undoes
		/// rotTrlMat (target to camera frame becomes camera to target frame). fromRotTrlMatInv
		/// reads exactly this layout back.
		/// </summary>
		[JsonIgnore]
		public Matrix<float> rotTrlMatInv
		{
			get
			{
				if (rotTrlMatInv_ == null)
				{
					Mat rotMatInv = new Mat();
					// LU inversion of R; for a true rotation matrix the result equals its
					// transpose.
					CvInvoke.Invert(rotMat.Mat, rotMatInv, DecompMethod.LU);
					Matrix<float> rotMatInv_ = rotMatInv.toMyMat();

					rotTrlMatInv_ = new Matrix<float>(3, 4, 1);
					rotTrlMatInv_.set(0, 0, 0, rotMatInv_.get(0, 0, 0));
					rotTrlMatInv_.set(0, 1, 0, rotMatInv_.get(0, 1, 0));
					rotTrlMatInv_.set(0, 2, 0, rotMatInv_.get(0, 2, 0));
					rotTrlMatInv_.set(1, 0, 0, rotMatInv_.get(1, 0, 0));
					rotTrlMatInv_.set(1, 1, 0, rotMatInv_.get(1, 1, 0));
					rotTrlMatInv_.set(1, 2, 0, rotMatInv_.get(1, 2, 0));
					rotTrlMatInv_.set(2, 0, 0, rotMatInv_.get(2, 0, 0));
					rotTrlMatInv_.set(2, 1, 0, rotMatInv_.get(2, 1, 0));
					rotTrlMatInv_.set(2, 2, 0, rotMatInv_.get(2, 2, 0));

					Matrix<float> trlVecInv = new Matrix<float>(3, 1, 1);
					// Gemm computes -1 times R^-1 times t with no added term (null third source,
					// beta 0) into the 3x1 result.
					CvInvoke.Gemm(rotMatInv_, trlVec, -1, null, 0, trlVecInv, GemmType.Default);
					rotTrlMatInv_.set(0, 3, 0, trlVecInv.get(0, 0, 0));
					rotTrlMatInv_.set(1, 3, 0, trlVecInv.get(1, 0, 0));
					rotTrlMatInv_.set(2, 3, 0, trlVecInv.get(2, 0, 0));
				}
				return rotTrlMatInv_;
			}
		}

		/// <summary>
		/// Leaves both arrays null, so the lazy properties must not be read until the JsonProperty
		/// fields are filled, for example by deserialization.
		/// </summary>
		internal ExtrinsicData() { }

		/// <summary>
		/// Reads a row-major 3x4 [R | t] of twelve floats: indices 0 to 2, 4 to 6 and 8 to 10 are
		/// the rows of R, and 3, 7 and 11 are t, the order rotTrlMat stores. The 3x3 R goes to the
		/// constructor, which reduces it to a Rodrigues vector.
		/// </summary>
		public static ExtrinsicData fromRotTrlMat(float[] rotTrlMat)
		{
			Matrix<float> rotMat = new Matrix<float>(3, 3, 1);
			rotMat.set(0, 0, 0, rotTrlMat[0]);
			rotMat.set(0, 1, 0, rotTrlMat[1]);
			rotMat.set(0, 2, 0, rotTrlMat[2]);
			rotMat.set(1, 0, 0, rotTrlMat[4]);
			rotMat.set(1, 1, 0, rotTrlMat[5]);
			rotMat.set(1, 2, 0, rotTrlMat[6]);
			rotMat.set(2, 0, 0, rotTrlMat[8]);
			rotMat.set(2, 1, 0, rotTrlMat[9]);
			rotMat.set(2, 2, 0, rotTrlMat[10]);

			Matrix<float> trlVec = new Matrix<float>(3, 1, 1);
			trlVec.set(0, 0, 0, rotTrlMat[3]);
			trlVec.set(1, 0, 0, rotTrlMat[7]);
			trlVec.set(2, 0, 0, rotTrlMat[11]);

			return new ExtrinsicData(rotMat, trlVec);
		}

		/// <summary>
		/// Reverses the rotTrlMatInv layout: it inverts the 3x3 block to R and takes -R times the
		/// last column as t, so a value written by rotTrlMatInv reads back as the same pose.
		/// </summary>
		public static ExtrinsicData fromRotTrlMatInv(float[] rotTrlMat)
		{
			Matrix<float> rotMatInv = new Matrix<float>(3, 3, 1);
			rotMatInv.set(0, 0, 0, rotTrlMat[0]);
			rotMatInv.set(0, 1, 0, rotTrlMat[1]);
			rotMatInv.set(0, 2, 0, rotTrlMat[2]);
			rotMatInv.set(1, 0, 0, rotTrlMat[4]);
			rotMatInv.set(1, 1, 0, rotTrlMat[5]);
			rotMatInv.set(1, 2, 0, rotTrlMat[6]);
			rotMatInv.set(2, 0, 0, rotTrlMat[8]);
			rotMatInv.set(2, 1, 0, rotTrlMat[9]);
			rotMatInv.set(2, 2, 0, rotTrlMat[10]);

			Matrix<float> trlVec = new Matrix<float>(3, 1, 1);
			// Negated here so that the Gemm below, with factor 1, yields -R times the stored last
			// column.
			trlVec.set(0, 0, 0, -rotTrlMat[3]);
			trlVec.set(1, 0, 0, -rotTrlMat[7]);
			trlVec.set(2, 0, 0, -rotTrlMat[11]);

			Mat rotMatMat = new Mat();
			CvInvoke.Invert(rotMatInv, rotMatMat, DecompMethod.LU);
			Matrix<float> rotMat = rotMatMat.toMyMat();
			Matrix<float> trl = new Matrix<float>(3, 1, 1);
			CvInvoke.Gemm(rotMat, trlVec, 1, null, 0, trl, GemmType.Default);

			return new ExtrinsicData(rotMat, trl);
		}

		/// <summary>
		/// A row vector (one row, three columns) is read along its columns and a column vector
		/// along its rows. A 3x3 rotation argument is reduced to its vector by Rodrigues, and any
		/// other shape throws.
		/// </summary>
		public ExtrinsicData(Matrix<float> rotVecOrMat, Matrix<float> trlVecOrMat)
		{
			if (rotVecOrMat.Width == 3 && rotVecOrMat.Height == 1)
			{
				rotArr_ = new float[] { rotVecOrMat.get(0, 0, 0), rotVecOrMat.get(0, 1, 0), rotVecOrMat.get(0, 2, 0) };
			}
			else if (rotVecOrMat.Width == 1 && rotVecOrMat.Height == 3)
			{
				rotArr_ = new float[] { rotVecOrMat.get(0, 0, 0), rotVecOrMat.get(1, 0, 0), rotVecOrMat.get(2, 0, 0) };
			}
			else if (rotVecOrMat.Width == 3 && rotVecOrMat.Height == 3)
			{
				Mat rotVec = new Mat();
				CvInvoke.Rodrigues(rotVecOrMat, rotVec);
				Matrix<float> rotVec_ = rotVec.toMyMat();
				rotArr_ = new float[] { rotVec_.get(0, 0, 0), rotVec_.get(1, 0, 0), rotVec_.get(2, 0, 0) };
			}
			else
			{
				throw new Exception("ExtrinsicResult constructor invalid argument");
			}

			if (trlVecOrMat.Width == 3 && trlVecOrMat.Height == 1)
			{
				trlArr_ = new float[] { trlVecOrMat.get(0, 0, 0), trlVecOrMat.get(0, 1, 0), trlVecOrMat.get(0, 2, 0) };
			}
			else if (trlVecOrMat.Width == 1 && trlVecOrMat.Height == 3)
			{
				trlArr_ = new float[] { trlVecOrMat.get(0, 0, 0), trlVecOrMat.get(1, 0, 0), trlVecOrMat.get(2, 0, 0) };
			}
			else if (trlVecOrMat.Width == 3 && trlVecOrMat.Height == 3)
			{
				Mat trlVec = new Mat();
				CvInvoke.Rodrigues(trlVecOrMat, trlVec);
				Matrix<float> trlVec_ = trlVec.toMyMat();
				trlArr_ = new float[] { trlVec_.get(0, 0, 0), trlVec_.get(1, 0, 0), trlVec_.get(2, 0, 0) };
			}
			else
			{
				throw new Exception("ExtrinsicResult constructor invalid argument");
			}
		}
		/// <summary>
		/// opC1 to opC4 are passed on as the upper-left, upper-right, lower-left and lower-right
		/// grid corners, in that order. Every entry of imagePointsList is one detection of the same
		/// corners, and their order must match the object grid row by row.
		/// </summary>
		public ExtrinsicData(int xRes, int yRes,
			int edgeCountHor, int edgeCountVert, List<
			PointF[]> imagePointsList, double stdDevMaxAllowed,
			MCvPoint3D32f opC1, MCvPoint3D32f opC2, MCvPoint3D32f opC3, MCvPoint3D32f opC4,
			IntrinsicData intData)
		{
			// Object Points
			MCvPoint3D32f[] objectPoints = generateObjectPoints(edgeCountHor, edgeCountVert, opC1, opC2, opC3, opC4);

			// Image Points
			double stdDevMax;
			PointF[] imagePoints = averageImagePointsList(imagePointsList, out stdDevMax);

			// A spread above the limit means the detected corners moved between samples, and no
			// pose is computed.
			if (stdDevMax > stdDevMaxAllowed)
			{
				throw new Exception("The biggest stdDev when averaging image points was " + stdDevMax + ". The camera may not have been steady");
			}

			// Solve PnP 
			Mat rotVec = new Mat();
			Mat trlVec = new Mat();
			// Fisheye is checked first, so if both model flags were set the fisheye path is taken.
			if (intData.isFisheyeModel)
			{
				try
				{
					// Only the pose is wanted here, from the given intrinsics and one view. No
					// intrinsic iteration is run (count 0): the pose comes with K and k1..k4 as
					// given, and the K and D that the call writes back stay unchanged. FixK1..K4
					// would set k1..k4 to zero.
					Fisheye.Calibrate(
						new VectorOfVectorOfPoint3D32F(new VectorOfPoint3D32F[] { new VectorOfPoint3D32F(objectPoints) }),
						new VectorOfVectorOfPointF(new VectorOfPointF[] { new VectorOfPointF(imagePoints) }),
						new Size(xRes, yRes), intData.cameraMatrix, intData.distCoeffs, rotVec, trlVec,
						Fisheye.CalibrationFlag.UseIntrinsicGuess | Fisheye.CalibrationFlag.RecomputeExtrinsic | Fisheye.CalibrationFlag.CheckCond | Fisheye.CalibrationFlag.FixSkew,
						new MCvTermCriteria(0, Double.Epsilon));

					// Reshaped to one channel and three rows, so that both results have the 3x1
					// layout read below.
					rotVec = rotVec.Reshape(1, 3);
					trlVec = trlVec.Reshape(1, 3);
					
				}
				catch (System.Exception ex)
				{
					throw new Exception("Fisheye.Calibrate did not succeed", ex);
				}
			}
			else if (intData.isPinholeModel)
			{
				// Iterative SolvePnP without an initial guess (false); a false return aborts
				// construction.
				if (!CvInvoke.SolvePnP(objectPoints, imagePoints, intData.cameraMatrix, intData.distCoeffs, rotVec, trlVec, false, SolvePnpMethod.Iterative))
				{
					throw new Exception("SolvePnP did not succeed");
				}
			}
			else
			{
				throw new Exception("Intrinsic data: invalid Model");
			}
			



			// Reads rows 0 to 2 of column 0 as floats through a single-channel float image,
			// whatever depth the solver wrote.
			Image<Gray, float> rotVecImg = rotVec.ToImage<Gray, float>(false);
			rotArr_ = new float[]
			{
				(float)rotVecImg[0,0].Intensity,
				(float)rotVecImg[1,0].Intensity,
				(float)rotVecImg[2,0].Intensity
			};
			Image<Gray, float> trlVecImg = trlVec.ToImage<Gray, float>(false);
			trlArr_ = new float[]
			{
				(float)trlVecImg[0,0].Intensity,
				(float)trlVecImg[1,0].Intensity,
				(float)trlVecImg[2,0].Intensity
			};			
		}

		public static MCvPoint3D32f[] generateObjectPoints(
			int edgeCountHor, int edgeCountVert,
			MCvPoint3D32f opLU, MCvPoint3D32f opRU, MCvPoint3D32f opLD, MCvPoint3D32f opRD)
		{
			// H is the mean of the top and bottom edge vectors and V the mean of the left and
			// right ones, so the grid is a parallelogram anchored at opLU; opRD enters only
			// through these means.
			MCvPoint3D32f opAvgH = new MCvPoint3D32f(
				((opRU.X - opLU.X) + (opRD.X - opLD.X)) / 2,
				((opRU.Y - opLU.Y) + (opRD.Y - opLD.Y)) / 2,
				((opRU.Z - opLU.Z) + (opRD.Z - opLD.Z)) / 2);
			MCvPoint3D32f opAvgV = new MCvPoint3D32f(
				((opLD.X - opLU.X) + (opRD.X - opRU.X)) / 2,
				((opLD.Y - opLU.Y) + (opRD.Y - opRU.Y)) / 2,
				((opLD.Z - opLU.Z) + (opRD.Z - opRU.Z)) / 2);

			List<MCvPoint3D32f> objectPointsList = new List<MCvPoint3D32f>();
			// Row-major order with i, along the horizontal edge, running fastest; each count must
			// be at least 2 because it is used minus one as a divisor. Example: LU (0,0,0), RU
			// (6,0,0), LD (0,4,0), RD (6,4,0) with counts 4 and 3 give H (6,0,0) and V (0,4,0), so
			// x takes 0, 2, 4, 6 and y takes 0, 2, 4; point 5 (i 1, j 1) is (2,2,0).
			for (int j = 0; j < edgeCountVert; j++)
			{
				for (int i = 0; i < edgeCountHor; i++)
				{
					objectPointsList.Add(new MCvPoint3D32f(
						opLU.X + opAvgH.X * i / (edgeCountHor - 1) + opAvgV.X * j / (edgeCountVert - 1),
						opLU.Y + opAvgH.Y * i / (edgeCountHor - 1) + opAvgV.Y * j / (edgeCountVert - 1),
						opLU.Z + opAvgH.Z * i / (edgeCountHor - 1) + opAvgV.Z * j / (edgeCountVert - 1)));
				}
			}

			return objectPointsList.ToArray();
		}

		public static PointF[] averageImagePointsList(List<PointF[]> imagePointsList, out double stdDevMax)
		{
			int sampleCount = imagePointsList.Count;
			// The first sample sets the corner count. An empty list fails at this index, and a
			// later sample of any other length throws below.
			int cornerCount = imagePointsList[0].Length;

			// Stored transposed, one array per corner holding that corner's value in each sample,
			// so that Average runs per corner.
			double[][] xList = new double[cornerCount][];
			for (int i = 0; i < cornerCount; i++)
			{
				xList[i] = new double[sampleCount];
			}
			double[][] yList = new double[cornerCount][];
			for (int i = 0; i < cornerCount; i++)
			{
				yList[i] = new double[sampleCount];
			}

			for (int j = 0; j < imagePointsList.Count; j++)
			{
				if (imagePointsList[j].Length != cornerCount)
				{
					throw new Exception("While averaging chessboard corners, the corner count was " + imagePointsList[j].Length + " instead of " + cornerCount);
				}
				for (int i = 0; i < cornerCount; i++)
				{
					xList[i][j] = imagePointsList[j][i].X;
					yList[i][j] = imagePointsList[j][i].Y;
				}
			}

			PointF[] ret = new PointF[cornerCount];
			for (int i = 0; i < cornerCount; i++)
			{
				ret[i].X = (float)xList[i].Average();
				ret[i].Y = (float)yList[i].Average();
			}

			// Population standard deviation (divided by sampleCount) per corner and axis, reported
			// as the largest over all corners and both axes. Example: X samples 10 and 12 give a
			// mean of 11, squared deviations 1 and 1, and sqrt(2 / 2) = 1.
			stdDevMax = 0;
			for (int i = 0; i < cornerCount; i++)
			{
				double sumX = 0;
				double sumY = 0;
				for (int j = 0; j < sampleCount; j++)
				{
					sumX += (imagePointsList[j][i].X - ret[i].X) * (imagePointsList[j][i].X - ret[i].X);
					sumY += (imagePointsList[j][i].Y - ret[i].Y) * (imagePointsList[j][i].Y - ret[i].Y);
				}
				sumX = Math.Sqrt(sumX / sampleCount);
				sumY = Math.Sqrt(sumY / sampleCount);

				if (sumX > stdDevMax)
				{
					stdDevMax = sumX;
				}
				if (sumY > stdDevMax)
				{
					stdDevMax = sumY;
				}
			}

			return ret;
		}


		/// <summary>
		/// Reading rotTrlMat builds it if it is not cached yet. Each of the three rows goes on its
		/// own line, and the blank prefix is as wide as the label, so the rows line up.
		/// </summary>
		public string toStringRotTrlMat()
		{
			string ret = "";

			ret += "Rotation translation matrix  " + rotTrlMat.toString(0, 0) + Utils.nl;
			ret += "                             " + rotTrlMat.toString(1, 0) + Utils.nl;
			ret += "                             " + rotTrlMat.toString(2, 0);

			return ret;
		}
		/// <summary>
		/// Same three-line layout for the 3x1 rotation vector.
		/// </summary>
		public string toStringRotVec()
		{
			string ret = "";

			ret += "Rotation vector              " + rotVec.toString(0, 0) + Utils.nl;
			ret += "                             " + rotVec.toString(1, 0) + Utils.nl;
			ret += "                             " + rotVec.toString(2, 0);

			return ret;
		}
		/// <summary>
		/// Same three-line layout for the 3x1 translation vector.
		/// </summary>
		public string toStringTrlVec()
		{
			string ret = "";

			ret += "Translation vector           " + trlVec.toString(0, 0) + Utils.nl;
			ret += "                             " + trlVec.toString(1, 0) + Utils.nl;
			ret += "                             " + trlVec.toString(2, 0);

			return ret;
		}
	}
}
