/*
 * Wraps LorvedorFrame operations for a batch worker, logging each as an action that is opened
 * before the call and closed with an OK entry after it. Channel extraction and region cropping
 * pass straight through to LorvedorFrame; most overloads take a LogEn flag that turns this logging
 * off. Averaging calls LorvedorFrame.getAverage and passes the results to Check: the frame count
 * must be at least two, and the results must be non-null. When a limit is given, the number of
 * pixels that lacked samples in some frames is also checked against it. The per-channel variant
 * requires every pixel of every frame to be valid, then logs average, standard deviation, min, max
 * and sample count for each channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveTia;

namespace TelbeNix
{
    internal static class Frame
    {
        // Keep only one channel
        internal static LorvedorFrame retain(BatchWorkerWindow bww, LorvedorFrame frame, int channelNr, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extracting channel with index " + channelNr);
            LorvedorFrame newFrame = frame.retain(channelNr);
            if (logEn == LogEn.On) Log.appendOk(bww);
            return newFrame;
        }
        // Keep only one channel
        internal static List<LorvedorFrame> retain(BatchWorkerWindow bww, List<LorvedorFrame> frames, int channelNr) {
            Log.beginAction(bww, "Extracting channel with index " + channelNr);
            List<LorvedorFrame> newFrames = LorvedorFrame.retain(frames, channelNr);
            Log.appendOk(bww);
            return newFrames;
        }
        // Only certain channel
        internal static LorvedorFrame retain(BatchWorkerWindow bww, LorvedorFrame frame, ChannelId channelId, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extracting channel " + channelId);
            LorvedorFrame newFrame = frame.retain(channelId);
            if (logEn == LogEn.On) Log.appendOk(bww);
            return newFrame;
        }
        // Only certain channel
        internal static List<LorvedorFrame> retain(BatchWorkerWindow bww, List<LorvedorFrame> frames, ChannelId channelId, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extracting channel " + channelId);
            List<LorvedorFrame> newFrames = LorvedorFrame.retain(frames, channelId);
            if (logEn == LogEn.On) Log.appendOk(bww);
            return newFrames;
        }
        /// <summary>
        /// The log text shows the two corners as given, start point first and end point second.
        /// </summary>
        internal static LorvedorFrame cutToRoi(BatchWorkerWindow bww, LorvedorFrame frame, double roiStartXd, double roiStartYd, double roiEndXd, double roisEndYd, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extracting (" + roiStartXd + ", " + roiStartYd + ") - (" + roiEndXd + ", " + roisEndYd + ")");
            LorvedorFrame newFrame = frame.cutToRoi(roiStartXd, roiStartYd, roiEndXd, roisEndYd);
            if (logEn == LogEn.On) Log.appendOk(bww);
            return newFrame;
        }
        /// <summary>
        /// The list overload takes a new resolution instead of corners, and the log reports its
        /// pixel count; for example, 4 and 3 log "Extracting 12 middle pixels".
        /// </summary>
        internal static List<LorvedorFrame> cutToRoi(BatchWorkerWindow bww, List<LorvedorFrame> frames, int xResNew, int yResNew, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Extracting " + xResNew * yResNew + " middle pixels");
            List<LorvedorFrame> newframes = LorvedorFrame.cutToRoi(frames, xResNew, yResNew);
            if (logEn == LogEn.On) Log.appendOk(bww);
            return newframes;
        }
        internal static LorvedorFrame getAverageFrames(BatchWorkerWindow bww, List<LorvedorFrame> frames, int pixelErrorCountLimit, string token, LogEn logEn = LogEn.On) {
            // The standard deviation frame and the sample counts are discarded, so callers get
            // only the averaged frame and the same checks and logging.
            return getAverageFrames(bww, frames, pixelErrorCountLimit, out _, out _, token, logEn);
        }
        internal static LorvedorFrame getAverageFrames(BatchWorkerWindow bww, List<LorvedorFrame> frames, int pixelErrorCountLimit, out LorvedorFrame stdDev, out int[][] sampleCounts, string token, LogEn logEn = LogEn.On) {
            if (logEn == LogEn.On) Log.beginAction(bww, "Averaging " + frames.Count + " frames");
            // An empty or single-frame list falls outside the range 2 to int.MaxValue passed to
            // Check.minMax.
            Check.minMax(bww, frames.Count, 2, int.MaxValue, "Frame.getAverageFrames needs at least 2 frames, not " + frames.Count);
            LorvedorFrame.getAverage(frames, -1, out LorvedorFrame frame, out stdDev, out sampleCounts);
            Check.notNull(bww, frame, "Could not calculate frame pixel average!");
            Check.notNull(bww, stdDev, "Could not calculate frame pixel average!");
            Check.notNull(bww, sampleCounts, "Could not calculate frame pixel average!");
            if (logEn == LogEn.On) Log.appendOk(bww);
            // Each channel opens its own action here, and nothing in this loop closes it with an
            // OK entry.
            for (int ch = 0; ch < frame.channels.Count; ch++) {
                if (logEn == LogEn.On) Log.beginAction(bww, token + "[ch " + (ch + 1) + "/" + frame.channels.Count + " stats]  Channel " + frame.channels[ch].id + " " + frame.channels[ch].xRes + "x" + frame.channels[ch].yRes);
                Unit unit = frame.channels[ch].unit;
                if (logEn == LogEn.On) Log.comment(bww, "avgAvg=" + frame.channels[ch].avg.toString(unit) + "  avgStdDev=" + frame.channels[ch].stdDev.toString(unit) + "  avgMin=" + frame.channels[ch].min.toString(unit) + "  avgMax=" + frame.channels[ch].max.toString(unit));
                if (logEn == LogEn.On) Log.comment(bww, "stdDevAvg=" + stdDev.channels[ch].avg.toString(unit) + "  stdDevMin=" + stdDev.channels[ch].min.toString(unit) + "  stdDevMax=" + stdDev.channels[ch].max.toString(unit));
            }
            // Passing int.MaxValue as the limit skips the pixel error scan entirely, including its
            // per-channel OK entries.
            if (pixelErrorCountLimit != int.MaxValue) {
                for (int ch = 0; ch < frame.channels.Count; ch++) {
                    int pixelErrorCount = 0;
                    List<int> pixelErrorIndices = new List<int>();
                    List<int> pixelErrorSamples = new List<int>();
                    for (int i = 0; i < frame.channels[ch].xRes * frame.channels[ch].yRes; i++) {
                        // A pixel is an error when fewer frames contributed to it than were
                        // supplied; with 5 frames, a pixel counted 3 times is recorded.
                        if (sampleCounts[ch][i] < frames.Count) {
                            pixelErrorIndices.Add(i);
                            pixelErrorSamples.Add(sampleCounts[ch][i]);
                            pixelErrorCount++;
                            if (pixelErrorCount > pixelErrorCountLimit) {
                                break;
                            }
                        }
                    }
                    if (pixelErrorCount > 0) {
                        if (logEn == LogEn.On) Log.comment(bww, "Pixel error indices: " + string.Join(", ", pixelErrorIndices) + " samples: " + string.Join(", ", pixelErrorSamples));
                        Check.minMax(bww, pixelErrorCount, 0, pixelErrorCountLimit, "Too many pixel errors");
                    }
                    else {
                        if (logEn == LogEn.On) Log.comment(bww, "Pixel errors: None");
                    }
                    if (logEn == LogEn.On) Log.appendOk(bww);
                }
            }
            return frame;
        }
        internal static double[] getAverageFramesPixels(BatchWorkerWindow bww, List<LorvedorFrame> frames, string token) {
            // The first frame supplies the channel layout used for the checks and labels below, so
            // every frame must share it. An empty list makes this index access throw.
            LorvedorFrame frameT = frames[0];
            Log.beginAction(bww, token + " Averaging " + frames.Count + " frames");
            // This overload yields one value per channel, and each sample count is a total over
            // all pixels of all frames.
            LorvedorFrame.getAverage(frames, -1, out double[] frameAvg, out double[] frameStdDev, out int[] sampleCounts);
            Check.notNull(bww, frameAvg, "FramePixelAverage: Could not calculate frame pixel average!");
            Check.notNull(bww, frameStdDev, "FramePixelAverage: Could not calculate frame pixel average!");
            Check.notNull(bww, sampleCounts, "FramePixelAverage: Could not calculate frame pixel average!");
            for (int i = 0; i < frameT.channels.Count; i++) {
                // The expected count is frames × xRes × yRes. For 10 frames of a 4x4 channel that
                // is 160; a count of 150 gives "10 of 160 pixels are invalid!".
                Check.equal(bww, sampleCounts[i], frames.Count * frameT.channels[i].xRes * frameT.channels[i].yRes, (frames.Count * frameT.channels[i].xRes * frameT.channels[i].yRes - sampleCounts[i]) + " of " + frames.Count * frameT.channels[i].xRes * frameT.channels[i].yRes + " pixels are invalid! Check light condition and cleanliness." );
            }
            // Min and max are taken per channel across all frames. sampleCounts is checked again
            // here even though it was not recomputed.
            LorvedorFrame.getMinMax(frames, -1, out double[] frameMin, out double[] frameMax);
            Check.notNull(bww, frameMin, "FramePixelAverage: Could not calculate frame pixel min max!");
            Check.notNull(bww, frameMax, "FramePixelAverage: Could not calculate frame pixel min max!");
            Check.notNull(bww, sampleCounts, "FramePixelAverage: Could not calculate frame pixel min max!");
            for (int i = 0; i < frameT.channels.Count; i++) {
                Unit unit = frameT.channels[i].unit;
                Log.appendResult(bww, frameT.channels[i].id + ": avg=" + frameAvg[i].toString(unit));
                Log.appendResult(bww, "stdDev=" + frameStdDev[i].toString(unit));
                Log.appendResult(bww, "min=" + frameMin[i].toString(unit));
                Log.appendResult(bww, "max=" + frameMax[i].toString(unit));
                Log.appendResult(bww, "samples=" + sampleCounts[i]);
            }
            // Only the averages are returned; standard deviation, min, max and sample counts reach
            // the caller only through the log.
            return frameAvg;
        }
    }
}
