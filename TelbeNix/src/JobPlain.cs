/*
 * Sets up single-purpose jobs that each run one calibration or focusing step on a module, plus a
 * job that adds a PON range to the BBT database. Each showGui method adds text boxes bound to
 * Extras.Key settings and a Start executor. Each device job calls Executor.jobStart with a named
 * subfolder of the general result directory and a timestamp string, connects with the
 * parameterless Bta.connect, runs its step, and has a paired cleanup that disconnects. The
 * database job has no device connection and no cleanup.
 */
using NorneRex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using JalveTia;

namespace TelbeNix
{
    static class JobPlain
    {
        internal static void showGuiPlainFpn(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "This job only sends the FPN calibration command via calibration command register.");
            Gui.addLabel(bww, "- The lens must be off");
            Gui.addLabel(bww, "- The module must be in the calibration box");
            Gui.addTextBox(bww, Extras.Key.CustomerFrameRate, "Frame-rate", "40");
            Gui.addTextBox(bww, Extras.Key.CustomerModulationFrequency, "Modulation frequency", "20");
            // Integration time starts as an empty box, while frame rate defaults to 40 and
            // modulation frequency to 20.
            Gui.addTextBox(bww, Extras.Key.CustomerIntegrationTime, "Integration time", "");
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", Key.F5, executePlainFpn, cleanUpPlainFpn);
        }

        private static void executePlainFpn(BatchWorkerWindow bww)
        {
            // The second argument is the local time formatted yyyy-MM-dd_HHmmss plus '_', so two
            // runs started in the same second get the same string.
            Executor.jobStart(bww, bww.resultDirectoryGeneral_ + "plainFpn" + Path.DirectorySeparatorChar, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_");

            // Uses the parameterless connect, unlike the station jobs, which pass power pins and
            // device data.
            Bta.connect(bww);

            Calibrate.fpnViaCalibCommand(bww);
        }

        private static void cleanUpPlainFpn(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }

        internal static void showGuiPlainFppn(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "This job only sends the FPPN calibration commands via calibration command register.");
            // Both defaults are ';'-separated lists of seven entries, one integration time for
            // each modulation frequency.
            Gui.addTextBox(bww, Extras.Key.ModulationFrequencies, "Modulation frequencies [Hz] (; seperated list)", "5000000; 7500000; 10000000; 15000000; 20000000; 25000000; 30000000");
            Gui.addTextBox(bww, Extras.Key.FppnIntegrationTimes, "Integration times [µs] (; seperated list)", "200; 200; 200; 200; 200; 200; 200");
            Gui.addTextBox(bww, Extras.Key.FppnFrameRate, "Frame rate [Hz]", "40");
            // Target distance has no default value.
            Gui.addTextBox(bww, Extras.Key.TargetDistance, "Target distance [mm]", "");
            Gui.addLabel(bww, "- The lens must be off");
            Gui.addLabel(bww, "- The module must be in the calibration box");
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", Key.F5, executePlainFppn, cleanUpPlainFppn);
        }

        private static void executePlainFppn(BatchWorkerWindow bww)
        {
            Executor.jobStart(bww, bww.resultDirectoryGeneral_ + "plainFppn" + Path.DirectorySeparatorChar, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_");

            Bta.connect(bww);

            Calibrate.fppnViaCalibCommand(bww);
        }

        private static void cleanUpPlainFppn(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }

        internal static void showGuiPlainOffset(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "This job only sends the offset calibration commands via calibration command register.");
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", Key.F5, executePlainOffset, cleanUpPlainOffset);
        }

        private static void executePlainOffset(BatchWorkerWindow bww)
        {
            Executor.jobStart(bww, bww.resultDirectoryGeneral_ + "plainOffset" + Path.DirectorySeparatorChar, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_");

            Bta.connect(bww);

            float integrationTimeFactor = Config.getInput<float>(bww, Extras.Key.OffsetFrequencyFactor);
            List<UInt32> modulationFrequencies = Config.getInputList<UInt32>(bww, Extras.Key.ModulationFrequencies);
            List<UInt32> offsetIntegrationTimes = Config.getInputList<UInt32>(bww, Extras.Key.OffsetIntegrationTimes);
            // Requires one offset integration time per modulation frequency; for example, seven
            // frequencies with six times fails here, before calibration.
            Check.equal(bww, modulationFrequencies.Count, offsetIntegrationTimes.Count, "ModulationFrequencyCount=" + modulationFrequencies.Count + " != OffsetIntegrationTimeCount=" + offsetIntegrationTimes.Count);

            UInt32 frameRate = Config.getInput<UInt32>(bww, Extras.Key.OffsetFrameRate);

            Calibrate.offsetViaCalibCommand(bww);
        }

        private static void cleanUpPlainOffset(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }



        internal static void showGuiPlainFocus(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "This job only opens the view to facilitate focusing.");
            // Offers exactly the two channels that executePlainFocus branches on; the chosen
            // string is parsed back into a ChannelId there.
            Gui.addComboBox(bww, Extras.Key.LorvedorStreamNotNullUsedChannels, "Input channel", new string[] { ChannelId.PostprocessedTof.ToString(), ChannelId.Colour.ToString() }, -1);
            Gui.addTextBox(bww, Extras.Key.IntegrationTimeFocus, "Integration time for Amplitude channel");
            Gui.addTextBox(bww, Extras.Key.FrameRateFocus, "Frame-rate for Amplitude channel");
            Gui.addTextBox(bww, Extras.Key.SharpnessTargetTof, "Maximum of sharpness scale for Amplitude channel");
            Gui.addTextBox(bww, Extras.Key.IntegrationTimeFocusRgb, "Frame-rate for Color channel");
            Gui.addTextBox(bww, Extras.Key.SharpnessTargetRgb, "Maximum of sharpness scale for Color channel");
            Gui.addLabel(bww, "- Point the camera at the target with 4 chessboard patterns with each 3x3 edges.");
            Gui.addLabel(bww, "- It is expected that the sharpnessTarget was empirically determined for the particular calibration setup");
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Focus", Key.F5, executePlainFocus, cleanUpPlainFocus);
        }

