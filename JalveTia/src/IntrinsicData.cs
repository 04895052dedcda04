using Communication.IO.Tools;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace JalveTia
{
    /// <summary>
    /// Represents all intrinsic data which need to be stored in camera itself 
    /// </summary>
    public class IntrinsicData
    {
        #region Data

        /// <summary>
        ///  Horizontal resolution of the image
        /// </summary>
        [JsonProperty]
        private int xRes_;

        /// <summary>
        /// Vertical resolution of the image
        /// </summary>
        [JsonProperty]
        private int yRes_;

        /// <summary>
        /// Camera's focal length [pixel size] by x
        /// </summary>
        [JsonProperty]
        private float fx_;

        /// <summary>
        /// Camera's focal length [pixel size] by y
        /// </summary>
        [JsonProperty]
        private float fy_;

        /// <summary>
        /// Prinicipal point x pos
        /// </summary>
        [JsonProperty]
        private float cx_;

        /// <summary>
        /// Prinicipal point y pos
        /// </summary>
        [JsonProperty]
        private float cy_;

        /// <summary>
        /// Radial dirtortion coeff 1
        /// </summary>
        [JsonProperty]
        private float k1_;

        /// <summary>
        /// Radial dirtortion coeff 2
        /// </summary>
        [JsonProperty]
        private float k2_;

        /// <summary>
        /// Radial dirtortion coeff 3
        /// </summary>
        [JsonProperty]
        private float k3_;

        /// <summary>
        /// Radial dirtortion coeff 4
        /// </summary>
        [JsonProperty]
        private float k4_;

        /// <summary>
        /// Radial dirtortion coeff 5
        /// </summary>
        [JsonProperty]
        private float k5_;

        /// <summary>
        /// Radial dirtortion coeff 6
        /// </summary>
        [JsonProperty]
        private float k6_;
                
        /// <summary>
        /// Tangential dirtortion coeff1
        /// </summary>
        [JsonProperty]
        private float p1_;

        /// <summary>
        /// Tangential dirtortion coeff2
        /// </summary>
        [JsonProperty]
        private float p2_;

        /// <summary>
        /// Reprojecttion error which will later be stored in Lens ID
        /// </summary>
        [JsonProperty]
        private double reprojectionError_;

        /// <summary>
        /// Camera's lens HW ID
        /// </summary>
        [JsonProperty]
        private int lensId_;
                        
        /// <summary>
        /// value correspond to X and Y pos and coresponding vector values in pinhole camera
        /// </summary>
        [JsonIgnore]
        private ReadOnlyCollection<ReadOnlyCollection<MCvPoint3D64f>> vectors_;

        /// <summary>
        /// cameraMatrix as Emgu.CV.Matrix format
        /// </summary>
        [JsonIgnore]
        private Matrix<float> cameraMatrix_;

        /// <summary>
        /// distCoeffs as Emgu.CV.Matrix format
        /// </summary>
        [JsonIgnore]
        private Matrix<float> distCoeffs_;

        #endregion Data

        #region Getter

        /// <summary>
        /// return xRes_
        /// </summary>
        [JsonIgnore]
        public int xRes { get { return xRes_; } }
        /// <summary>
        /// return yRes_
        /// </summary>
        [JsonIgnore]
        public int yRes { get { return yRes_; } }
        /// <summary>
        /// return fx_
        /// </summary>
        [JsonIgnore]
        public float fx { get { return fx_; } }
        /// <summary>
        /// return fy_
        /// </summary>
        [JsonIgnore]
        public float fy { get { return fy_; } }
        /// <summary>
        /// return cx_
        /// </summary>
        [JsonIgnore]
        public float cx { get { return cx_; } }
        /// <summary>
        /// return cy_
        /// </summary>
        [JsonIgnore]
        public float cy { get { return cy_; } }
        /// <summary>
        /// return k1_
        /// </summary>
        [JsonIgnore]
        public float k1 { get { return k1_; } }
        /// <summary>
        /// return k2_
        /// </summary>
        [JsonIgnore]
        public float k2 { get { return k2_; } }
        /// <summary>
        /// return k3_
        /// </summary>
        [JsonIgnore]
        public float k3 { get { return k3_; } }
        /// <summary>
        /// return k4_
        /// </summary>
        [JsonIgnore]
        public float k4 { get { return float.IsNaN(k4_) ? 0 : k4_; } }
        /// <summary>
        /// return k5_
        /// </summary>
        [JsonIgnore]
        public float k5 { get { return float.IsNaN(k5_) ? 0 : k5_; } }
        /// <summary>
        /// return k6_
        /// </summary>
        [JsonIgnore]
        public float k6 { get { return float.IsNaN(k6_) ? 0 : k6_; } }
        /// <summary>
        /// return p1_
        /// </summary>
        [JsonIgnore]
        public float p1 { get { return float.IsNaN(p1_) ? 0 : p1_; } }
        /// <summary>
        /// return p2_
        /// </summary>
        [JsonIgnore]
        public float p2 { get { return float.IsNaN(p2_) ? 0 : p2_; } }
        /// <summary>
        /// return reprojectionError_
        /// </summary>
        [JsonIgnore]
        public double reprojectionError { get { return reprojectionError_; } }
        /// <summary>
        /// return lensId_
        /// </summary>
        [JsonIgnore]
        public int lensId { get { return lensId_; } }

        /// <summary>
        /// return true if the model is a fisheye model otherwise false
        /// </summary>
        [JsonIgnore]
        public bool isFisheyeModel
        {
            get
            {
                // Fisheye means every base value and k1 to k4 are set (non-zero and not NaN),
                // while p1, p2, k5 and k6 are zero or NaN. A centre or coefficient that comes out
                // exactly zero therefore matches neither model. k4 must be set here and must be
                // absent for pinhole, so the two checks can never both be true.
                if ((xRes_ != 0) && !float.IsNaN(xRes_) &&
                    (yRes_ != 0) && !float.IsNaN(yRes_) &&
                    (fx_ != 0) && !float.IsNaN(fx_) &&
                    (fy_ != 0) && !float.IsNaN(fy_) &&
                    (cx_ != 0) && !float.IsNaN(cx_) &&
                    (cy_ != 0) && !float.IsNaN(cy_) &&
                    (k1_ != 0) && !float.IsNaN(k1_) &&
                    (k2_ != 0) && !float.IsNaN(k2_) &&
                    (k3_ != 0) && !float.IsNaN(k3_) &&
                    (k4_ != 0) && !float.IsNaN(k4_) &&
                    ((p1_ == 0) || float.IsNaN(p1_)) &&
                    ((p2_ == 0) || float.IsNaN(p2_)) &&
                    ((k5_ == 0) || float.IsNaN(k5_)) &&
                    ((k6_ == 0) || float.IsNaN(k6_)))
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// return true if the model is a pinhole model otherwise false
        /// </summary>
        [JsonIgnore]
        public bool isPinholeModel
        {
            get
            {
                // Pinhole means every base value plus k1, k2, k3, p1 and p2 are set, while k4 to
                // k6 are zero or NaN. As with the fisheye check, a value of exactly zero makes the
                // data fail it.
                if ((xRes_ != 0) && !float.IsNaN(xRes_) &&
                    (yRes_ != 0) && !float.IsNaN(yRes_) &&
                    (fx_ != 0) && !float.IsNaN(fx_) &&
                    (fy_ != 0) && !float.IsNaN(fy_) &&
                    (cx_ != 0) && !float.IsNaN(cx_) &&
                    (cy_ != 0) && !float.IsNaN(cy_) &&
                    (k1_ != 0) && !float.IsNaN(k1_) &&
                    (k2_ != 0) && !float.IsNaN(k2_) &&
                    (k3_ != 0) && !float.IsNaN(k3_) &&
                    (p1_ != 0) && !float.IsNaN(p1_) &&
                    (p2_ != 0) && !float.IsNaN(p2_) &&
                    ((k4_ == 0) || float.IsNaN(k4_)) &&
                    ((k5_ == 0) || float.IsNaN(k5_)) &&
                    ((k6_ == 0) || float.IsNaN(k6_)))
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// returns cameraMatrix_ if is not null
        /// if cameraMatrix_ == null create it and then return is
        /// </summary>
        [JsonIgnore]
        public Matrix<float> cameraMatrix
        {
            get
            {
                // Built from fx, fy, cx and cy on first use, then cached, so these fields must not
                // change after this getter has run.
                if (cameraMatrix_ != null)
                    return cameraMatrix_;
                cameraMatrix_ = new Matrix<float>(new float[,] {
                                                    { fx_, 0, cx_ },
                                                    { 0, fy_, cy_ },
                                                    { 0, 0, 1.0F }
                                                });
                return cameraMatrix_;
            }
        }
        /// <summary>
        /// returns distCoeffs_ if is not null
        /// if distCoeffs_ == null create it and then return is
        /// </summary>   
        [JsonIgnore]
        public Matrix<float> distCoeffs
        {
            get
            {
                if (distCoeffs_ != null)
                    return distCoeffs_;
                // The layout depends on the model. Fisheye gets a 4x1 column k1 to k4. Pinhole
                // gets a 1x5 row in OpenCV order k1, k2, p1, p2, k3. Data that matches neither
                // model throws here and in createVectors.
                if (isFisheyeModel)
                    distCoeffs_ = new Matrix<float>(new float[,] { { k1_ }, { k2_ }, { k3_ }, { k4_ } });
                else if (isPinholeModel)
                    distCoeffs_ = new Matrix<float>(new float[,] { { k1_, k2_, p1_, p2_, k3_ } });
                else
                    throw new Exception("Intrinsic data: invalid Model");
                return distCoeffs_;
            }
        }

        /// <summary>
        /// return vectors_, if vectors is not avaible create then return it and store them in vectors_
        /// </summary>
        [JsonIgnore]
        public ReadOnlyCollection<ReadOnlyCollection<Emgu.CV.Structure.MCvPoint3D64f>> vectors
        {
            get
            {
                // Built lazily from the intrinsics. Data created from a vectors table already
                // holds it and never recomputes it.
                if (vectors_ == null)
                    createVectors();
                return vectors_;
            }
        }

        /// <summary>
        /// return horizontal FOV
        /// </summary>
        [JsonIgnore]
        public double fovHor
        {
            get
            {
                if (vectors_ == null)
                    createVectors();

                // Uses the middle row and the first and last columns, and treats that row as lying
                // in the horizontal plane. The X component of a unit direction is the cosine of
                // its angle to the X axis, so the difference of the arc cosines is the horizontal
                // span. Example: X = -0.5 on the left and 0.5 on the right gives 120° - 60° = 60°.
                double y = vectors_[0][yRes_ / 2].X;
                double x = vectors_[xRes_ - 1][yRes_ / 2].X;                
                return (Math.Acos(y) - Math.Acos(x)) / Math.PI * 180;
            }
        }
        #endregion Getter

        #region Constructor

        /// <summary>
        /// empty constructor needed for JSonSerialize/JSonDeserialize
        /// </summary>
        public IntrinsicData() { }

        /// <summary>
        /// IntrinsticData constructor
        /// </summary>
        /// <param name="vectors">vectors has to have a 2 dim array of vector values, first index has to be x and second y in vectors: vectors[xIdx][yIdx]</param>
        public IntrinsicData(ReadOnlyCollection<ReadOnlyCollection<Emgu.CV.Structure.MCvPoint3D64f>> vectors)
        {
            // Throws on an empty table. The height comes from the first column only, so every
            // column must have the same length. The intrinsic fields stay zero, so this data
            // matches neither model: cameraMatrix is all zeros and distCoeffs throws.
            xRes_ = vectors.Count;
            yRes_ = vectors[0].Count;
            vectors_ = vectors;
        }

        /// <summary>
        ///  IntrinsticData constructor
        /// </summary>
        /// <param name="xRes">Horizontal resolution of the image</param>
        /// <param name="yRes">Vertical resolution of the image</param>
        /// <param name="fx">Camera's focal length [pixel size] by x</param>
        /// <param name="fy">Camera's focal length [pixel size] by y</param>
        /// <param name="cx">Prinicipal point x</param>
        /// <param name="cy">Prinicipal point x</param>
        /// <param name="k1">Radial dirtortion coeff 1</param>
        /// <param name="k2">Radial dirtortion coeff 2</param>
        /// <param name="k3">Radial dirtortion coeff 3</param>
        /// <param name="k4">Radial dirtortion coeff 4</param>
        /// <param name="k5">Radial dirtortion coeff 5</param>
        /// <param name="k6">Radial dirtortion coeff 6</param>
        /// <param name="p1">Tangential dirtortion coeff 1</param>
        /// <param name="p2">Tangential dirtortion coeff 2</param>
        /// <param name="lensId">Camera's lens HW ID</param>
        /// <param name="reprojectionError">Reprojecttion error which will later be stored in Lens ID</param>
        /// <exception cref="Exception">Throws exception if it is not a valide pinholde or fisheye model or at least not complete</exception>
        public IntrinsicData(int xRes, int yRes, float fx, float fy, float cx, float cy, float k1, float k2, float k3, float k4, float k5, float k6,
                             float p1, float p2, int lensId, double reprojectionError)
        {
            xRes_ = xRes;
            yRes_ = yRes;
            fx_ = fx;
            fy_ = fy;
            cx_ = cx;
            cy_ = cy;
            k1_ = k1;
            k2_ = k2;
            k3_ = k3;
            k4_ = k4;
            k5_ = k5;
            k6_ = k6;
            p1_ = p1;
            p2_ = p2;
            lensId_ = lensId;
            reprojectionError_ = reprojectionError;
            // All fields are assigned first because both model checks read them. An incomplete set
            // throws here rather than later in distCoeffs or createVectors.
            if ((isFisheyeModel == false) && (isPinholeModel == false))
                throw new Exception("Not pinhole and not fisheye " + " f=(" + fx + "; " + fy + ")  c=(" + cx + "; " + cy + ")" +
                                    "  k1 = " + k1 + "  k2=" + k2 + "  k3=" + k3 + "  k4=" + k4);
        }

        /// <summary>
        /// IntrinsticData constructor, creates IntinsticData debending on the opencv calib output
        /// </summary>
        /// <param name="xRes">Horizontal resolution of image</param>
        /// <param name="yRes">Vertical resolution of image</param>
        /// <param name="edgeCountHor">Checkboard direction number of edges in horizontal direction</param>
        /// <param name="edgeCountVert">Checkboard direction number of edges in vertical direction</param>
        /// <param name="imagePointsList">List[] of list[] of all image points</param>
        /// <param name="useFisheyeModel">Check which model you want to create</param>
        /// <param name="squareSize">Size of one square</param>
        public IntrinsicData(int xRes, int yRes, int edgeCountHor, int edgeCountVert, float squareSize, List<PointF[]> imagePointsList, bool useFisheyeModel)
        {
            #region create object points
            // Every image shows the same board, so each view gets an identical copy of the planar
            // corner grid. The i-th grid pairs with the i-th image point array and must hold the
            // same number of points.
            var objpoints = new List<MCvPoint3D32f[]>();
            for (int i = 0; i < imagePointsList.Count; i++)
                objpoints.Add(generateObjectPoints(edgeCountHor, edgeCountVert, squareSize));
            #endregion create object points            
            if (useFisheyeModel)
            {
                #region create Fishey model
                VectorOfPoint3D32F rVectors = new VectorOfPoint3D32F();
                VectorOfPoint3D32F tVectors = new VectorOfPoint3D32F();
                try
                {
                    using (VectorOfVectorOfPoint3D32F oblectPoints = new VectorOfVectorOfPoint3D32F(objpoints.ToArray()))
                    using (VectorOfVectorOfPointF imagePoints = new VectorOfVectorOfPointF(imagePointsList.ToArray()))
                    {
                        Mat K = new Mat();
                        Mat D = new Mat();
                        try
                        {
                            // FixSkew keeps the skew term at zero, and RecomputeExtrinsic
                            // re-estimates the pose on every iteration. CheckCond makes OpenCV
                            // throw on ill-conditioned views. The loop stops after 30 iterations
                            // or below a change of double.Epsilon.
                            Fisheye.Calibrate(oblectPoints, imagePoints, new Size(xRes, yRes), K, D, rVectors, tVectors,
                                    Emgu.CV.Fisheye.CalibrationFlag.FixSkew | Emgu.CV.Fisheye.CalibrationFlag.RecomputeExtrinsic | Emgu.CV.Fisheye.CalibrationFlag.CheckCond,
                                    new MCvTermCriteria(30, double.Epsilon));
                        }
                        catch
                        {
                            throw;
                        }
                        xRes_ = xRes;
                        yRes_ = yRes;
                        var transCoeficientImage = K.ToImage<Gray, double>();
                        var transDistCoeffImage = D.ToImage<Gray, double>();
                        // K is the 3x3 camera matrix indexed [row, column], with fx and fy on the
                        // diagonal and cx and cy in the last column. The fisheye D is a 4x1
                        // column, hence the [i, 0] indexing.
                        cx_ = (float)transCoeficientImage[0, 2].Intensity;
                        cy_ = (float)transCoeficientImage[1, 2].Intensity;
                        fx_ = (float)transCoeficientImage[0, 0].Intensity;
                        fy_ = (float)transCoeficientImage[1, 1].Intensity;
                        k1_ = (float)transDistCoeffImage[0, 0].Intensity;
                        k2_ = (float)transDistCoeffImage[1, 0].Intensity;
                        k3_ = (float)transDistCoeffImage[2, 0].Intensity;
                        k4_ = (float)transDistCoeffImage[3, 0].Intensity;
                        // Unused coefficients are set to NaN so the model checks see them as
                        // absent and the public getters report 0.
                        k5_ = float.NaN;
                        k6_ = float.NaN;
                        p1_ = float.NaN;
                        p2_ = float.NaN;
                        lensId_ = 0;
                        // The fisheye call's return value is not kept, so no reprojection error is
                        // recorded for this model.
                        reprojectionError_ = double.NaN;
                    }
                }
                catch (CvException ex)
                {
                    // Only OpenCV errors are wrapped here. The message keeps the OpenCV text, but
                    // the caller sees a plain Exception.
                    throw new Exception("in cvCalibrateIntrinsic: " + ex.Message);
                }
                #endregion create fisheye model
            }
            else
            {
                #region create Pinhole model
                using (VectorOfVectorOfPoint3D32F oblectPoints = new VectorOfVectorOfPoint3D32F(objpoints.ToArray()))
                using (VectorOfVectorOfPointF imagePoints = new VectorOfVectorOfPointF(imagePointsList.ToArray()))
                using (VectorOfMat rVectors = new VectorOfMat())
                using (VectorOfMat tVectors = new VectorOfMat())
                {
                    Mat K = new Mat();
                    Mat D = new Mat();
                    // CalibrateCamera returns the RMS reprojection error in pixels. With the
                    // default flags it estimates k1, k2, k3, p1 and p2.
                    reprojectionError_ = CvInvoke.CalibrateCamera(oblectPoints, imagePoints, new Size(xRes, yRes), K, D, rVectors, tVectors, Emgu.CV.CvEnum.CalibType.Default,
                                            new MCvTermCriteria(30, double.Epsilon));
                    xRes_ = xRes;
                    yRes_ = yRes;
                    var transCoeficientImage = K.ToImage<Gray, double>();
                    var transDistCoeffImage = D.ToImage<Gray, double>();
                    cx_ = (float)transCoeficientImage[0, 2].Intensity;
                    cy_ = (float)transCoeficientImage[1, 2].Intensity;
                    fx_ = (float)transCoeficientImage[0, 0].Intensity;
                    fy_ = (float)transCoeficientImage[1, 1].Intensity;
                    // D is a 1x5 row in OpenCV order k1, k2, p1, p2, k3, which is why k3 is read
                    // from column 4 and p1, p2 from columns 2 and 3.
                    k1_ = (float)transDistCoeffImage[0, 0].Intensity;
                    k2_ = (float)transDistCoeffImage[0, 1].Intensity;
                    k3_ = (float)transDistCoeffImage[0, 4].Intensity;
                    p1_ = (float)transDistCoeffImage[0, 2].Intensity;
                    p2_ = (float)transDistCoeffImage[0, 3].Intensity;
                    k4_ = float.NaN;
                    k5_ = float.NaN;
                    k6_ = float.NaN;
                    lensId_ = 0;
                }
                #endregion create pinhole model
            }
        }
        #endregion Constructor

        #region Public methods

        #region Intrinsic Methods

        /// <summary>
        /// Get intrensic data in lens calib format.
        /// </summary>
        /// <param name="hardwareConfig">HW config ID</param>
        /// <param name="coordsysCamera">If true export in camera coord sys x forward, y left, z up (X, Y convention)</param>
        /// <returns>Lens calib as byte array</returns>
        public byte[] getLenscalib(int hardwareConfig, bool coordsysCamera)
        {
            // Reads vectors_ directly and builds the table first if it does not exist yet. min
            // and max run over all three components of every direction.
            if (vectors_ == null)
                createVectors();
            double min = Double.MaxValue;
            double max = Double.MinValue;
            foreach (var xVecs in vectors_)
            {
                foreach (var vec in xVecs)
                {
                    if (vec.X < min)
                        min = vec.X;
                    if (vec.Y < min)
                        min = vec.Y;
                    if (vec.Z < min)
                        min = vec.Z;
                    if (vec.X > max)
                        max = vec.X;
                    if (vec.Y > max)
                        max = vec.Y;
                    if (vec.Z > max)
                        max = vec.Z;
                }
            }
            // Scales so that the largest magnitude fills a signed 16-bit value. Example: a largest
            // magnitude of 1.0 gives 32767. A magnitude of 0.4 gives 81917, which the next line
            // caps to 65535 so it fits the unsigned header field.
            int mul = (int)Math.Floor(32767 / Math.Max(Math.Abs(min), max));
            mul = Math.Min(65535, mul);

            int xRes = xRes_;
            int yRes = yRes_;
            List<byte> result = new List<byte>();
            // The header is nine 16-bit fields followed by sixteen zero words, 50 bytes in all.
            // BitConverter writes in host byte order. hardwareConfig and the resolutions are cast
            // to ushort, so values above 65535 wrap.
            result.AddRange(BitConverter.GetBytes((ushort)61457));
            result.AddRange(BitConverter.GetBytes((ushort)45485));
            result.AddRange(BitConverter.GetBytes((ushort)1));
            result.AddRange(BitConverter.GetBytes((ushort)hardwareConfig));
            result.AddRange(BitConverter.GetBytes((ushort)hardwareConfig));
            result.AddRange(BitConverter.GetBytes((ushort)xRes));
            result.AddRange(BitConverter.GetBytes((ushort)yRes));
            result.AddRange(BitConverter.GetBytes((ushort)2));
            // A reader recovers a component by dividing the stored short by this factor.
            result.AddRange(BitConverter.GetBytes((ushort)mul));
            for (int i = 0; i < 16; ++i)
            {
                result.AddRange(BitConverter.GetBytes((ushort)0));
            }
            // Pixels follow row by row, y outer and x inner, three shorts each. The total size is
            // 50 + 6 * xRes * yRes + 4 bytes, so 320x240 gives 460854.
            if (coordsysCamera)
            {
                for (int y = 0; y < yRes; y++)
                {
                    for (int x = 0; x < xRes; x++)
                    {
                        // In the camera frame, forward is the optical Z, left is minus X and up is
                        // minus Y. Casting to short truncates toward zero.
                        result.AddRange(BitConverter.GetBytes((short)((vectors_[x][y].Z * mul))));
                        result.AddRange(BitConverter.GetBytes((short)((-vectors_[x][y].X * mul))));
                        result.AddRange(BitConverter.GetBytes((short)(-vectors_[x][y].Y * mul)));
                    }
                }
            }
            else
            {
                for (int y = 0; y < yRes; y++)
                {
                    for (int x = 0; x < xRes; x++)
                    {
                        result.AddRange(BitConverter.GetBytes((short)((vectors_[x][y].X * mul))));
                        result.AddRange(BitConverter.GetBytes((short)((vectors_[x][y].Y * mul))));
                        result.AddRange(BitConverter.GetBytes((short)(vectors_[x][y].Z * mul)));
                    }
                }
            }
            // The CRC32 covers the header and all vectors and is appended last as four bytes, so
            // any further payload must be added before it.
            CRCTool crcTool = new CRCTool();
            crcTool.Init(CRCTool.CRCCode.CRC32);
            uint crc = (uint)crcTool.crctablefast(result.ToArray());
            result.AddRange(BitConverter.GetBytes(crc));

            return result.ToArray();
        }

        #endregion Intrinsic Methods

        #region Tostring

        /// <summary>
        /// print camera matrix and destCoeff
        /// </summary>
        /// <returns>String representation of the camera matrix an distCoeff</returns>
        public override string ToString()
        {
            string str = "";
            // cameraMatrix is built even when no model matches, and distCoeffs is not read here,
            // so ToString does not throw for such data.
            str += "Camera matrix                " + ExtensionMethods.toString(cameraMatrix, 0, 0) + Utils.nl;
            str += "                             " + ExtensionMethods.toString(cameraMatrix, 1, 0) + Utils.nl;
            str += "                             " + ExtensionMethods.toString(cameraMatrix, 2, 0) + Utils.nl;

            if (isPinholeModel)
            {
                str += "k1, k2, k3                   " + k1 + "; " + k2 + "; " + k3 + Utils.nl;
                str += "p1, p2                       " + p1 + "; " + p2;
            }
            else if (isFisheyeModel)
            {
                str += "k1, k2, k3, k4               " + k1 + "; " + k2 + "; " + k3 + "; " + k4;
            }
            else
            {
                str += "ERROR: unsupported intrinsic model!";
            }

            return str;
        }
        #endregion Tostring

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// generate an MCvPoint3D32f array with object geometry
        /// </summary>
        /// <param name="edgeCountHor">Checkboard direction number of edges in horizontal direction</param>
        /// <param name="edgeCountVert">Checkboard direction number of edges in vertical direction</param>
        /// <param name="squareSize">Square size of chessboard</param>
        /// <returns></returns>
        private MCvPoint3D32f[] generateObjectPoints(int edgeCountHor, int edgeCountVert, float squareSize)
        {
            // Corners go row by row, with x = j * squareSize along the horizontal edge and all
            // points on the plane z = 0. This order must match the order of the detected corners
            // in each image point array. squareSize sets the unit of the translations.
            var objectPoints = new List<MCvPoint3D32f>();
            for (int i = 0; i < edgeCountVert; i++)
            {
                for (int j = 0; j < edgeCountHor; j++)
                {
                    objectPoints.Add(new MCvPoint3D32f(j * squareSize, i * squareSize, 0.0F));
                }
            }
            return objectPoints.ToArray();
        }

        /// <summary>
        /// see value correspond to X and Y pos and coresponding vector values in pinhole camera
        /// </summary>
        private void createVectors()
        {
            // One pixel per entry in row-major order, so pixel (x, y) lands at index x + y *
            // xRes_. For xRes_ = 320, pixel (5, 2) is entry 645.
            VectorOfPointF anglesvec = new VectorOfPointF();
            for (int y = 0; y < yRes_; y++)
            {
                for (int x = 0; x < xRes_; x++)
                {
                    anglesvec.Push(new PointF[] { new PointF(x, y) });
                }
            }
            VectorOfPointF pinholeangles = new VectorOfPointF(xRes_ * yRes_);
            if (isFisheyeModel)
            {
                // With no rectification and no new projection matrix, both calls return normalised
                // coordinates on the plane z = 1, not pixels.
                Fisheye.UndistorPoints(anglesvec, pinholeangles, cameraMatrix, distCoeffs, null, null);
            }
            else if (isPinholeModel)
            {
                CvInvoke.UndistortPoints(anglesvec, pinholeangles, cameraMatrix, distCoeffs, null, null);
            }
            else
            {
                throw new Exception("Intrinsic data: invalid Model");
            }

            // The outer list is indexed by x, so the result is read as vectors_[x][y], the same
            // convention the vectors constructor expects.
            var dirCorTable = new List<ReadOnlyCollection<MCvPoint3D64f>>(xRes_);
            for (int x = 0; x < xRes_; x++)
            {
                var row = new List<MCvPoint3D64f>(yRes_);
                for (int y = 0; y < yRes_; y++)
                {
                    int idx = x + y * xRes_;
                    // Dividing (x', y', 1) by its length gives a unit vector. Example: x' = 0.75,
                    // y' = 0 gives norm 1.25 and direction (0.6, 0, 0.8).
                    var norm = (float)Math.Sqrt(pinholeangles[idx].X * pinholeangles[idx].X + pinholeangles[idx].Y * pinholeangles[idx].Y + 1.0f);
                    var ux = pinholeangles[idx].X / norm;   // left-right
                    var uy = pinholeangles[idx].Y / norm;   // up-down
                    var uz = 1.0f / norm;                   // straight forward
                    row.Add(new MCvPoint3D64f(ux, uy, uz));
                }
                dirCorTable.Add(row.AsReadOnly());
            }

            vectors_ = dirCorTable.AsReadOnly();
        }

        #endregion Private methods
    }
}
