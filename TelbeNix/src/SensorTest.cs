/*
 * Runs a worker's sensor checks as separate steps: cleanliness, uniform distance, centric
 * brightness, light-proofness and a final visual inspection. A step logs its start through
 * Log.beginAction, opens a visualizer window described by an Extras object and configures capture
 * through Bta.setBasics. It then grabs frames, keeps one channel with Frame.retain, averages them
 * and hands the average to Check. The cleanliness, brightness and light-proof steps catch
 * TestFailedException and repeat, while uniformDistance and visualInspection have no catch. A step
 * that completes closes its window, and all but lightProof then call Log.appendOk.
 */
using JalveTia;
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelbeNix {
    internal static class SensorTest
    {
        /// <summary>
        /// Shows the live amplitude image, asks the operator to clean the sensor, then repeats
        /// capture and checks until they pass; only then is a stream recorded and the window
        /// closed.
        /// </summary>
        internal static void cleanliness(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Sensor test: cleanliness");
            // Uses the same frame rate and ROI keys as uniformDistance and centricBrightness, so
            // these tests capture under matching settings.
            Bta.setBasics(bww, Config.f(Extras.Key.SensorTest_Uniform_FrameRate, bww), FrameMode.Mode2, Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_0, bww), Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_128, bww), 0.0f);
            Extras extras = new Extras();
            extras.set(Extras.Key.Visualizer_ViewName, "ViewPixels");
            extras.set(Extras.Key.Visualizer_ExtraInfo, "");
            extras.set(Extras.Key.Visualizer_ChannelId, ChannelId.Amplitude);
            extras.set(Extras.Key.Visualizer_Palette, (LorvedorColorPalette)0);
            extras.set(Extras.Key.Visualizer_ColormapKeys, "default");
            extras.set(Extras.Key.Visualizer_ColormapAdaption, ColorMapAdaption.Linear);
            extras.set(Extras.Key.Visualizer_Logarithmic, false);
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            // The instructions are shown once before the loop; later failures show the
            // dirty-sensor message instead.
            Gui.showMessage(bww, "- Please look at the amplitude image" + Utils.nl + "- Clean the sensor if it seems necessary" + Utils.nl + "- Press Ok when the sensor is clean", MessageBoxButton.OKCancel);
            while (true)
            {
                // Each attempt takes a fresh set of 15 frames, so cleaning done while a message
                // was open shows up in the next attempt.
                List<LorvedorFrame> frames = Bta.getFrames(bww, 15, 3000, LogEn.On);
                frames = Frame.retain(bww, frames, ChannelId.Amplitude, LogEn.On);
                // Pixel group 0 is used here, while uniformDistance reads its group from
                // PixelGroup_Whole.
                LorvedorFrame averageFrames = Frame.getAverageFrames(bww, frames, 0, "#sensortestamp1");
                try
                {
                    // pixelAverage gets AmplitudeMin and the deviation limit and returns the
                    // average that pixelValues then uses as its reference with the same limit; a
                    // TestFailedException from either check goes to the catch.
                    double avgPixelAverage = Check.pixelAverage(bww, averageFrames, Config.d(Extras.Key.SensorTest_Cleanliness_AmplitudeMin, bww), Config.d(Extras.Key.SensorTest_Cleanliness_AmplitudeDeviationMax, bww), 0, "#sensortestamp2");
                    Check.pixelValues(bww, averageFrames, avgPixelAverage, Config.d(Extras.Key.SensorTest_Cleanliness_AmplitudeDeviationMax, bww), 0, "#sensortestamp3");
                }
                catch (TestFailedException)
                {
                    Gui.showMessage(bww, "The sensor seems to be dirty" + Utils.nl + "- Please clean it like instructed" + Utils.nl + "- Press Ok", MessageBoxButton.OKCancel);
                    // Restarts capture with new frames; only a pass reaches the break below.
                    continue;
                }
                break;
            }
            // Recording happens only after the checks pass, while the visualizer is still open.
            File.saveBltstream(bww, 0.5, "cleanliness.bltstream");
            Gui.closeWindow(bww, window);
            Log.appendOk(bww);
        }

		/// <summary>
		/// Checks the distance image for a uniform value from a single capture of 25 frames taken
		/// with AFE_HDR_CTRL cleared; there is no retry, so a TestFailedException leaves the
		/// method.
		/// </summary>
		internal static void uniformDistance(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Sensor test: uniform distance");
            Extras extras = new Extras();
            extras.set(Extras.Key.Visualizer_ViewName, "ViewPixels");
            extras.set(Extras.Key.Visualizer_ExtraInfo, "");
            extras.set(Extras.Key.Visualizer_ChannelId, ChannelId.Distance);
            extras.set(Extras.Key.Visualizer_Palette, (LorvedorColorPalette)0);
            extras.set(Extras.Key.Visualizer_ColormapKeys, "default");
            extras.set(Extras.Key.Visualizer_ColormapAdaption, ColorMapAdaption.Linear);
            extras.set(Extras.Key.Visualizer_Logarithmic, false);
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            // The current register value is kept so it can be written back once capture is done.
            LorvedorRegister lorvedorRegister = Bta.readRegister(bww, LorvedorRegisterName.AFE_HDR_CTRL);
            // The cleared value is in place for the setBasics call and the capture that follow.
            Bta.writeRegister(bww, LorvedorRegisterName.AFE_HDR_CTRL, 0UL);
            Bta.setBasics(bww, Config.f(Extras.Key.SensorTest_Uniform_FrameRate, bww), FrameMode.Mode2, Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_0, bww), Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_128, bww), 0.0f);
            List<LorvedorFrame> frames = Bta.getFrames(bww, 25, 3000, LogEn.On);
            // Restored straight after capture, before averaging and checks, which work only on the
            // frames already held in the list.
            Bta.writeRegister(bww, lorvedorRegister);
            frames = Frame.retain(bww, frames, ChannelId.Distance, LogEn.On);
            LorvedorFrame averageFrames = Frame.getAverageFrames(bww, frames, Config.i(Extras.Key.PixelGroup_Whole, bww), "#sensortestdist1");
            // The configured mid distance and deviation limit feed pixelAverage; its result is the
            // reference for the per-pixel check with the same limit.
            double avgPixelAverage = Check.pixelAverage(bww, averageFrames, Config.d(Extras.Key.SensorTest_Uniform_DistanceMid, bww), Config.d(Extras.Key.SensorTest_Uniform_DistanceDeviationMax, bww), Config.i(Extras.Key.PixelGroup_Whole, bww), "#sensortestdist2");
            Check.pixelValues(bww, averageFrames, avgPixelAverage, Config.d(Extras.Key.SensorTest_Uniform_DistanceDeviationMax, bww), Config.i(Extras.Key.PixelGroup_Whole, bww), "#sensortestdist3");
            Gui.closeWindow(bww, window);
            Log.appendOk(bww);
        }

        // Check for centric brightness (unchanged due to front glas) and amplitudes (good reflection due to white paper)
		internal static void centricBrightness(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Sensor test: centric brightness");
            Extras extras = new Extras();
            extras.set(Extras.Key.Visualizer_ViewName, "ViewPixels");
            extras.set(Extras.Key.Visualizer_ExtraInfo, "");
            extras.set(Extras.Key.Visualizer_ChannelId, ChannelId.Amplitude);
            extras.set(Extras.Key.Visualizer_Palette, (LorvedorColorPalette)0);
            extras.set(Extras.Key.Visualizer_ColormapKeys, "default");
            extras.set(Extras.Key.Visualizer_ColormapAdaption, ColorMapAdaption.Linear);
            extras.set(Extras.Key.Visualizer_Logarithmic, false);
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            // Unlike cleanliness and uniformDistance, setBasics is called here without the
            // trailing 0.0f argument.
            Bta.setBasics(bww, Config.f(Extras.Key.SensorTest_Uniform_FrameRate, bww), FrameMode.Mode2, Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_0, bww), Config.ui(Extras.Key.SensorTest_Uniform_Roi_X_128, bww));
            // Limits are read once before the loop, so every retry uses the same values.
            double amplitudeMid = Config.d(Extras.Key.SensorTest_Brightness_AmplitudeMid, bww);
            double dMax = Config.d(Extras.Key.SensorTest_Brightness_AmplitudeDeviationMax, bww);
            while (true)
            {
                List<LorvedorFrame> frames = Bta.getFrames(bww, 15, 3000, LogEn.On);
                frames = Frame.retain(bww, frames, ChannelId.Amplitude, LogEn.On);
                // Frames are cut with cutToRoi(2, 2) before averaging, so the checks work on the
                // cut frames.
                frames = Frame.cutToRoi(bww, frames, 2, 2);
                LorvedorFrame averageFrames = Frame.getAverageFrames(bww, frames, 0, "#sensortestamp1");
                try
                {
                    double avgPixelAverage = Check.pixelAverage(bww, averageFrames, amplitudeMid, dMax, 0, "#sensortestamp2");
                    Check.pixelValues(bww, averageFrames, avgPixelAverage, dMax, 0, "#sensortestamp3");
                }
                catch (TestFailedException)
                {
                    Gui.showMessage(bww, "The amplitude is not right. The camera might be in a bad position. Confirm in order to repeat the amplitude test.", MessageBoxButton.OKCancel);
                    // Repeats the whole capture; the loop ends only when both checks pass.
                    continue;
                }
                break;
            }
            Gui.closeWindow(bww, window);
            Log.appendOk(bww);
        }

		/// <summary>
		/// Repeats amplitude checks until two passes in a row are seen, the first unlogged and the
		/// second logged; a failure shows instructions and starts over. The only return is in the
		/// success branch.
		/// </summary>
		internal static void lightProof(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Light-proof test");
            // null takes the place of the Roi_X_0 value the other tests pass; only the Y value
            // comes from config.
            Bta.setBasics(bww, Config.f(Extras.Key.SensorTest_LightProof_FrameRate, bww), FrameMode.Mode2, null, Config.ui(Extras.Key.SensorTest_LightProof_Roi_Y_16, bww));
            Extras extras = new Extras();
            extras.set(Extras.Key.Visualizer_ViewName, "ViewPixels");
            extras.set(Extras.Key.Visualizer_ExtraInfo, "");
            extras.set(Extras.Key.Visualizer_ChannelId, ChannelId.Amplitude);
            extras.set(Extras.Key.Visualizer_Palette, (LorvedorColorPalette)0);
            extras.set(Extras.Key.Visualizer_ColormapKeys, "default");
            // Colormap adaption is Off here, unlike the Linear setting of the other tests.
            extras.set(Extras.Key.Visualizer_ColormapAdaption, ColorMapAdaption.Off);
            extras.set(Extras.Key.Visualizer_Logarithmic, false);
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            double min = Config.d(Extras.Key.SensorTest_LightProof_AmplitudeMin, bww);
            double max = Config.d(Extras.Key.SensorTest_LightProof_AmplitudeMax, bww);
            int pixelGroup = Config.i(Extras.Key.PixelGroup_Whole, bww);
            while (true)
            {
                // Reset to Off at the start of each outer pass, so after a failure the next pass
                // is not logged yet.
                LogEn verbosity = LogEn.Off;
                while (true)
                {
                    // Takes 10 frames per attempt and passes the current verbosity, keeping the
                    // first attempt of a run out of the log.
                    List<LorvedorFrame> frames = Bta.getFrames(bww, 10, 2000, verbosity);
                    frames = Frame.retain(bww, frames, ChannelId.Amplitude, verbosity);
                    LorvedorFrame averageFrames = Frame.getAverageFrames(bww, frames, pixelGroup, "#lightprooftest1", verbosity);
                    try
                    {
                        // Fixed min and max amplitude bounds are used here instead of a computed
                        // average.
                        Check.pixelValues(bww, averageFrames, min, max, pixelGroup, "#lightprooftest2", verbosity);
                        // Success is reported only on a pass with logging On; a pass with logging
                        // Off falls through to verbosity++. Example: pass (Off), increment, pass
                        // (On) reaches this branch; pass (Off) then failure starts again from Off.
                        if (verbosity == LogEn.On)
                        {
                            Gui.setStatus(bww, "Light-proof test successful", LogEn.Off);
                            Log.beginAction(bww, "Light-proof test successful");
                            // Logs channels[0].avg of the averaged frame as the average amplitude.
                            Log.appendResult(bww, averageFrames.channels[0].avg.toString() + " (average amplitude)");
                            // Keeps the success status on screen for 2.5 s before clearing it and
                            // closing the window.
                            System.Threading.Thread.Sleep(2500);
                            Gui.setStatus(bww, "");
                            Gui.closeWindow(bww, window);
                            return;
                        }
                    }
                    catch (TestFailedException)
                    {
                        string str = "Not light-proof" + Environment.NewLine;
                        str = str + "- Check if the cover is properly mounted and screwed" + Environment.NewLine;
                        str += "- Hold down the concealing tool";
                        Gui.setStatus(bww, str);
                        // Pauses briefly before the next attempt; break leaves the inner loop so
                        // the outer loop resets verbosity to Off.
                        System.Threading.Thread.Sleep(100);
                        break;
                    }
                    // Moves verbosity to the next LogEn value after a pass; the success branch
                    // tests for On.
                    verbosity++;
                }
            }
        }

        /// <summary>
        /// Opens one visualizer with a distance view and an amplitude view and leaves the pass or
        /// fail decision to the operator.
        /// </summary>
        internal static void visualInspection(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Sensor test: visual inspection");
            Extras extras = new Extras();
            // Entries at the same index across these lists belong together: index 0 describes the
            // distance view, index 1 the amplitude view.
            extras.setList(Extras.Key.Visualizer_ViewName, new List<string> { "ViewPixels", "ViewPixels" });
            extras.setList(Extras.Key.Visualizer_ExtraInfo, new List<string> { "", "" });
            extras.setList(Extras.Key.Visualizer_ChannelId, new List<ChannelId> { ChannelId.Distance, ChannelId.Amplitude });
            extras.setList(Extras.Key.Visualizer_Palette, new List<LorvedorColorPalette> { 0, 0 });
            extras.setList(Extras.Key.Visualizer_ColormapKeys, new List<string> { "default", "default" });
            extras.setList(Extras.Key.Visualizer_ColormapAdaption, new List<ColorMapAdaption> { ColorMapAdaption.Linear, ColorMapAdaption.Linear });
            extras.setList(Extras.Key.Visualizer_Logarithmic, new List<bool> { false, false });
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            MessageBoxResult messageBoxResult = Gui.showMessage(bww, "Please make a final inspection." + Utils.nl + "Is the sensor ok?", MessageBoxButton.YesNo);
            // A No answer is a mismatch with Yes and is reported with the rejection text; the
            // window close and Log.appendOk come after this check.
            Check.equal(bww, messageBoxResult, MessageBoxResult.Yes, "The user rejects the device after visual inspection");
            Gui.closeWindow(bww, window);
            Log.appendOk(bww);
        }
    }
}
