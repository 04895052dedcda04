/*
 * Holds four three-level float tables, one per direction out from the center, plus shared static
 * depth limits and bucket size.
 */
namespace TelbeNix {
    class BucketLut {
        internal float[][][] centerToRight;
        internal float[][][] centerToBottom;
        internal float[][][] centerToLeft;
        internal float[][][] centerToTop;
        public static ushort lensCalibDepthMinMm_ = 0;
        public static ushort lensCalibDepthMaxMm_ = 9999;
        public static ushort lensCalibBucketSize_ = 10;
    };
}