        private static void executePlainFocus(BatchWorkerWindow bww)
        {
            Executor.jobStart(bww, bww.resultDirectoryGeneral_ + "plainFocus" + Path.DirectorySeparatorChar, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_");

            Bta.connect(bww);

            Log.beginAction(bww, "Parse inputs");
            // These are the form's focus inputs under their other key names (aliases). They are
            // parsed here, which marks them used whichever channel is chosen; adjustFocus reads the
            // ones its branch needs.
            double intTimeT = Config.getInput<double>(bww, Extras.Key.IntegrationTimeT);
            double fpsT = Config.getInput<double>(bww, Extras.Key.FrameRateT);
            double sharpnessRef = Config.getInput<double>(bww, Extras.Key.SharpnessRef);
            double sharpnessRgbTarget = Config.getInput<double>(bww, Extras.Key.SharpnessRgbTarget);
            ChannelId channelId = Config.getInput<ChannelId>(bww, Extras.Key.LorvedorStreamNotNullUsedChannels);
            // The ToF branch passes the frame-rate, integration-time and ToF sharpness keys with
            // tag #focusTof. The Colour branch passes IntegrationTimeFocusRgb first,
            // default(Extras.Key) second and the RGB sharpness keys with tag #focusRgb. Any other
            // channel leaves the job after parsing, with no focus step.
            if (channelId == ChannelId.PostprocessedTof)
            {
                Operations.adjustFocus(bww, channelId, Extras.Key.FrameRateFocus, Extras.Key.IntegrationTimeFocus, Extras.Key.SharpnessTargetTof,
                                        Extras.Key.SharpnessTargetTofFactor, "#focusTof");
            }
            else if (channelId == ChannelId.Colour)
            {
                Operations.adjustFocus(bww, channelId, Extras.Key.IntegrationTimeFocusRgb, default(Extras.Key), Extras.Key.SharpnessTargetRgb,
                                       Extras.Key.SharpnessTargetRgbFactor, "#focusRgb");
            }
        }

        private static void cleanUpPlainFocus(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }

        internal static void showGuiCreatePonInBbtDb(BatchWorkerWindow bww)
        {
            // The default text '###-####-#' shows the 3-4-1 grouping of a PON.
            Gui.addTextBox(bww, Extras.Key.Pon, "PON to insert into BBT db", "###-####-#");
            Gui.addTextBox(bww, Extras.Key.FromSequentialNumber, "Sequential number to start with");
            Gui.addTextBox(bww, Extras.Key.ToSequentialNumber, "Highest sequential number allowed");
            Gui.addLabel(bww, "- Press start");
            // No cleanup handler is given, because this job never connects to a device.
            Gui.addExecutor(bww, "Start", Key.F5, executeCreatePonInBbtDb);
        }

        private static void executeCreatePonInBbtDb(BatchWorkerWindow bww)
        {
            // The PON and range are read from config again for the insert; the log line shows
            // them, for example "from 1 to 999" when FromSequentialNumber is 1 and
            // ToSequentialNumber is 999.
            Log.beginAction(bww, "Adding PON " + Config.s(Extras.Key.Pon, bww) + " to BBT db with sequential numbers from " + Config.i(Extras.Key.FromSequentialNumber, bww) + " to " + Config.i(Extras.Key.ToSequentialNumber, bww));
            Db.insertPonToPsDb(bww, Config.s(Extras.Key.Pon, bww), Config.i(Extras.Key.FromSequentialNumber, bww), Config.i(Extras.Key.ToSequentialNumber, bww));
            // Reached only if the insert returns without an exception.
            Log.appendOk(bww);
        }

    }
}
