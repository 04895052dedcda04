/*
 * Accumulates samples for one channel and reports their mean and population standard deviation.
 * The ChannelId passed to the constructor picks the mode. In Color mode each sample is split by
 * toRgb into red, green and blue bytes, which are kept in three parallel lists. In other modes
 * scalar samples go into one list, after NaN and any value in valuesToIgnore are dropped.
 * getResult calls getAverage first and passes that mean to getStdDev; in Color mode both results
 * are per-channel bytes packed by toRgb24.
 */
namespace JalveTia {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // calculate average and standard deviation of values.
    public class AvgStdDevCalc {
        private ChannelId id_;
        /// <summary>
        /// Exact-match values skipped in scalar mode; null means nothing is ignored. Color mode
        /// never consults it.
        /// </summary>
        private double[] valuesToIgnore_;
        private List<double> data_;
        /// <summary>
        /// Set only in Color mode, where data_ stays null; otherwise these stay null.
        /// </summary>
        private List<double> dataR_, dataG_, dataB_;

        public AvgStdDevCalc(ChannelId id, double[] valuesToIgnore) {
            this.id_ = id;
            this.valuesToIgnore_ = valuesToIgnore;
            if (this.id_ == ChannelId.Color) {
                dataR_ = new List<double>();
                dataG_ = new List<double>();
                dataB_ = new List<double>();
            } else {
                data_ = new List<double>();
            }
        }

        // add a value
        public void add(double v) {
            if (id_ == ChannelId.Color) {
                // A full list silently drops the sample rather than overflowing. Color samples
                // skip the NaN and ignore filtering used in scalar mode.
                if (this.dataR_.Count == int.MaxValue) { return; }
                byte vr, vg, vb;
                LorvedorTofApiHelper.toRgb(v, out vr, out vg, out vb);
                this.dataR_.Add(vr);
                this.dataG_.Add(vg);
                this.dataB_.Add(vb);
            } else {
                if (data_.Count == int.MaxValue) { return; }
                if ((!Double.IsNaN(v)) &&
                    ((valuesToIgnore_ == null) || !valuesToIgnore_.Contains(v))) {
                    data_.Add(v);
                }
            }
        }
        // add values
        public void add(IEnumerable<double> vs) {
            if (this.id_ == ChannelId.Color) {
                // The whole batch is rejected if it cannot all fit. vs is enumerated once here for
                // the count and again by the loop, so it must yield the same values both times.
                if (int.MaxValue - dataR_.Count < vs.Count()) { return; }
                foreach (double v in vs) {
                    byte vr, vg, vb;
                    LorvedorTofApiHelper.toRgb(v, out vr, out vg, out vb);
                    this.dataR_.Add(vr);
                    this.dataG_.Add(vg);
                    this.dataB_.Add(vb);
                }
            } else {
                // The count includes NaN and ignored values that will not be stored, so a batch
                // near the limit may be dropped even if its kept part would fit.
                if (int.MaxValue - data_.Count < vs.Count()) { return; }
                foreach (double v in vs) {
                    if ((!Double.IsNaN(v)) &&
                        ((valuesToIgnore_ == null) || !valuesToIgnore_.Contains(v))) {
                        data_.Add(v);
                    }
                }
            }
        }
        // result: average and standard deviation
        public void getResult(out double avg, out double stdDev, out int sampleCount) {
            // The mean computed here is the centre that getStdDev measures from.
            avg = this.getAverage(out sampleCount);
            stdDev = this.getStdDev(avg);
        }
        // get Average
        public double getAverage() {
            int sampleCount;
            return this.getAverage(out sampleCount);
        }
        // get Average
        public double getAverage(out int sampleCount) {
            if (this.id_ == ChannelId.Color) {
                if ((this.dataR_.Count != dataG_.Count) || (this.dataR_.Count != dataB_.Count)) {
                    throw new Exception("AvgStdCalc: getResult: sample count mismatch");
                }
                sampleCount = this.dataR_.Count;
                if (sampleCount == 0) { return (double.NaN); }
                double avgR = this.dataR_.Average();
                double avgG = this.dataG_.Average();
                double avgB = this.dataB_.Average();
                double argb;
                // The byte cast truncates each channel mean before packing, e.g. 200.7 becomes
                // 200.
                LorvedorTofApiHelper.toRgb24((byte)avgR, (byte)avgG, (byte)avgB, out argb);
                return (argb);
            } else {
                sampleCount = data_.Count;
                if (sampleCount == 0) { return (double.NaN); }
                return (data_.Average());
            }
        }
        // get standard deviation
        public double getStdDev(double avg) {
            if (this.id_ == ChannelId.Color) {
                int sampleCount = this.dataR_.Count;
                if (sampleCount == 0) { return (double.NaN); }
                byte avgTempR, avgTempG, avgTempB;
                // The passed mean is split back into byte channels, so it should be a packed
                // colour such as the one getAverage returns.
                LorvedorTofApiHelper.toRgb(avg, out avgTempR, out avgTempG, out avgTempB);
                double sqDevR = this.dataR_.Sum(val => (val - avgTempR) * (val - avgTempR));
                double sqDevG = this.dataG_.Sum(val => (val - avgTempG) * (val - avgTempG));
                double sqDevB = this.dataB_.Sum(val => (val - avgTempB) * (val - avgTempB));
                // Dividing by the count rather than count minus one gives the population deviation
                // per channel; the cast below truncates each to a byte.
                double stdDevR = Math.Sqrt(sqDevR / sampleCount);
                double stdDevG = Math.Sqrt(sqDevG / sampleCount);
                double stdDevB = Math.Sqrt(sqDevB / sampleCount);
                double argb;
                LorvedorTofApiHelper.toRgb24((byte)stdDevR, (byte)stdDevG, (byte)stdDevB, out argb);
                return (argb);
            } else {
                int sampleCount = data_.Count;
                if (sampleCount == 0) { return (Double.NaN); }
                // For 2,4,4,4,5,5,7,9 with avg 5, the squared deviations sum to 32, and 32/8 = 4
                // gives a result of 2. avg is used as given and not recomputed.
                return (Math.Sqrt(data_.Sum(val => (val - avg) * (val - avg)) / sampleCount));
            }
        }
    }
}
