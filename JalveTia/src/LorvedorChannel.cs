/*
 * Holds one 2-D sensor channel as a flat row-major array of doubles, together with its resolution,
 * unit, integration time, modulation frequency, metadata and a list of values that statistics
 * skip. Every transforming method builds a new instance through the copy-with-overrides
 * constructor, which takes from a source channel whatever the caller leaves at a sentinel. When no
 * new data is passed, it also takes the source's data array and cached statistics. Min/max and
 * average/stdDev/sample count are computed on first read and cached under two locks. Static
 * helpers derive phase/amplitude from four raw samples, X/Y/Z from distance and direction vectors,
 * and statistics over several channels. Rendering maps values through colour palettes into 32-bit
 * pixel buffers, bitmaps and histogram images, and toChannelC copies the channel into unmanaged
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Emgu.CV.Structure;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace JalveTia
{
    public class LorvedorChannel
    {

        /// <summary>
        /// Selects behaviour in other methods: Color channels are treated as packed RGB in min/max,
        /// X (and Y when rotating) values are negated by the mirror and rotate methods, and the
        /// Default palette is resolved from it.
        /// </summary>
        public readonly ChannelId id;
        public readonly int xRes;
        public readonly int yRes;
        public readonly Unit unit;
        public readonly int integrationTime;
        public readonly int modulationFrequency;
        /// <summary>
        /// Each access wraps data_ in a new read-only view over the same array, so callers can read
        /// elements but cannot replace them.
        /// </summary>
        public ReadOnlyCollection<double> data { get { return Array.AsReadOnly(data_); } }
        public ReadOnlyCollection<LorvedorMetadata> metadata { get { return Array.AsReadOnly(metadata_); } }
        /// <summary>
        /// Filled on first read by getMinMax, which sets min_ and max_ together. NaN means "not
        /// computed", so a channel whose values are all ignored (result NaN) is rescanned on every
        /// read.
        /// </summary>
        public double min 
        { 
            get 
            {
                lock(minMaxLock_)
                {
                    if(double.IsNaN(min_))
                    {
                        getMinMax(out min_, out max_);
                    }
                    return min_;
                }
            } 
        }
        public double max
        {
            get
            {
                lock (minMaxLock_)
                {
                    if (double.IsNaN(max_))
                    {
                        getMinMax(out min_, out max_);
                    }
                    return max_;
                }
            }
        }
        /// <summary>
        /// Average, stdDev and sampleCount share one lock and one computation; whichever of the
        /// three is read first fills all three caches.
        /// </summary>
        public double avg
        {
            get
            {
                lock(avgStdDevSampleCountLock_)
                {
                    if(double.IsNaN(avg_))
                    {
                        getAverage(out avg_, out std_, out sampleCount_);
                    }
                    return avg_;
                }
            }
        }
        public double stdDev
        {
            get
            {
                lock (avgStdDevSampleCountLock_)
                {
                    if (double.IsNaN(std_))
                    {
                        getAverage(out avg_, out std_, out sampleCount_);
                    }
                    return std_;
                }
            }
        }
        /// <summary>
        /// Uses -1 rather than NaN as its "not computed" marker because it is an int.
        /// </summary>
        public int sampleCount
        {
            get
            {
                lock (avgStdDevSampleCountLock_)
                {
                    if (sampleCount_ == -1)
                    {
                        getAverage(out avg_, out std_, out sampleCount_);
                    }
                    return sampleCount_;
                }
            }
        }
        /// <summary>
        /// Values equal to any entry here are excluded from min/max and handed to the average
        /// calculator; XYZfromDist also uses them to keep Z markers unchanged.
        /// </summary>
        public ReadOnlyCollection<double> valuesToIgnore { get { return Array.AsReadOnly(valuesToIgnore_); } }

        /// <summary>
        /// Pixel (x, y) lives at x + y * xRes, and the constructor enforces Length == xRes * yRes.
        /// Derived channels that don't supply new data reference this same array instance.
        /// </summary>
        private double[] data_;
        private LorvedorMetadata[] metadata_;
        /// <summary>
        /// Statistic caches: NaN (or -1 for sampleCount_) means not yet computed. They are reset to
        /// those markers whenever the constructor receives a new data array.
        /// </summary>
        private double min_, max_, avg_, std_;
        private int sampleCount_;
        private double[] valuesToIgnore_;
        /// <summary>
        /// Separate locks let a min/max scan and an average computation run on different threads
        /// without waiting for each other.
        /// </summary>
        private object minMaxLock_ = new object();
        private object avgStdDevSampleCountLock_ = new object();

        /// <summary>
        /// Each argument left at its sentinel (ChannelId.Unknown, Unit.Unknown, -1 or null) is
        /// taken from channel, or from a default when channel is null. For example, divideBy passes
        /// only new data, so id, resolution, unit, timing, ignore list and metadata all come from
        /// the source channel.
        /// </summary>
        public LorvedorChannel(LorvedorChannel channel, ChannelId id = ChannelId.Unknown, int xRes = -1, int yRes = -1, Unit unit = Unit.Unknown, int integrationTime = -1,
            int modulationFrequency = -1, double[] data = null, double[] valuesToIgnore = null, LorvedorMetadata[] metadata = null)
        {
            if (id == ChannelId.Unknown)
            {
                if (channel == null)
                {
                    this.id = ChannelId.Unknown;
                }
                else
                {
                    this.id = channel.id;
                }
            }
            else
            {
                this.id = id;
            }

            // Without a source channel, resolution defaults to 0, which only passes the length
            // check at the end when the data is empty.
            if (xRes == -1)
            {
                if (channel == null)
                {
                    this.xRes = 0;
                }
                else
                {
                    this.xRes = channel.xRes;
                }
            }
            else
            {
                this.xRes = xRes;
            }

            if (yRes == -1)
            {
                if (channel == null)
                {
                    yRes = 0;
                }
                else
                {
                    this.yRes = channel.yRes;
                }
            }
            else
            {
                this.yRes = yRes;
            }

            // Without a source, the unit falls back to UnitLess, not Unknown, so a new channel
            // never reports Unknown unless asked to explicitly.
            if (unit == Unit.Unknown)
            {
                if (channel == null)
                {
                    this.unit = Unit.UnitLess;
                }
                else
                {
                    this.unit = channel.unit;
                }
            }
            else
            {
                this.unit = unit;
            }

            if (integrationTime == -1)
            {
                if (channel == null)
                {
                    this.integrationTime = 0;
                }
                else
                {
                    this.integrationTime = channel.integrationTime;
                }
            }
            else
            {
                this.integrationTime = integrationTime;
            }

            if (modulationFrequency == -1)
            {
                if (channel == null)
                {
                    this.modulationFrequency = 0;
                }
                else
                {
                    this.modulationFrequency = channel.modulationFrequency;
                }
            }
            else
            {
                this.modulationFrequency = modulationFrequency;
            }

            // Inherited data brings its cached statistics along, since they were computed from the
            // very same array. New data resets every cache to its marker so the properties
            // recompute lazily.
            if (data == null)
            {
                if (channel == null)
                {
                    data_ = new double[0];
                    min_ = double.NaN;
                    max_ = double.NaN;
                    avg_ = double.NaN;
                    std_ = double.NaN;
                    sampleCount_ = -1;
                }
                else
                {
                    data_ = channel.data_;
                    min_ = channel.min_;
                    max_ = channel.max_;
                    avg_ = channel.avg_;
                    std_ = channel.std_;
                    sampleCount_ = channel.sampleCount_;
                }
            }
            else
            {
                data_ = data;
                min_ = double.NaN;
                max_ = double.NaN;
                avg_ = double.NaN;
                std_ = double.NaN;
                sampleCount_ = -1;
            }

            // Ignore list and metadata arrays are shared by reference with the source channel when
            // not replaced, just like the data array.
            if (valuesToIgnore == null)
            {
                if (channel == null)
                {
                    valuesToIgnore_ = new double[0];
                }
                else
                {
                    valuesToIgnore_ = channel.valuesToIgnore_;
                }
            }
            else
            {
                valuesToIgnore_ = valuesToIgnore;
            }

            if (metadata == null)
            {
                if (channel == null)
                {
                    metadata_ = new LorvedorMetadata[0];
                }
                else
                {
                    metadata_ = channel.metadata_;
                }
            }
            else
            {
                metadata_ = metadata;
            }

            // A null data_ cannot get past the length check below, because reading Length throws;
            // this only offers a debugger stop first.
            if (data_ == null)
            {
                if(Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }

            // Invariant every other method relies on: the flat index x + y * xRes always stays
            // inside data_. A 4x3 channel needs exactly 12 values; 11 or 13 throw here.
            if (this.xRes * this.yRes != data_.Length)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                throw new Exception("LorvedorChannel c'tor: resolution and data length don't match!");
            }
        }

        /// <summary>
        /// Combines four raw samples per pixel into a phase channel and an amplitude channel. Only
        /// phase0 supplies resolution, timing and frequency, so the other three must hold at least
        /// as many values as phase0.
        /// </summary>
        public static void phaseAmpFromRaw(LorvedorChannel phase0, LorvedorChannel phase90, LorvedorChannel phase180, LorvedorChannel phase270, out LorvedorChannel phase, out LorvedorChannel amp)
        {
            // Scale used for the phase output when the modulation frequency is 0; it also keeps
            // the division on the next lines from dividing by zero.
            double max = 7494.81145;
            if (phase0.modulationFrequency != 0)
            {
                // Scale is inversely proportional to frequency: modulationFrequency 20000 gives
                // 149896229.0 / 20.0 = 7494811.45.
                max = 149896229.0 / (phase0.modulationFrequency / 1000.0);
            }
            // Both outputs start with fresh zeroed arrays, no ignore values and no metadata; the
            // loop below fills them in place.
            phase = new LorvedorChannel(null, ChannelId.Phase, phase0.xRes, phase0.yRes, Unit.UnitLess, phase0.integrationTime,
                phase0.modulationFrequency, new double[phase0.xRes * phase0.yRes], null, null);
            amp = new LorvedorChannel(null, ChannelId.Amplitude, phase0.xRes, phase0.yRes, Unit.UnitLess, phase0.integrationTime,
                phase0.modulationFrequency, new double[phase0.xRes * phase0.yRes], null, null);

            for (int i = 0; i < phase0.data_.Length; i++)
            {
                // Differences of opposite samples form the two components of a vector per pixel;
                // its angle becomes the phase and its length the amplitude.
                double imDiff = phase180.data_[i] - phase0.data_[i];
                double realDiff = phase270.data_[i] - phase90.data_[i];
                // Math.Atan2 returns -π..π, adding π shifts that to 0..2π, and the factor max / 2π
                // maps it onto 0..max. For imDiff 0, realDiff -1, atan2 is π and the pixel gets
                // max; for imDiff 0, realDiff 1 it gets max / 2.
                phase.data_[i] = (Math.Atan2(imDiff, realDiff) + Math.PI) * max / (2.0 * Math.PI);
                // Amplitude is the Euclidean length, e.g. imDiff 3 and realDiff 4 give 5.
                amp.data_[i] = Math.Sqrt(imDiff * imDiff + realDiff * realDiff);
            }
        }

        /// <summary>
        /// Multiplies each distance by a per-pixel direction vector indexed [x][y] to get X, Y and
        /// Z channels. On any shape mismatch, all three outputs stay null, so callers must check
        /// chX before use.
        /// </summary>
        internal static void XYZfromDist(LorvedorChannel chDist, ReadOnlyCollection<ReadOnlyCollection<MCvPoint3D64f>> vectors, out LorvedorChannel chX, out LorvedorChannel chY, out LorvedorChannel chZ)
        {
            chX = chY = chZ = null;

            // Outer list must have one entry per column (xRes) and each inner list one entry per
            // row (yRes); the vectors are indexed column first, unlike data_.
            if (vectors.Count != chDist.xRes)
            {
                return;
            }

            for (int i = 0; i < chDist.xRes; i++)
            {
                if (vectors[i].Count != chDist.yRes)
                {
                    return;
                }
            }

            chX = new LorvedorChannel(null, ChannelId.X, chDist.xRes, chDist.yRes, chDist.unit, chDist.integrationTime,
                chDist.modulationFrequency, new double[chDist.xRes * chDist.yRes], null, null);
            chY = new LorvedorChannel(null, ChannelId.Y, chDist.xRes, chDist.yRes, chDist.unit, chDist.integrationTime,
                chDist.modulationFrequency, new double[chDist.xRes * chDist.yRes], null, null);
            // Only Z inherits the distance channel's ignore list, because only Z keeps ignored
            // values unchanged below; X and Y get empty lists.
            chZ = new LorvedorChannel(null, ChannelId.Z, chDist.xRes, chDist.yRes, chDist.unit, chDist.integrationTime, 
                chDist.modulationFrequency, new double[chDist.xRes * chDist.yRes], chDist.valuesToIgnore_, null);

            // Walks rows outer and columns inner, so the running index i4 equals x + y * xRes
            // without computing it.
            int i4 = 0;
            for (int y = 0; y < chDist.yRes; y++)
            {
                for (int x = 0; x < chDist.xRes; x++)
                {

                    chX.data_[i4] = chDist.data[i4] * vectors[x][y].X;
                    chY.data_[i4] = chDist.data[i4] * vectors[x][y].Y;
                    // A distance equal to an ignore value is copied into Z unscaled, so marker
                    // values stay recognisable and stay ignored in Z's statistics. X and Y are
                    // scaled regardless.
                    if (chDist.valuesToIgnore_ == null || !chDist.valuesToIgnore_.Contains(chDist.data_[i4]))
                    {
                        chZ.data_[i4] = chDist.data[i4] * vectors[x][y].Z;
                    }
                    else
                    {
                        chZ.data_[i4] = chDist.data[i4];
                    }

                    i4++;
                }
            }
        }

        /// <summary>
        /// Returns a new channel with the entry appended to a copy of the list. An entry with an id
        /// already present is added again, not replaced.
        /// </summary>
        public LorvedorChannel addMetadata(LorvedorMetadata metadata)
        {
            var metadata_list = new List<LorvedorMetadata>(this.metadata);
            metadata_list.Add(metadata);

            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null, metadata_list.ToArray());
        }

        /// <summary>
        /// Drops every entry with the given id; if none match, the new channel has the same entries
        /// in a new array. Data and caches are shared with this channel.
        /// </summary>
        public LorvedorChannel removeMetadata(MetadataId metadataId)
        {
            var metadata_new = new List<LorvedorMetadata>();
            for (int i = 0; i < metadata_.Length; i++)
            {
                if(metadata_[i].id != metadataId)
                {
                    metadata_new.Add(metadata_[i]);
                }
            }
            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null, metadata_new.ToArray());
        }

        /// <summary>
        /// Returns a sub-rectangle with inclusive end coordinates. Any -1 coordinate, or an empty
        /// channel, returns this same instance rather than a copy.
        /// </summary>
        public LorvedorChannel cutToRoi(int roiStartX, int roiStartY, int roiEndX, int roiEndY)
        {
            try
            {
                if (roiStartX == -1 || roiStartY == -1 || roiEndX == -1 || roiEndY == -1 || xRes == 0 || yRes == 0)
                {
                    return this;
                }
                // Start values are clamped to [0, res - 1], and end values are clamped to [start,
                // res - 1].
                roiStartX = Math.Min(xRes - 1, Math.Max(0, roiStartX));
                roiStartY = Math.Min(yRes - 1, Math.Max(0, roiStartY));
                // An end before its start collapses to the start: xRes 10, start 7, end 3 gives
                // end 7 and a width of 1. Start -3, end 20 become 0 and 9, i.e. the full width 10.
                roiEndX = Math.Min(xRes - 1, Math.Max(roiStartX, roiEndX));
                roiEndY = Math.Min(yRes - 1, Math.Max(roiStartY, roiEndY));
                int newXRes = roiEndX - roiStartX + 1;
                int newYRes = roiEndY - roiStartY + 1;
                double[] dataROI = new double[newXRes * newYRes];

                int index = 0;
                for (int y = roiStartY; y <= roiEndY; y++)
                {
                    // BlockCopy counts in bytes, so the source offset (roiStartX + y * xRes) and
                    // the row width are multiplied by sizeof(double); each call copies one row of
                    // the rectangle.
                    System.Buffer.BlockCopy(data_, (roiStartX + y * xRes) * sizeof(double), dataROI, index * sizeof(double), (roiEndX - roiStartX + 1) * sizeof(double));
                    index += roiEndX - roiStartX + 1;
                }

                // New resolution and data override the source, while id, unit, timing, ignore list
                // and metadata are inherited; the new data resets the statistic caches.
                return new LorvedorChannel(this, ChannelId.Unknown, newXRes, newYRes, Unit.Unknown, -1, -1, dataROI, null, null);
            }
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                return new LorvedorChannel(null, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, null, null, null);
            }
        }

        /// <summary>
        /// Fractions of the resolution are truncated to pixels: xRes 100 and 0.255 give 25. A
        /// fraction yielding exactly -1 hits the "return this" case above.
        /// </summary>
        public LorvedorChannel cutToRoi(double roiStartXd, double roiStartYd, double roiEndXd, double roiEndYd)
        {
            return cutToRoi((int)(xRes * roiStartXd), (int)(yRes * roiStartYd), (int)(xRes * roiEndXd), (int)(yRes * roiEndYd));
        }

        /// <summary>
        /// Centred crop whose size is a fraction of the resolution; 0.5 on a 640-wide channel keeps
        /// the middle 320 columns.
        /// </summary>
        public LorvedorChannel cutToRoi(double roiResXd, double roiResYd)
        {
            return cutToRoi((int)(xRes * roiResXd), (int)(yRes * roiResYd));
        }

        /// <summary>
        /// Centres a roiResX x roiResY window: xRes 640, roiResX 320 gives columns 160..479. A
        /// window wider than the channel produces a negative start that is clamped to 0, except
        /// that a start of exactly -1 returns this.
        /// </summary>
        public LorvedorChannel cutToRoi(int roiResX, int roiResY)
        {
            return cutToRoi((xRes - roiResX) / 2, 
                (yRes - roiResY) / 2, 
                (xRes - roiResX) / 2 + roiResX - 1,
                (yRes - roiResY) / 2 + roiResY - 1);
        }

        /// <summary>
        /// Plain IEEE division per pixel: a divisor of 0 yields infinities or NaN rather than an
        /// exception. Ignore values are divided too but the ignore list is inherited unchanged.
        /// </summary>
        public LorvedorChannel divideBy(double divisor)
        {
            var newData = new double[data_.Length];
            for(int i = 0; i < data_.Length; i++)
            {
                newData[i] = data_[i] / divisor;
            }
            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, newData, null, null);
        }

        /// <summary>
        /// Same pattern as divideBy: new data, so the result recomputes its statistics, while id,
        /// resolution and metadata are inherited.
        /// </summary>
        public LorvedorChannel abs()
        {
            var newData = new double[data_.Length];
            for (int i = 0; i < data_.Length; i++)
            {
                newData[i] = Math.Abs(data_[i]);
            }
            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, newData, null, null);
        }

        /// <summary>
        /// Feeds the whole array to an AvgStdDevCalc configured with this channel's id and ignore
        /// list, and returns whatever it reports; callers hold avgStdDevSampleCountLock_ while this
        /// writes the caches.
        /// </summary>
        private void getAverage(out double avg, out double stdDev, out int sampleCount)
        {
            AvgStdDevCalc calc = new AvgStdDevCalc(id, valuesToIgnore_);
            calc.add(data_);
            calc.getResult(out avg, out stdDev, out sampleCount);
        }

        /// <summary>
        /// For Color channels, each packed value is split into bytes and every component's min and
        /// max is tracked separately, so the recombined min or max may be a colour no pixel has.
        /// Other channels scan all non-ignored values.
        /// </summary>
        private void getMinMax(out double min, out double max)
        {
            if (id == ChannelId.Color)
            {
                byte minR = 255, maxR = 0, minG = 255, maxG = 0, minB = 255, maxB = 0;
                byte r, g, b;
                for (int i = 0; i < xRes * yRes; i++)
                {
                    LorvedorTofApiHelper.toRgb(data_[i], out r, out g, out b);
                    if(r > maxR)
                    {
                        maxR = r;
                    }
                    if (r < minR)
                    {
                        minR = r;
                    }
                    if (g > maxG)
                    {
                        maxG = g;
                    }
                    if (g < minG)
                    {
                        minG = g;
                    }
                    if (b > maxB)
                    {
                        maxB = b;
                    }
                    if (b < minB)
                    {
                        minB = b;
                    }
                }

                // A component minimum still at 255 makes the result NaN. This covers the empty
                // channel, and also channels where every pixel has that component at 255.
                if(minR == 255 || minG == 255 || minB == 255)
                {
                    max = min = double.NaN;
                    return;
                }

                LorvedorTofApiHelper.toRgb24(minR, minG, minB, out min);
                LorvedorTofApiHelper.toRgb24(maxR, maxG, maxB, out max);
            }
            else
            {
                // int limits serve as "nothing seen" markers; NaN pixels never win a comparison,
                // so they are skipped just like ignored values.
                min = int.MaxValue;
                max = int.MinValue;
                for (int i = 0; i < xRes * yRes; i++)
                {
                    if (!valuesToIgnore_.Contains(data_[i]))
                    {
                        if (data_[i] > max)
                        {
                            max = data_[i];
                        }

                        if (data_[i] < min)
                        {
                            min = data_[i];
                        }
                    }
                }
                // No qualifying value was found (all ignored, all NaN or no pixels), so both
                // bounds become NaN and the cached property reports NaN.
                if (min == int.MaxValue || max == int.MinValue)
                {
                    min = max = double.NaN;
                }
            }
        }

        /// <summary>
        /// Scales each pixel by 1 + dx²·dy² / k around a centre given as fractions of the image
        /// (0..1). An intensity of exactly 1 returns this same instance.
        /// </summary>
        public LorvedorChannel brightenRadial(double intensity, double x0, double y0)
        {
            if(intensity == 1.0)
            {
                return this;
            }

            x0 *= (xRes - 1); // we want values between 0 and 1 but the center can be between 0 and xRes - 1 (and vice versa)
            y0 *= (yRes - 1);

            // xRes / 2 and yRes / 2 are integer divisions. For a 4x4 channel with intensity 2, k =
            // 1 · 2 · 2 · 2 · 2 = 16. An intensity below 1 makes k negative and the factor drops
            // below 1.
            double k = 1.0 / (intensity - 1.0) * (xRes / 2) * (xRes / 2) * (yRes / 2) * (yRes / 2);

            double[] newData = new double[data_.Length];
            for (int y = 0; y < yRes; y++)
            {
                for (int x = 0; x < xRes; x++)
                {
                    // The factor uses the product of both squared offsets, so any pixel on the
                    // centre row or centre column keeps factor 1. With centre (0, 0) and k = 16,
                    // pixel (2, 2) gets (16 + 16) / 16 = 2.
                    newData[x + y * xRes] = data_[x + y * xRes] * (k + (x - x0) * (x - x0) * (y - y0) * (y - y0)) / k;
                }
            }

            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, newData, null, null);
        }

        /// <summary>
        /// One average, standard deviation and sample count over the pooled values of all channels.
        /// Resolution or id mismatches, or an empty or null input, yield NaN, NaN, -1. The sequence
        /// is enumerated several times, so it must be re-enumerable.
        /// </summary>
        public static void getAverage(IEnumerable<LorvedorChannel> channels, out double avg, out double stdDev, out int sampleCount)
        {
            try
            {
                if (channels == null || channels.Count() == 0)
                {
                    avg = double.NaN;
                    stdDev = double.NaN;
                    sampleCount = -1;
                    return;
                }

                var firstChannel = channels.First();
                foreach (var channel in channels)
                {
                    if (channel.xRes != firstChannel.xRes || channel.yRes != firstChannel.yRes || channel.id != firstChannel.id)
                    {
                        avg = double.NaN;
                        stdDev = double.NaN;
                        sampleCount = -1;
                        return;
                    }
                }

                // Only the first channel's ignore list configures the calculator, so ignore lists
                // on later channels have no effect here.
                var calc = new AvgStdDevCalc(firstChannel.id, firstChannel.valuesToIgnore_);

                foreach (var channel in channels)
                {
                    calc.add(channel.data);
                }

                calc.getResult(out avg, out stdDev, out sampleCount);
            }
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                avg = double.NaN;
                stdDev = double.NaN;
                sampleCount = -1;
            }
        }

        /// <summary>
        /// Per-pixel statistics across channels: pixel j of avg and std comes from pixel j of every
        /// input, and sampleCounts[j] tells how many values counted there. Mismatched or empty
        /// input yields null for all three outputs.
        /// </summary>
        public static void getAverage(IEnumerable<LorvedorChannel> channels, out LorvedorChannel avg, out LorvedorChannel std, out int[] sampleCounts)
        {
            if (channels == null || channels.Count() == 0)
            {
                avg = null;
                std = null;
                sampleCounts = null;
                return;
            }

            try
            {
                var firstChannel = channels.First();
                foreach (var channel in channels)
                {
                    if (channel.xRes != firstChannel.xRes || channel.yRes != firstChannel.yRes || channel.id != firstChannel.id)
                    {
                        avg = null;
                        std = null;
                        sampleCounts = null;
                        return;
                    }
                }

                int numDataOut = firstChannel.xRes * firstChannel.yRes;
                double[] dataAvgOut = new double[numDataOut];
                double[] dataStdOut = new double[numDataOut];
                sampleCounts = new int[numDataOut];
                // One calculator per pixel, so memory grows with resolution times the calculator's
                // size; this is the allocation the OutOfMemoryException handler below guards.
                AvgStdDevCalc[] calcs = new AvgStdDevCalc[numDataOut];
                for (int i = 0; i < numDataOut; i++)
                {
                    calcs[i] = new AvgStdDevCalc(firstChannel.id, firstChannel.valuesToIgnore_);
                }

                foreach (var channel in channels)
                {
                    for (int j = 0; j < numDataOut; j++)
                    {
                        calcs[j].add(channel.data_[j]);
                    }
                }

                for (int j = 0; j < numDataOut; j++)
                {
                    calcs[j].getResult(out dataAvgOut[j], out dataStdOut[j], out sampleCounts[j]);
                }

                // Both result channels inherit id, resolution, unit, timing, ignore list and
                // metadata from the first input.
                avg = new LorvedorChannel(firstChannel, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, dataAvgOut, null, null);
                std = new LorvedorChannel(firstChannel, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, dataStdOut, null, null);
            }
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                avg = null;
                std = null;
                sampleCounts = null;
            }
        }

        /// <summary>
        /// Flips every row left to right; X values also change sign, since a mirrored X coordinate
        /// is negated. In a 4-wide row, columns 0↔3 and 1↔2 swap.
        /// </summary>
        internal LorvedorChannel mirrorAtYZPlane()
        {
            var newData = new double[data_.Length];

            if(id == ChannelId.X)
            {
                for (int y = 0; y < yRes; y++)
                {
                    // With an odd width the loop also visits the middle column, which maps onto
                    // itself.
                    for (int x = 0; x < (xRes + 1) / 2; x++)
                    {
                        newData[x + y * xRes] = -data_[xRes - 1 - x + y * xRes];
                        newData[xRes - 1 - x + y * xRes] = -data_[x + y * xRes];
                    }
                }
            }
            else
            {
                for (int y = 0; y < yRes; y++)
                {
                    for (int x = 0; x < (xRes + 1) / 2; x++)
                    {
                        newData[x + y * xRes] = data_[xRes - 1 - x + y * xRes];
                        newData[xRes - 1 - x + y * xRes] = data_[x + y * xRes];
                    }
                }
            }

            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, newData, null, null);
        }

        /// <summary>
        /// Reversing the flat array reverses both row order and column order, which is a 180°
        /// rotation of the image; X and Y values change sign, other channels only move.
        /// </summary>
        internal LorvedorChannel rotate180AroundZ()
        {
            var newData = new double[data_.Length];

            if(id == ChannelId.X || id == ChannelId.Y)
            {
                // Each iteration swaps one pixel from the front with its counterpart from the
                // back, so the loop needs only half of xRes * yRes steps.
                for (int i = 0; i < xRes * yRes / 2; i++)
                {
                    newData[i] = -data_[xRes * yRes - 1 - i];
                    newData[xRes * yRes - 1 - i] = -data_[i];
                }
            }
            else
            {
                for (int i = 0; i < xRes * yRes / 2; i++)
                {
                    newData[i] = data_[xRes * yRes - 1 - i];
                    newData[xRes * yRes - 1 - i] = data_[i];
                }
            }

            return new LorvedorChannel(this, ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, newData, null, null);
        }

        /// <summary>
        /// Overall min and max across channels, taken from each channel's cached min/max
        /// properties, which computes them on first use. Only ids must match here, not resolutions;
        /// mixed ids or no channels yield NaN.
        /// </summary>
        public static void getMinMax(IEnumerable<LorvedorChannel> channels, out double min, out double max)
        {
            try
            {
                if (channels == null || channels.Count() == 0)
                {
                    min = double.NaN;
                    max = double.NaN;
                    return;
                }

                var firstChannel = channels.First();

                foreach (var channel in channels)
                {
                    if (channel.id != firstChannel.id)
                    {
                        min = double.NaN;
                        max = double.NaN;
                        return;
                    }
                }

                if (firstChannel.id == ChannelId.Color)
                {
                    byte minR = 255, maxR = 0, minG = 255, maxG = 0, minB = 255, maxB = 0;

                    foreach (var channel in channels)
                    {
                        byte mincolR, mincolG, mincolB, maxcolR, maxcolG, maxcolB;
                        // Each channel's packed minimum and maximum are decomposed; the component
                        // minima come from the minimum colours, the maxima from the maximum colours.
                        LorvedorTofApiHelper.toRgb(channel.min, out mincolR, out mincolG, out mincolB);
                        LorvedorTofApiHelper.toRgb(channel.max, out maxcolR, out maxcolG, out maxcolB);
                        if(mincolR < minR)
                        {
                            minR = mincolR;
                        }
                        if (maxcolR > maxR)
                        {
                            maxR = maxcolR;
                        }
                        if (mincolG < minG)
                        {
                            minG = mincolG;
                        }
                        if (maxcolG > maxG)
                        {
                            maxG = maxcolG;
                        }
                        if (mincolB < minB)
                        {
                            minB = mincolB;
                        }
                        if (maxcolB > maxB)
                        {
                            maxB = maxcolB;
                        }
                    }
                    // Same NaN rule as the single-channel version: a component minimum still at
                    // 255 means no usable colour was seen.
                    if (minR == 255 || minG == 255 || minB == 255)
                    {
                        max = min = double.NaN;
                    }
                    else
                    {
                        LorvedorTofApiHelper.toRgb24(minR, minG, minB, out min);
                        LorvedorTofApiHelper.toRgb24(maxR, maxG, maxB, out max);
                    }
                }
                else
                {
                    // A channel whose min or max is NaN never wins these comparisons, so it drops
                    // out. If every channel is NaN, min stays at double.MaxValue and both become
                    // NaN.
                    min = double.MaxValue;
                    max = double.MinValue;
                    foreach (var channel in channels)
                    {
                        if (channel.min < min)
                        {
                            min = channel.min;
                        }
                        if (channel.max > max)
                        {
                            max = channel.max;
                        }
                    }

                    if (min == double.MaxValue)
                    {
                        min = max = double.NaN;
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                min = double.NaN;
                max = double.NaN;
            }
        }

        /// <summary>
        /// Builds a ramp channel, e.g. for a colour scale. Wider-than-tall rises left to right from
        /// 0 in steps of max / xRes, so xRes 4 and max 1 give columns 0, 0.25, 0.5, 0.75. Square or
        /// tall falls top to bottom from max in steps of max / yRes.
        /// </summary>
        public static LorvedorChannel createScale(int xRes, int yRes, ChannelId id, double max = 1.0)
        {
            var data = new double[xRes * yRes];

            if (xRes > yRes)
            {
                double step = 0;
                for (int x = 0; x < xRes; x++)
                {
                    for (int y = 0; y < yRes; y++)
                    {
                        data[x + y * xRes] = step;
                    }
                    step += max / xRes;
                }
            }
            else
            {
                double step = max;
                for (int y = 0; y < yRes; y++)
                {
                    for (int x = 0; x < xRes; x++)
                    {
                        data[x + y * xRes] = step;
                    }
                    step -= max / yRes;
                }
            }

            return new LorvedorChannel(null, id, xRes, yRes, Unit.UnitLess, 0, 0, data, null, null);
        }

        /// <summary>
        /// Builds a 2-D colour scale of packed 24-bit values. Wide images put b in the high byte
        /// and r in the low byte, while tall images put r in the high byte and b in the low byte.
        /// </summary>
        public static LorvedorChannel createScale2d(int xRes, int yRes, ChannelId id)
        {
            var data = new double[xRes * yRes];

            if (xRes > yRes)
            {
                const int maxVal = 255;
                double r = 0, g = 0, b = 0;
                for (int x = 0; x < xRes / 2; x++)
                {
                    g = 0;
                    for (int y = 0; y < yRes; y++)
                    {
                        data[x + y * xRes] = b * 256 * 256 + g * 256 + r;
                        // maxVal / yRes is integer division, so the green step is whole: yRes 100
                        // gives steps of 2, and any yRes above 255 gives 0.
                        g += maxVal / yRes;
                    }
                    // Across the left half, blue rises by (maxVal / xRes) * 2 per column; the
                    // right half holds blue at 255 and lets red rise instead.
                    b += maxVal / xRes * 2;
                }
                b = maxVal;
                for (int x = xRes / 2; x < xRes; x++)
                {
                    g = 0;
                    for (int y = 0; y < yRes; y++)
                    {
                        data[x + y * xRes] = b * 256 * 256 + g * 256 + r;
                        g += maxVal / yRes;
                    }
                    r += maxVal / xRes * 2;
                }
            }
            else
            {
                const int maxVal = 255;
                // The tall variant starts at white: the top half lowers the high-byte component
                // row by row, the bottom half lowers b, and every row lowers g from left to right.
                double r = maxVal, g = maxVal, b = maxVal;
                for (int y = 0; y < yRes / 2; y++)
                {
                    g = maxVal;
                    for (int x = 0; x < xRes; x++)
                    {
                        data[x + y * xRes] = r * 256 * 256 + g * 256 + b;
                        g -= maxVal / xRes;
                    }
                    r -= maxVal / yRes * 2;
                }
                r = 0;
                for (int y = yRes / 2; y < yRes; y++)
                {
                    g = maxVal;
                    for (int x = 0; x < xRes; x++)
                    {
                        data[x + y * xRes] = r * 256 * 256 + g * 256 + b;
                        g -= maxVal / xRes;
                    }
                    b -= maxVal / yRes * 2;
                }
            }

            return new LorvedorChannel(null, id, xRes, yRes, Unit.UnitLess, 0, 0, data, null, null);
        }

        /// <summary>
        /// Builds a histogram image of dataXRes x dataYRes pixels and returns its coloured pixel
        /// buffer. dataHisto gets the per-bar statistics, and dataXRes is replaced with the width
        /// actually used. Color channels, images smaller than 2x2 and empty or NaN ranges return
        /// null.
        /// </summary>
        public byte[] calcHistogramm(LorvedorColorPalette colorMode, double rangeMin, double rangeMax,
            ColorValuePair[] extraMapping, out HistoData[] dataHisto, ref int dataXRes, int dataYRes)
        {
            if (id == ChannelId.Color)
            {
                dataHisto = null;
                return null;
            }

            if (dataXRes < 2 || dataYRes < 2)
            {
                dataHisto = null;
                return null;
            }

            if(double.IsNaN(rangeMin) || double.IsNaN(rangeMax) || rangeMin >= rangeMax)
            {
                dataHisto = null;
                return null;
            }
            
            
            int numMappings;
            ColorValuePair[] mapping;
            // The two-entry mapping colours the marker values drawn below: double.MinValue becomes
            // white background, double.MaxValue becomes black outline.
            if (extraMapping == null)
            {
                mapping = new ColorValuePair[2];
                mapping[0].value = double.MinValue;
                mapping[0].r = 255;
                mapping[0].g = 255;
                mapping[0].b = 255;
                mapping[1].value = double.MaxValue;
                mapping[1].r = 0;
                mapping[1].g = 0;
                mapping[1].b = 0;
                numMappings = 0;
            }
            else
            {
                // Caller's special values come first, one bar each, and get black so their bars
                // draw black. A NaN slot follows, then the white and black marker entries.
                mapping = new ColorValuePair[extraMapping.Length + 3];
                Array.Copy(extraMapping, mapping, extraMapping.Length);
                for (int i = 0; i < extraMapping.Length; i++)
                {
                    mapping[i].r = 0;
                    mapping[i].g = 0;
                    mapping[i].b = 0;
                }
                mapping[extraMapping.Length].value = double.NaN;
                mapping[extraMapping.Length].r = 0;
                mapping[extraMapping.Length].g = 0;
                mapping[extraMapping.Length].b = 0;
                mapping[extraMapping.Length + 1].value = double.MinValue; // overstepping lower limit
                mapping[extraMapping.Length + 1].r = 255;
                mapping[extraMapping.Length + 1].g = 255;
                mapping[extraMapping.Length + 1].b = 255;
                mapping[extraMapping.Length + 2].value = double.MaxValue; // overstepping upper limit
                mapping[extraMapping.Length + 2].r = 0;
                mapping[extraMapping.Length + 2].g = 0;
                mapping[extraMapping.Length + 2].b = 0;

                // Counts the special-value bars plus the NaN slot; that last counted column is
                // drawn as a full-height separator below.
                numMappings = extraMapping.Length + 1; // also do not count mapping[extraMapping.Length + 1]
            }

            // Number of whole values inside the range: rangeMin 0.5 and rangeMax 10.2 cover 1..10,
            // i.e. 10 steps.
            int numSteps = (int)Math.Floor(rangeMax) - (int)Math.Ceiling(rangeMin) + 1;
            // Example: dataXRes 400, no special values, range 0..1000 gives numSteps 1001 and
            // min(100, 1001) = 100 bars, then 102 columns after the increment below.
            int newDataXRes = Math.Max(numMappings, Math.Min(dataXRes / 4, numMappings + numSteps)); // at least 4 pixels width per bar
            newDataXRes += 2; // overstepping lower and upper limit

            dataHisto = new HistoData[newDataXRes];
            for (int i = 0; i < numMappings; i++)
            {
                dataHisto[i] = new HistoData(mapping[i].value, mapping[i].value, 0);
            }
            // Range bars start with inverted bounds (min MaxValue, max MinValue) so the first
            // value binned sets both.
            for (int i = numMappings; i < newDataXRes; i++)
            {
                dataHisto[i] = new HistoData(double.MaxValue, double.MinValue, 0);
            }

            for (int i = 0; i < data_.Length; i++)
            {
                bool success = false;

                if (extraMapping != null)
                {
                    for (int j = 0; j < extraMapping.Length; j++)
                    {
                        // A value equal to a special value is counted on that value's bar and
                        // never reaches the range bars.
                        if (extraMapping[j].value == data_[i])
                        {
                            dataHisto[j].count++;
                            success = true;
                            break;
                        }
                    }
                    if (success)
                    {
                        continue;
                    }
                }

                // NaN and out-of-range values are not counted in any bar.
                if(double.IsNaN(data_[i]) || data_[i] < rangeMin || data_[i] > rangeMax)
                {
                    continue;
                }

                // Spreads the range over columns numMappings..newDataXRes-1: with 102 columns and
                // range 0..1000, value 500 gives 101 * 0.5 = 50.5 → 50 and value 1000 gives 101,
                // the last column.
                var index = numMappings + (int)((newDataXRes - numMappings - 1) * 
                    (data_[i] - rangeMin) / (rangeMax - rangeMin));

                if (dataHisto[index] == null)
                {
                    dataHisto[index] = new HistoData(data_[i], data_[i], 1);
                }
                else
                {
                    dataHisto[index].count++;
                    if (data_[i] < dataHisto[index].min)
                    {
                        dataHisto[index].min = data_[i];
                    }
                    if (data_[i] > dataHisto[index].max)
                    {
                        dataHisto[index].max = data_[i];
                    }
                }
            }

            int maxCount = 0;
            // Bar heights compare density, i.e. count per whole value the bar spans: 30 values
            // between 10.2 and 12.9 span 12 - 10 + 1 = 3, giving 10.
            for (int i = numMappings; i < dataHisto.Length; i++)
            {
                if (dataHisto[i].count / ((int)dataHisto[i].max - (int)dataHisto[i].min + 1) > maxCount)
                {
                    maxCount = dataHisto[i].count / ((int)dataHisto[i].max - (int)dataHisto[i].min + 1);
                }
            }
            // Keeps the height division below from dividing by zero when every range bar is empty.
            if (maxCount == 0)
            {
                maxCount = 1;
            }
            dataXRes = newDataXRes;
            var newData = new double[dataXRes * dataYRes];

            for (int i = 0; i < dataHisto.Length; i++)
            {
                int height;
                // With special values, this is the NaN slot; it is filled with the black marker as
                // a separator between the special-value bars and the range bars.
                if (i == (numMappings - 1))
                {
                    for (int y = 0; y < dataYRes; y++)
                    {
                        newData[i + y * dataXRes] = double.MaxValue;
                    }
                }
                else
                {
                    if (i < numMappings)
                    {
                        // Special-value bars are scaled by their share of all pixels rather than
                        // by maxCount.
                        height = dataYRes * dataHisto[i].count / (xRes * yRes);
                    }
                    else
                    {
                        height = dataYRes * (dataHisto[i].count / ((int)dataHisto[i].max - (int)dataHisto[i].min + 1)) / maxCount;
                    }

                    // Any non-empty bar is at least 2 rows tall so it stays visible.
                    if (dataHisto[i].count > 0)
                    {
                        height = Math.Max(height, 2);
                    }

                    // Each column is drawn top to bottom: background marker rows, then two outline
                    // rows, then the bar body. With dataYRes 100 and height 50, rows 0..49 are
                    // background, 50 and 51 outline, and 52..99 body.
                    for (int j = 0; j < dataYRes - height; j++)
                    {
                        newData[i + j * dataXRes] = double.MinValue; // these strange values are used as markers
                    }
                    if (height > 0)
                    {
                        newData[i + (dataYRes - height) * dataXRes] = double.MaxValue;
                        newData[i + (dataYRes - height + 1) * dataXRes] = double.MaxValue;
                    }
                    for (int j = dataYRes - height + 2; j < dataYRes; j++)
                    {
                        // The bar body holds the midpoint of the values it counted, so the palette
                        // paints it in the colour those values get in the image. Special-value
                        // bars have min = max = their value and therefore match their black
                        // mapping.
                        newData[i + j * dataXRes] = (dataHisto[i].min + dataHisto[i].max) / 2;
                    }
                }
            }

            // Inherits this channel's id, so the Default palette resolves the same way as for the
            // image; the empty metadata array avoids copying metadata into the histogram.
            var chHisto = new LorvedorChannel(this, ChannelId.Unknown, dataXRes, dataYRes, Unit.Unknown, -1, -1, newData, null, new LorvedorMetadata[0] { });
            return chHisto.calcColorData(colorMode, rangeMin, rangeMax, mapping);
        }

        /// <summary>
        /// Renders the channel into a 32bpp bitmap via calcColorData. Returns null when the buffer
        /// fails or the size is invalid (0 width or height).
        /// </summary>
        public Bitmap generateBmp(LorvedorColorPalette colorMode, double rangeMin, double rangeMax, ColorValuePair[] extraMapping)
        {
            try
            {
                var data = calcColorData(colorMode, rangeMin, rangeMax, extraMapping);
                if (data == null)
                {
                    return null;
                }
                Bitmap newBmp = new Bitmap(xRes, yRes, PixelFormat.Format32bppRgb);
                BitmapData bmpData = newBmp.LockBits(new Rectangle(0, 0, xRes, yRes), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                // A single copy works because 32bpp rows are exactly 4 * xRes bytes, matching the
                // buffer's row layout.
                Marshal.Copy(data, 0, bmpData.Scan0, data.Length);
                newBmp.UnlockBits(bmpData);

                return newBmp;
            }
            catch (ArgumentException)
            { } // may be thrown if width or height is smaller than 1
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Converts every pixel to a 0x00RRGGBB int, written straight into the byte array through a
        /// pointer. On little-endian machines this lays each pixel out as blue, green, red, unused,
        /// the byte order Format32bppRgb expects.
        /// </summary>
        public unsafe byte[] calcColorData(LorvedorColorPalette colorMode, double rangeMin, double rangeMax, ColorValuePair[] extraMapping)
        {
            try
            {
                var outData = new byte[4 * xRes * yRes]; // RGBA for each pixel
                fixed (byte* buf = outData)
                {
                    int* outPtr = (int*)buf;
                    if (colorMode == LorvedorColorPalette.Default)
                    {
                        // The channel id picks the palette. For ChannelId.Unknown this stays
                        // Default, which no case below handles, so those pixels remain 0 (black).
                        colorMode = getStdColorMode(id);
                    }

                    // Packed colour values pass through unchanged: the range covers all 24-bit
                    // values, so val times 2^24 - 1 recovers the value.
                    if (colorMode == LorvedorColorPalette.Rgb24)
                    {
                        rangeMin = 0;
                        rangeMax = (1 << 24) - 1;
                    }

                    int inIdx = 0;
                    // Width of the range, at least 1 so an empty or reversed range cannot divide
                    // by zero: rangeMin = rangeMax = 5 gives 1.
                    double diffRange = Math.Max(rangeMax, rangeMin + 1) - rangeMin;
                    for (int y = 0; y < yRes; y++)
                    {
                        for (int x = 0; x < xRes; x++, inIdx++)
                        {
                            // NaN pixels are always black, even if a mapping lists NaN, because
                            // NaN never compares equal.
                            if (double.IsNaN(data_[inIdx]))
                            {
                                *outPtr = 0;
                            }
                            else
                            {
                                // An exact match with a mapping value wins over the palette; the
                                // first matching entry is used.
                                if (extraMapping != null)
                                {
                                    bool success = false;
                                    foreach (var mapping in extraMapping)
                                    {
                                        if (mapping.value == data_[inIdx])
                                        {
                                            *outPtr = (mapping.r << 16) | (mapping.g << 8) | mapping.b;
                                            success = true;
                                            break;
                                        }
                                    }
                                    if (success)
                                    {
                                        outPtr++;
                                        continue;
                                    }
                                }

                                // Normalises to 0..1 and clamps, so values outside the range take
                                // the end colours: range 0..200 and value 50 give 0.25.
                                double val = (data_[inIdx] - rangeMin) / diffRange;
                                if (val < 0) val = 0;
                                if (val > 1) val = 1;
                                // A palette not handled by any case leaves the pixel at 0, because
                                // the buffer is zero-initialised.
                                switch (colorMode)
                                {
                                    // Grey: the same byte in red, green and blue, e.g. val 0.5
                                    // gives 127 each.
                                    case LorvedorColorPalette.Monochrome:
                                        *outPtr = ((byte)(val * 255)) << 16 | ((byte)(val * 255)) << 8 | ((byte)(val * 255));
                                        break;
                                    case LorvedorColorPalette.Rgb24:
                                        var i = (int)(val * ((1 << 24) - 1));
                                        *outPtr = i & (0xFF << 16) | i & (0xFF << 8) | i & 0xFF;
                                        break;
                                    // Four linear segments: red→yellow (g rises), yellow→green (r
                                    // falls), green→cyan (b rises), cyan→blue (g falls). For val
                                    // 0.25, g = 0.25 * 255 * 3 = 191, giving (255, 191, 0).
                                    case LorvedorColorPalette.RedYellowGreenCyanBlue:
                                        byte r, g, b;
                                        if (val <= 1.0 / 3) // red - red yellow
                                        {
                                            r = 255;
                                            g = (byte)(val * 255.0 / (1.0 / 3));
                                            b = 0;
                                        }
                                        else if (val <= 1.0 / 2) // red yellow - yellow
                                        {
                                            val -= 1.0 / 3;
                                            r = (byte)(255.0 - val * 255.0 / (1.0 / 6));
                                            g = 255;
                                            b = 0;
                                        }
                                        else if (val <= 2.0 / 3) // yellow - green cyan
                                        {
                                            val -= 1.0 / 2;
                                            r = 0;
                                            g = 255;
                                            b = (byte)(val * 255.0 / (1.0 / 6));
                                        }
                                        else // green cyan - blue
                                        {
                                            val -= 2.0 / 3;
                                            r = 0;
                                            g = (byte)(255.0 - val * 255.0 / (1.0 / 3));
                                            b = 255;
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // Quarters: magenta→yellow (g rises while b falls),
                                    // yellow→green, green→cyan, cyan→blue. val 0.125 gives (255,
                                    // 127, 127).
                                    case LorvedorColorPalette.MagentaYellowGreenCyanBlue:
                                        if (val <= 1.0 / 4) // red - red yellow
                                        {
                                            r = 255;
                                            g = (byte)(val * 255.0 * 4);
                                            b = (byte)(255.0 - val * 255.0 * 4);
                                        }
                                        else if (val <= 2.0 / 4) // red yellow - yellow
                                        {
                                            val -= 1.0 / 4;
                                            r = (byte)(255.0 - val * 255.0 * 4);
                                            g = 255;
                                            b = 0;
                                        }
                                        else if (val <= 3.0 / 4) // yellow - green cyan
                                        {
                                            val -= 2.0 / 4;
                                            r = 0;
                                            g = 255;
                                            b = (byte)(val * 255.0 * 4);
                                        }
                                        else // green cyan - blue
                                        {
                                            val -= 3.0 / 4;
                                            r = 0;
                                            g = (byte)(255.0 - val * 255.0 * 4);
                                            b = 255;
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // Fifths: magenta→red (b falls), red→yellow, yellow→green,
                                    // green→cyan, cyan→blue.
                                    case LorvedorColorPalette.MagentaRedYellowGreenCyanBlue:
                                        if (val <= 0.2) // magenta - red
                                        {
                                            r = 255;
                                            g = 0;
                                            b = (byte)(255.0 - val * 255.0 / 0.2);
                                        }
                                        else if (val <= 2.0 / 5) // red - red yellow
                                        {
                                            val -= 1.0 / 5;
                                            r = 255;
                                            g = (byte)(val * 255.0 / 0.2);
                                            b = 0;
                                        }
                                        else if (val <= 3.0 / 5) // red yellow - yellow
                                        {
                                            val -= 2.0 / 5;
                                            r = (byte)(255.0 - val * 255.0 / 0.2);
                                            g = 255;
                                            b = 0;
                                        }
                                        else if (val <= 4.0 / 5) // yellow - green cyan
                                        {
                                            val -= 3.0 / 5;
                                            r = 0;
                                            g = 255;
                                            b = (byte)(val * 255.0 / 0.2);
                                        }
                                        else // green cyan - blue
                                        {
                                            val -= 4.0 / 5;
                                            r = 0;
                                            g = (byte)(255.0 - val * 255.0 / 0.2);
                                            b = 255;
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // Sixths from white through magenta, yellow, green and cyan to
                                    // blue. The last segment only lowers blue by 80 %, so val 1
                                    // ends at (0, 0, 51).
                                    case LorvedorColorPalette.WhiteMagentaYellowGreenCyanBlueBlack:
                                        if (val <= 1.0 / 6) // white - magenta
                                        {
                                            r = 255;
                                            g = (byte)(255.0 - val * 255.0 / (1.0 / 6));
                                            b = 255;
                                        }
                                        else if (val <= 2.0 / 6) // magenta - red
                                        {
                                            val -= 1.0 / 6;
                                            r = 255;
                                            g = (byte)(val * 255.0 / (1.0 / 6));
                                            b = (byte)(255.0 - val * 255.0 / (1.0 / 6));
                                        }
                                        else if (val <= 1.0 / 2) // red - red yellow
                                        {
                                            val -= 2.0 / 6;
                                            r = (byte)(255.0 - val * 255.0 / (1.0 / 6));
                                            g = 255;
                                            b = 0;
                                        }
                                        else if (val <= 2.0 / 3) // red yellow - yellow
                                        {
                                            val -= 1.0 / 2;
                                            r = 0;
                                            g = 255;
                                            b = (byte)(val * 255.0 / (1.0 / 6));
                                        }
                                        else if (val <= 5.0 / 6) // yellow - green cyan
                                        {
                                            val -= 2.0 / 3;
                                            r = 0;
                                            g = (byte)(255.0 - val * 255.0 / (1.0 / 6));
                                            b = 255;
                                        }
                                        else // green cyan - blue black
                                        {
                                            val -= 5.0 / 6;
                                            r = 0;
                                            g = 0;
                                            b = (byte)(255.0 - val * 255.0 / (1.0 / 6) * 8.0 / 10.0);
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // Sevenths: white→magenta→red→yellow→green→cyan→blue, then
                                    // blue darkened by 70 %, so val 1 ends at (0, 0, 178).
                                    case LorvedorColorPalette.WhiteMagentaRedYellowGreenCyanBlueBlack:
                                        if (val <= 1.0 / 7) // white - magenta
                                        {
                                            r = 255;
                                            g = (byte)(255.0 - val * 255.0 / (1.0 / 7));
                                            b = 255;
                                        }
                                        else if (val <= 2.0 / 7) // magenta - red
                                        {
                                            val -= 1.0 / 7;
                                            r = 255;
                                            g = 0;
                                            b = (byte)(255.0 - val * 255.0 / (1.0 / 7));
                                        }
                                        else if (val <= 3.0 / 7) // red - red yellow
                                        {
                                            val -= 2.0 / 7;
                                            r = 255;
                                            g = (byte)(val * 255.0 / (1.0 / 7));
                                            b = 0;
                                        }
                                        else if (val <= 4.0 / 7) // red yellow - yellow
                                        {
                                            val -= 3.0 / 7;
                                            r = (byte)(255.0 - val * 255.0 / (1.0 / 7));
                                            g = 255;
                                            b = 0;
                                        }
                                        else if (val <= 5.0 / 7) // yellow - green cyan
                                        {
                                            val -= 4.0 / 7;
                                            r = 0;
                                            g = 255;
                                            b = (byte)(val * 255.0 / (1.0 / 7));
                                        }
                                        else if (val <= 6.0 / 7) // green cyan - blue
                                        {
                                            val -= 5.0 / 7;
                                            r = 0;
                                            g = (byte)(255.0 - val * 255.0 / (1.0 / 7));
                                            b = 255;
                                        }
                                        else // blue - black
                                        {
                                            val -= 6.0 / 7;
                                            r = 0;
                                            g = 0;
                                            b = (byte)(255.0 - val * 255.0 / (1.0 / 7) * 7.0 / 10.0);
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // HSV based: saturation grows from 0.2 at hue 340 first, then
                                    // hue sweeps from 340 down to 20 at full saturation, then the
                                    // value falls from 1 to 0.3 at hue 20.
                                    case LorvedorColorPalette.SaturationHueHueValue:
                                        if (val <= 1.0 / 16) // whitish - red
                                        {
                                            LorvedorChannel.hsvToRgb(340.0, 0.2 + val * 0.8 / (1.0 / 8), 1.0, out r, out g, out b);
                                        }
                                        else if (val <= 7.0 / 8) // red
                                        {
                                            val -= 1.0 / 16;
                                            LorvedorChannel.hsvToRgb(340.0 - val * 320.0 / (13.0 / 16), 1.0, 1.0, out r, out g, out b);
                                        }
                                        else // red - black
                                        {
                                            val -= 7.0 / 8;
                                            LorvedorChannel.hsvToRgb(20.0, 1.0, 1.0 - val * 0.7 / (1.0 / 8), out r, out g, out b);
                                        }
                                        *outPtr = r << 16 | g << 8 | b;
                                        break;
                                    // Blue stays 0 in this palette. The first half raises green to
                                    // 170 (val 0.5 gives 0.5 * 340 = 170), the second half lowers
                                    // red to 0.
                                    case LorvedorColorPalette.RedOrangeGreen:
                                        if (val <= 1.0 / 2) // red - orange
                                        {
                                            r = 255;
                                            g = (byte)(val * 255.0 / (3.0 / 4));
                                        }
                                        else // orange - green
                                        {
                                            val -= 1.0 / 2;
                                            r = (byte)(255.0 - val * 255.0 / (1.0 / 2));
                                            g = 170;
                                        }
                                        *outPtr = r << 16 | g << 8;
                                        break;
                                    // Mirror of RedOrangeGreen: red rises to 255 with green at
                                    // 170, then green falls from 170 to 0 at val 1.
                                    case LorvedorColorPalette.GreenOrangeRed:
                                        if (val <= 1.0 / 2) // green - orange
                                        {
                                            r = (byte)(val * 255.0 / (1.0 / 2));
                                            g = 170;
                                        }
                                        else // orange - red
                                        {
                                            val -= 1.0 / 2;
                                            r = 255;
                                            g = (byte)(170.0 - val * 255.0 / (3.0 / 4));
                                        }
                                        *outPtr = r << 16 | g << 8;
                                        break;
                                }
                            }
                            // Advanced once per pixel for every path except the mapping match,
                            // which advances before its continue.
                            outPtr++;
                        }
                    }
                    return outData;
                }
            }
            catch (OutOfMemoryException)
            {
                // This exception may be thrown if Environment.Is64BitProcess is false.
                return null;
            }
        }

        // H from 0 to 360, S and V from 0 to 1, RGB from 0 to 255
        private static void hsvToRgb(double hue, double saturation, double value, out byte r, out byte g, out byte b)
        {
            while (hue < 0.0) hue += 360.0;
            while (hue > 360.0) hue -= 360.0;

            // Six 60° sectors; hue exactly 360 gives 6 % 6 = 0, the same sector as 0. f is the
            // position inside the sector (0..1).
            int hi = Convert.ToInt32(Math.Floor(hue / 60.0)) % 6;
            double f = hue / 60.0 - Math.Floor(hue / 60.0);

            value = value * 255.0;
            // Convert.ToInt32 rounds to nearest (ties to even). Example hue 340, S 1, V 1: sector
            // 5, f ≈ 0.667, v 255, p 0, q 85, giving (255, 0, 85).
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1.0 - saturation));
            int q = Convert.ToInt32(value * (1.0 - f * saturation));
            int t = Convert.ToInt32(value * (1.0 - (1.0 - f) * saturation));

            if (hi == 0)
            {
                r = (byte)v;
                g = (byte)t;
                b = (byte)p;
            }
            else if (hi == 1)
            {
                r = (byte)q;
                g = (byte)v;
                b = (byte)p;
            }
            else if (hi == 2)
            {
                r = (byte)p;
                g = (byte)v;
                b = (byte)t;
            }
            else if (hi == 3)
            {
                r = (byte)p;
                g = (byte)q;
                b = (byte)v;
            }
            else if (hi == 4)
            {
                r = (byte)t;
                g = (byte)p;
                b = (byte)v;
            }
            else
            {
                r = (byte)v;
                g = (byte)p;
                b = (byte)q;
            }
        }

        /// <summary>
        /// Default palette per channel id. Ids not listed fall back to Monochrome, while
        /// ChannelId.Unknown returns Default, which calcColorData leaves unhandled.
        /// </summary>
        public static LorvedorColorPalette getStdColorMode(ChannelId id)
        {
            switch (id)
            {
                case ChannelId.Unknown: return LorvedorColorPalette.Default;
                case ChannelId.Distance: return LorvedorColorPalette.RedYellowGreenCyanBlue;
                case ChannelId.Amplitude: return LorvedorColorPalette.Monochrome;
                case ChannelId.X: return LorvedorColorPalette.RedYellowGreenCyanBlue; // =distance
                case ChannelId.Y: return LorvedorColorPalette.RedYellowGreenCyanBlue; // =distance
                case ChannelId.Z: return LorvedorColorPalette.RedYellowGreenCyanBlue; // =distance
                case ChannelId.Confidence: return LorvedorColorPalette.Monochrome; // raw values 0 .. 7
                case ChannelId.Flags: return LorvedorColorPalette.Monochrome;
                case ChannelId.Phase0: return LorvedorColorPalette.Monochrome; // Raw values 0 .. 4 capture signals (referred as 0°)
                case ChannelId.Phase90: return LorvedorColorPalette.Monochrome; // Raw values 0 .. 4 capture signals (referred as 90°)
                case ChannelId.Phase180: return LorvedorColorPalette.Monochrome; // Raw values 0 .. 4 capture signals (referred as 180°)
                case ChannelId.Phase270: return LorvedorColorPalette.Monochrome; // Raw values 0 .. 4 capture signals (referred as 270°)
                case ChannelId.Phase: return LorvedorColorPalette.RedYellowGreenCyanBlue;
                case ChannelId.Test: return LorvedorColorPalette.RedYellowGreenCyanBlue;
                case ChannelId.Color: return LorvedorColorPalette.Rgb24;
            }

            return LorvedorColorPalette.Monochrome;
        }

        /// <summary>
        /// Copies the channel into unmanaged memory: one AllocHGlobal block for the struct, one for
        /// the data, one for the metadata pointer array, plus whatever each toMetadataC allocates.
        /// None of it is tracked by the garbage collector.
        /// </summary>
        internal unsafe LorvedorTofApi.ChannelC* toChannelC()
        {
            var channelC = (LorvedorTofApi.ChannelC*)Marshal.AllocHGlobal(sizeof(LorvedorTofApi.ChannelC));
            channelC->id = id;
            // Resolutions are cast to 16 bits, so values above 65535 wrap (70000 becomes 4464).
            channelC->xRes = (ushort)xRes;
            channelC->yRes = (ushort)yRes;
            channelC->dataFormat = DataFormat.Float64;
            channelC->unit = unit;
            channelC->integrationTime = (uint)integrationTime;
            channelC->modulationFrequency = (uint)modulationFrequency;
            // Length in bytes, not values: 12 doubles give 96. metadataLen, by contrast, counts
            // entries.
            channelC->dataLen = (uint)(data_.Length * sizeof(double));
            channelC->metadataLen = (uint)metadata_.Length;

            // An empty channel or empty metadata list is sent as a null pointer instead of a
            // zero-length allocation.
            if (data_.Length == 0)
            {
                channelC->data = null;
            }
            else
            {
                channelC->data = (byte*)Marshal.AllocHGlobal(data_.Length * sizeof(double));
                var dataPtr = (double*)(channelC->data);
                foreach (var value in data_)
                {
                    *dataPtr++ = value;
                }
            }

            if (metadata_.Length == 0)
            {
                channelC->metadata = null;
            }
            else
            {
                channelC->metadata = (LorvedorTofApi.MetadataC**)Marshal.AllocHGlobal(metadata_.Length * sizeof(LorvedorTofApi.MetadataC*));
                for (int i = 0; i < metadata_.Length; i++)
                {
                    channelC->metadata[i] = metadata_[i].toMetadataC();
                }
            }

            return channelC;
        }

        internal unsafe void freeChannelC(LorvedorTofApi.ChannelC* channelC)
        {
        }

        /// <summary>
        /// Statistics of one histogram bar: value bounds and number of pixels counted in it.
        /// </summary>
        public class HistoData
        {
            public double min, max;
            public int count;
            public HistoData(double minInit, double maxInit, int countInit)
            {
                min = minInit;
                max = maxInit;
                count = countInit;
            }
        }

        /// <summary>
        /// Exact value-to-colour override used by calcColorData and calcHistogramm; a pixel matches
        /// only if it equals value exactly.
        /// </summary>
        public struct ColorValuePair
        {
            public double value;
            public byte r, g, b;
        }
    }
}
