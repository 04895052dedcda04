/*
 * Defines the operator screens and job bodies for three production stations of one module type.
 * Each showGui method adds inputs and instruction labels and registers an execute and clean-up
 * pair with Gui.addExecutor on F5. Each execute method reads its settings through Config, opens
 * the job record with Executor.jobStart, and announces every step with Log.beginAction before
 * running it. Station 1a writes U-Boot, EMMC and the file system over a serial port, then device
 * info and firmware over Bta. Station 1b runs focus, sampling point, FPPN and lens steps, and
 * station 3 runs offset calibration; each clean-up disconnects Bta.
 */
using JalveTia;
using static JalveTia.Extras;
using NorneRex;
using static TelbeNix.LabJack;
using Microsoft.Win32;
using DrateNo;
using MlxHelper = DrateNo.ZalrorelHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TelbeNix
{
    static class JobMlx75123
    {
        /// <summary>
        /// Builds the station 1a form: the MAC and sequential-number inputs, the operator
        /// checklist, and the Start executor with cleanUpStation1a as its clean-up.
        /// </summary>
        internal static void showGuiStation1a(BatchWorkerWindow bww)
        {
            // With a debugger attached a complete sample MAC is prefilled; otherwise only the
            // leading prefix is entered and the operator types the rest.
            Gui.addTextBox(bww, Key.MacAddress, "MAC address (e.g.: 00:26:35:23:89:bc)",
                Debugger.IsAttached ? "00:26:35:fe:02:98" : "00:26:35:");
            // Outside a debugger no default value is passed for the sequential number.
            Gui.addTextBox(bww, Key.ProdBatchId, "Sequential number (last 6 digits of S/N)",
                Debugger.IsAttached ? "10053" : null);

            Gui.addLabel(bww, "- Take off the lens");
            Gui.addLabel(bww, "- Place the module in the box on the sley");
            Gui.addLabel(bww, "- Connect power");
            Gui.addLabel(bww, "- Close the box");
            Gui.addLabel(bww, "- Press start");

            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation1a, cleanUpStation1a);
        }

        /// <summary>
        /// Runs station 1a in three phases: serial work on U-Boot, EMMC and the file system, then a
        /// Bta connection to write device info and reset, then the firmware flash and two register
        /// writes. The serial port is closed in a finally before Bta.connect is called.
        /// </summary>
        static void executeStation1a(BatchWorkerWindow bww)
        {
            string operatorId = Config.getInput<string>(bww, Key.OperatorId);
            int prodBatchId = Config.getInput<int>(bww, Key.ProdBatchId);
            string deviceSerialNumber = Config.getInput<string>(bww, Key.DeviceSerialNumber);
            string deviceMacAddress = Config.getInput<string>(bww, Key.DeviceMacAddress);
            // The bounds 1 and 999999 cover every value of the six-digit sequential number the
            // form asks for.
            Executor.jobStart(bww, operatorId, prodBatchId, "station1a", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Key.DeviceType);
            List<string> comPortNames = Config.getInputList<string>(bww, Key.ComPortNamesDut);
            string filenameExeFflash = Config.getInput<string>(bww, Key.FilenameExeFfash);
            string filenameAppl = Config.getInput<string>(bww, Key.FilenameFirmware);
            // The firmware file is checked before any device work, so a missing file stops the job
            // before flashing starts.
            Check.fileExists(bww, filenameAppl);
            string macAddress = Config.getInput<string>(bww, Key.MacAddress);

            Log.beginAction(bww, "Flashing U-Boot and firmware");
            string recLine;
            // Serial.open takes the DUT port name list and hands back the last received line in
            // recLine, which the prompt check below inspects.
            SerialPort port = Serial.open(bww, comPortNames, out recLine);
            try
            {
                // Matches one or more word characters, a space, "U-Boot", an optional space and
                // ">", anywhere in the line; a line containing "abc U-Boot>" means the device is
                // already at the prompt and the reset is skipped.
                if (!Regex.IsMatch(recLine, @"\w+ U-Boot ?>"))
                {
                    Log.beginAction(bww, "Reboot to U-Boot");
                    recLine = Serial.reset(bww, port, recLine, true);
                }

                // The flashing tool runs only while U-Boot and EMMC are written; the finally kills
                // it even when either step throws, and before the file system step starts.
                Process process = Operations.startProcess(bww, filenameExeFflash, ProcessWindowStyle.Normal);
                try
                {
                    Log.beginAction(bww, "Update U-Boot");
                    // The Serial steps take the current recLine, and each reset returns a new one,
                    // so recLine is reassigned after every reset for the next step to see the
                    // current prompt.
                    Serial.updateUBoot(bww, port, recLine);

                    // This reset and the one before the U-Boot update pass true; the resets after
                    // EMMC init and after the file system step do not.
                    recLine = Serial.reset(bww, port, recLine, true);

                    Log.beginAction(bww, "Initialize EMMC");
                    Serial.initEmmc(bww, port, recLine);

                    recLine = Serial.reset(bww, port, recLine);
                }
                finally
                {
                    Operations.killProcess(bww, process);
                }

                Log.beginAction(bww, "Initialize file system");
                recLine = Serial.initFilesystem(bww, port, recLine);

                // The line returned by this last reset is not kept because the port is closed
                // next.
                Serial.reset(bww, port, recLine);
            }
            finally
            {
                // Closing in finally releases the COM port whether the serial phase succeeds or
                // throws.
                port.Close();
            }

            Log.beginAction(bww, "Connect and reset from application");
            Bta.connect(bww);

            Log.beginAction(bww, "Flash OTP");
            // Writes the device info with the MAC and serial number taken from the form inputs,
            // then resets so the firmware flash below runs against the restarted device.
            Bta.flashDeviceInfo(bww, deviceType, operatorId, prodBatchId, macAddress, deviceSerialNumber);
            Bta.resetAndWaitForDevice(bww, false, deviceType, operatorId, prodBatchId, null, macAddress);

            Log.beginAction(bww, "Flash Application");
            byte[] data = File.readAllBytes(bww, filenameAppl);
            // Check.status gets the returned Status and a suffix for its message; continuous mode
            // is switched off before flashUpdate runs.
            Check.status(bww, MlxHelper.setContinuousMode(bww.lorvedorTofApi, false), " in MlxHelper.setContinuousMode");
            Log.beginAction(bww, "Flashing " + FlashTarget.Firmware);
            // The whole firmware image is read into memory and passed in one FlashConfig straight
            // to the TofApi flashUpdate, not through Bta.flashUpdate as at the other stations.
            FlashConfig flashConfig = new FlashConfig();
            flashConfig.target = FlashTarget.Firmware;
            flashConfig.data = data;
            Check.status(bww, bww.lorvedorTofApi.flashUpdate(flashConfig, null), "in flashUpdate");

            Log.appendOk(bww);
            Log.beginAction(bww, "Init TofCC");
            // Two fixed patch values are written, then pollCmdExecResultForOk is called for the
            // command result.
            Bta.writeRegister(bww, LorvedorRegisterName.D8_MEM_PATCH_VPH_CFG0, 0xfe41);
            Bta.writeRegister(bww, LorvedorRegisterName.D8_MEM_PATCH_VPH_CFG1, 0xa2fe);
            Bta.pollCmdExecResultForOk(bww);
        }

        /// <summary>
        /// Disconnects Bta whatever jobException holds, so it also runs after an early failure.
        /// </summary>
        static void cleanUpStation1a(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }

        /// <summary>
        /// WaitForExit blocks the job thread until the script process ends, so the integration time
        /// set before this call stays in effect for the whole run.
        /// </summary>
        static void callSamplingPointScript(BatchWorkerWindow bww, string filenameExe)
        {
            Process process = Operations.startProcess(bww, filenameExe, ProcessWindowStyle.Maximized);
            Log.beginAction(bww, "Waiting till sampling point script finishes");
            process.WaitForExit();
            Log.appendOk(bww);
        }

        /// <summary>
        /// Opens a visualizer configured through Extras, waits for the operator to focus by eye and
        /// closes it once the message is confirmed. The crop bounds sit symmetrically about 0.5 and
        /// span 0.50625 − 0.49375 = 0.0125 horizontally and 0.50834 − 0.49167 = 0.01667 vertically.
        /// </summary>
        static void opticalSharpness(BatchWorkerWindow bww)
        {
            Extras extras = new Extras();
            extras.set(Key.RareCamCropLeft, 0.49375);
            extras.set(Key.RareCamCropRight, 0.50625);
            extras.set(Key.RareCamCropTop, 0.49167);
            extras.set(Key.RareCamCropBottom, 0.50834);

            // Shows the distance channel as a heat map whose colour range follows the MinMax
            // adaption, and turns off saving of images and configurations in the viewer.
            extras.set(Key.RareCamColorPaletteHeatMap, "ViewPixels");
            extras.set(Key.RareCamDisplayTargetGrid, "");
            extras.set(Key.ChannelIdVideoStream, ChannelId.Distance);
            extras.set(Key.LorvedorColorPalette, LorvedorColorPalette.HEATMAP);
            extras.set(Key.HeatMapColorMapName, "default");
            extras.set(Key.RareCamColorMapAdaption, ColorMapAdaption.MinMax);
            extras.set(Key.CanSaveImagesAndConfigurations, "false");
            Window window = Gui.showVisualizer(bww, bww.lorvedorTofApi, extras);
            // The OK-only message keeps the visualizer open until the operator confirms.
            MessageBoxResult answer = Gui.showMessage(bww, "Please adjust focus with nacked eye and press OK.", MessageBoxButton.OK);
            Log.appendOk(bww);
            Gui.closeWindow(bww, window);
        }

        /// <summary>
        /// Reads all phase integration times and returns the shared value. It throws when the read
        /// fails or when any two neighbouring phases differ; checking neighbours suffices because
        /// equality is transitive. For example, {500, 500, 500} returns 500, and {500, 500, 600}
        /// stops at i = 2 and throws. An empty array passes the loop, and times[0] then throws
        /// IndexOutOfRangeException.
        /// </summary>
        static uint getAllEqualIntegrationTime(BatchWorkerWindow bww)
        {
            uint[] times;
            Status status = MlxHelper.getIntegrationTimes(bww.lorvedorTofApi, out times);
            if (status == Status.Ok)
            {
                bool phasesHaveDifferentIntegrationTimes = false;
                for (int i = 1; i < times.Length; ++i)
                {
                    if (times[i - 1] != times[i])
                    {
                        phasesHaveDifferentIntegrationTimes = true;
                        break;
                    }
                }
                if (phasesHaveDifferentIntegrationTimes)
                {
                    throw new Exception("Expected one integration time for all phases");
                }
                return times[0];
            }
            else
            {
                throw new Exception(status + " in getAllEqualIntegrationTime");
            }
        }

        /// <summary>
        /// Adds a single label and the Start executor, with cleanUpStation1b as its clean-up.
        /// </summary>
        internal static void showGuiStation1b(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "- TODO");
            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation1b, cleanUpStation1b);
        }

        /// <summary>
        /// Validates all inputs before connecting. It then runs focus by eye, the sampling-point
        /// script under the FPPN integration time, fixed register writes, the operator's lens
        /// removal, the wiggling flash, FPPN calibration, the lens calibration flash and the lens
        /// id write, and finally writes the factory config to flash.
        /// </summary>
        static void executeStation1b(BatchWorkerWindow bww)
        {
            string operatorId = Config.getInput<string>(bww, Key.OperatorId);
            int prodBatchId = Config.getInput<int>(bww, Key.ProdBatchId);
            string deviceMacAddress = Config.getInput<string>(bww, Key.DeviceMacAddress);
            Executor.jobStart(bww, operatorId, prodBatchId, "station1b", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Key.DeviceType);

            double fppnTargetTopPos = Config.getInput<double>(bww, Key.FppnTargetTopPos);
            double fppnTargetBottomPos = Config.getInput<double>(bww, Key.FppnTargetBottomPos);
            double fppnTargetLeftPos = Config.getInput<double>(bww, Key.FppnTargetLeftPos);
            double fppnTargetRightPos = Config.getInput<double>(bww, Key.FppnTargetRightPos);
            string filenameOptSharpExe = Config.getInput<string>(bww, Key.WaitForDistanceDriftExe);
            Check.fileExists(bww, filenameOptSharpExe);

            uint fppnIntegrationTime = Config.getInput<uint>(bww, Key.FppnIntegrationTime);
            List<uint> calibrationFrequencies = Config.getInputList<uint>(bww, Key.ModulationFrequencies);
            float temperatureValue = Config.getInput<float>(bww, Key.TemperatureValue);
            List<uint> phaseGainNormalShifts = Config.getInputList<uint>(bww, Key.PhaseGainNormalShifts);
            // Each modulation frequency needs one phase-gain shift; 3 frequencies with 2 shifts
            // fail here, before the device is touched.
            Check.equal(bww, calibrationFrequencies.Count, phaseGainNormalShifts.Count, 
                "ModulationFrequencyCount=" + calibrationFrequencies.Count 
                + " != FppnIntegrationTimeCount=" + phaseGainNormalShifts.Count);
            uint allowedIntegrationTimeDeviation = Config.getInput<uint>(bww, Key.AllowedIntegrationTimeDeviation);

            List<string> filenamesLensCalib = Config.getInputList<string>(bww, Key.FilenameLensCalibBin);
            // Every lens calibration file is checked now; the whole list is flashed in one call
            // later.
            foreach (string filenameLensCalib in filenamesLensCalib)
            {
                Check.fileExists(bww, filenameLensCalib);
            }
            string filenameWiggling = Config.getInput<string>(bww, Key.FilenameWigglingBin);
            Check.fileExists(bww, filenameWiggling);
            ushort lensId = Config.getInput<ushort>(bww, Key.LensId);
            // Only lens ids 60 and 110 pass; 75, for example, throws TestFailedException before
            // any connection is made.
            if (lensId != 60 && lensId != 110)
            {
                throw new TestFailedException("Use a secified Lens Id for this Sensor (60 or 110)");
            }

            Log.beginAction(bww, "Connect and verify");
            Bta.connect(bww, Pin.None, 0d, Pin.None, 0, 60, true, true, deviceType, operatorId, prodBatchId);

            Log.beginAction(bww, "ADC Sampling Point");
            opticalSharpness(bww);

            // Register 0xfb holds 8000 during the sampling-point step and is set to 4800
            // afterwards.
            Bta.writeRegister(bww, 0xfb, 8000);
            // The current shared integration time is saved before switching to the FPPN value and
            // written back after the script; one value suffices because getAllEqualIntegrationTime
            // throws unless all phases match.
            uint integrationTimeAll = getAllEqualIntegrationTime(bww);
            Check.status(bww, MlxHelper.setIntegrationTime(bww.lorvedorTofApi, fppnIntegrationTime), "in MlxHelper.setIntegrationTime");
            callSamplingPointScript(bww, filenameOptSharpExe);
            Check.status(bww, MlxHelper.setIntegrationTime(bww.lorvedorTofApi, integrationTimeAll), "in MlxHelper.setIntegrationTime");

            Bta.writeRegister(bww, 0xfb, 4800);
            Bta.writeRegister(bww, 0x22, 7761);
            Bta.writeRegister(bww, 0x33, 0xe5e1);
            // The lens must be off and the doors closed before the wiggling and FPPN steps; the
            // OK-only box blocks until the operator confirms.
            MessageBoxResult hint5 = Gui.showMessage(bww, "-) Remove the Lens" + "\n" +
                "-) Close the doors at station 1" + "\n" +
                "-) confirm with OK", MessageBoxButton.OK);

            Log.beginAction(bww, "Flash Wiggling File");
            Bta.flashUpdate(bww, FlashTarget.Wiggling, filenameWiggling);

            Log.beginAction(bww, "FPPN calibration");
            Calibrate.fppnViaCalibCommand(bww);

            Log.beginAction(bww, "Flash LensCalib");
            // All files from the lens calibration list go to the list overload of Bta.flashUpdate
            // in one call.
            Bta.flashUpdate(bww, FlashTarget.LensCalibration, filenamesLensCalib);

            Log.beginAction(bww, "Set Lens File");
            // The lens id checked earlier is written to register 0x0b after the lens calibration
            // is flashed.
            Bta.writeRegister(bww, 0x0b, lensId, true);

            // The factory config is written to flash only after every calibration and register
            // step above.
            Bta.writeFactoryConfigToFlash(bww);

            Log.appendOk(bww);
        }

        static void cleanUpStation1b(BatchWorkerWindow bww, Exception jobException)
        {
            // Disconnects Bta after the job, also when jobException is set.
            Bta.disconnect(bww);
        }

        internal static void showGuiStation3(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation3, cleanUpStation3);
        }

        /// <summary>
        /// Checks that the three register-end lists have equal lengths, connects, pauses one
        /// second, runs the offset calibration, then writes the factory config to flash and resets.
        /// </summary>
        static void executeStation3(BatchWorkerWindow bww)
        {
            string operatorId = Config.getInput<string>(bww, Key.OperatorId);
            int prodBatchId = Config.getInput<int>(bww, Key.ProdBatchId);
            string deviceMacAddress = Config.getInput<string>(bww, Key.DeviceMacAddress);
            Executor.jobStart(bww, operatorId, prodBatchId, "station3", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Key.DeviceType);
            List<uint> calibrationFrequencies = Config.getInputList<uint>(bww, Key.ModulationFrequencies);
            List<uint> offsetIntegrationTimes = Config.getInputList<uint>(bww, Key.OffsetIntegrationTimes);
            float offsetTargetDistance = Config.getInput<float>(bww, Key.OffsetTargetDistance);
            uint offsetCalibrationFrameCount = Config.getInput<uint>(bww, Key.OffsetCalibrationFrameCount);
            double maxAllowedOffsetDispersion = Config.getInput<double>(bww, Key.MaxAllowedOffsetDispersion);

            // Check sizes of map_end lists
            List<int> registerCheckEndAddresses = Config.getInputList<int>(bww, Key.RegisterCheckEndAddresses);
            List<ulong> registerCheckEndAddressMasks = Config.getInputList<ulong>(bww, Key.RegisterCheckEndMasks);
            List<ulong> registerCheckEndAddressValuesRaw = Config.getInputList<ulong>(bww, Key.RegisterCheckEndValueRaws);
            // Addresses, masks and raw values are read as parallel lists, so all three counts must
            // match; 4 addresses with 3 masks fail here.
            Check.equal(bww, registerCheckEndAddresses.Count, registerCheckEndAddressMasks.Count,
                "RegisterCheckEndAddressCount=" + registerCheckEndAddresses.Count
                + " != RegisterCheckEndMaskCount=" + registerCheckEndAddressMasks.Count);
            Check.equal(bww, registerCheckEndAddresses.Count, registerCheckEndAddressValuesRaw.Count,
                "RegisterCheckEndAddressCount=" + registerCheckEndAddresses.Count
                + " != RegisterCheckEndValueRawCount=" + registerCheckEndAddressValuesRaw.Count);

            Log.beginAction(bww, "Connect and verify");
            Bta.connect(bww, Pin.None, 0d, Pin.None, 0, 60, true, true, deviceType, operatorId, prodBatchId);
            Thread.Sleep(1000);

            Log.beginAction(bww, "Offset Calibration");
            Calibrate.offsetViaCalibCommand(bww);

            Log.beginAction(bww, "Save and restart");
            Bta.writeFactoryConfigToFlash(bww);
            // The reset follows the flash write, so the device restarts with the new factory
            // config already stored.
            Bta.resetAndWaitForDevice(bww);

            Log.appendOk(bww);
        }

        static void cleanUpStation3(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }
    }
}
