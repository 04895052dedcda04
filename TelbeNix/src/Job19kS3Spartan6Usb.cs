/*
 * Runs two production-station jobs for a time-of-flight camera module, driving the module through
 * Bta and switching the tester through LabJack registers. Station 1 flashes the Spartan6 and
 * Cypress firmware, writes the serial number and zeroes the factory FPN and FPPN tables. It then
 * runs a distance sensor test, flashes the wiggling file, calibrates FPN and FPPN, reloads the
 * device and verifies both corrections. Station 2 checks registers, adjusts focus, repeats an
 * amplitude test until it passes, calibrates the offset and persists the final register map. Each
 * showGui method binds Start and F5 to an execute/cleanup pair, and each cleanup writes the same
 * LabJackF0 pattern that resetTimTester writes first.
 */
using JalveTia;
using static JalveTia.Extras;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace TelbeNix {
    /// <summary>
    /// Holds no state, so the two stations share only the device connection and LabJack outputs
    /// that each step leaves behind.
    /// </summary>
    internal static class Job19kS3Spartan6Usb {

        /// <summary>
        /// Builds the Station 1 form: a sequential-number box with no default, operator
        /// instructions, and a Start button (also F5) that runs executeStation1 and afterwards
        /// cleanUpStation1.
        /// </summary>
        internal static void showGuiStation1(BatchWorkerWindow bww) {
            Gui.addTextBox(bww, Key.InProductionNumber, "Sequential number (last 6 digits of S/N)", null);
            Gui.addLabel(bww, "- Take off the lens (do not mount lens holder yet)");
            Gui.addLabel(bww, "- Place the module in the box on the sley");
            Gui.addLabel(bww, "- Enable power supply");
            Gui.addLabel(bww, "- Close the box");
            Gui.addLabel(bww, "- Press start");
            Gui.addLabel(bww, "- Write Cypress FW with the Cypress tool");
            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation1, cleanUpStation1);
        }

        /// <summary>
        /// Maps each logical tester pin to a LabJack register and then drives the reset,
        /// factory-reset and trigger outputs low. Only OutPowerEnableTim gets the negating delegate
        /// a =&gt; !a, so its logical value is the inverse of the plain mapping used by the other
        /// pins.
        /// </summary>
        private static void registerLabjackPins(BatchWorkerWindow bww) {
            LabJack.registerPin(bww, LabJack.Pin.OutPowerTester, LorvedorRegisterName.LabJackF0);
            LabJack.registerPin(bww, LabJack.Pin.OutResetCmImx, LorvedorRegisterName.LabJackF1);
            LabJack.registerPin(bww, LabJack.Pin.OutPowerEnableTim, LorvedorRegisterName.LabJackF2, a => !a);
            LabJack.registerPin(bww, LabJack.Pin.MeasurePwmFan, LorvedorRegisterName.LabJackF3);
            LabJack.registerPin(bww, LabJack.Pin.OutResetTim, LorvedorRegisterName.LabJackE0);
            LabJack.registerPin(bww, LabJack.Pin.OutFactoryResetTim, LorvedorRegisterName.LabJackE1);
            LabJack.registerPin(bww, LabJack.Pin.OutFrameTriggerIn, LorvedorRegisterName.LabJackE2);
            LabJack.registerPin(bww, LabJack.Pin.OutTriggerLoopback, LorvedorRegisterName.LabJackE3);
            LabJack.registerPin(bww, LabJack.Pin.OutResetCurrentMeasurementPeak, LorvedorRegisterName.LabJackE4);
            LabJack.registerPin(bww, LabJack.Pin.MeasureDeviceCurrentPeak, LorvedorRegisterName.LabJackE5);
            LabJack.registerPin(bww, LabJack.Pin.MeasureDeviceCurrent, LorvedorRegisterName.LabJackE6);
            LabJack.registerPin(bww, LabJack.Pin.MeasureDeviceVoltage, LorvedorRegisterName.LabJackE7);
            LabJack.writeDigital(bww, LabJack.Pin.OutResetTim, false);
            LabJack.writeDigital(bww, LabJack.Pin.OutFactoryResetTim, false);
            LabJack.writeDigital(bww, LabJack.Pin.OutFrameTriggerIn, false);
            LabJack.writeDigital(bww, LabJack.Pin.OutTriggerLoopback, false);
        }

        /// <summary>
        /// The steps run in a fixed order. Inputs are parsed first, then both firmwares are flashed
        /// and the serial number is written. The factory tables are zeroed before any calibration
        /// frame is taken. The FPN result is flashed before the FPPN capture, and a reset makes the
        /// device load both tables before they are verified. Any failed Check or
        /// TestFailedException ends the job, after which cleanUpStation1 runs.
        /// </summary>
        private static void executeStation1(BatchWorkerWindow bww) {
            string inputDir = Config.getInput<string>(bww, Key.InputDir);
            int sequentialNum = Config.getInput<int>(bww, Key.InProductionNumber);
            // Six digits allow 1..999999; the same bounds go to Executor.jobStart.
            Check.minMax(bww, sequentialNum, 1, 999999, "sequential number out of bounds!");
            string logDir = Config.getInput<string>(bww, Key.LogDirStation1);
            Executor.jobStart(bww, inputDir, sequentialNum, "station1", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Key.DeviceType);
            //files
            string spartan6PathWrite = Config.getInput<string>(bww, Key.Spartan6PathWrite);
            string spartan6File = Config.getInput<string>(bww, Key.Spartan6File);
            string cypressFirmwarePath = Config.getInput<string>(bww, Key.CypressFirmwarePath);
            //sensor test
            List<uint> modulationFrequencies = Config.getInputList<uint>(bww, Key.ModulationFrequency);
            // Exactly one frequency is required because only element 0 is used, for the sensor
            // test and after the final reset.
            Check.equal(bww, modulationFrequencies.Count, 1, "ModulationFrequencyCount=" + modulationFrequencies.Count + " != 1");
            uint modulationFrequency = modulationFrequencies[0];
            int sensorAvgFrameCount = Config.getInput<int>(bww, Key.SensorAvgFrameCount);
            uint sensorIntegrationTimeUs = Config.getInput<uint>(bww, Key.SensorIntegrationTimeUs);
            float sensorFramePeriodMs = Config.getInput<float>(bww, Key.SensorFramePeriodMs);
            double minDistanceMm = Config.getInput<double>(bww, Key.MinDistanceMm);
            double maxDistanceMm = Config.getInput<double>(bww, Key.MaxDistanceMm);
            //fpn calibration
            uint fpnCalibrationIntegrationTimeUs = Config.getInput<uint>(bww, Key.FpnCalibrationIntegrationTimeUs);
            float fpnCalibrationFramePeriodMs = Config.getInput<float>(bww, Key.FpnCalibrationFramePeriodMs);
            double fpnCalibrationDesiredValue = Config.getInput<double>(bww, Key.FpnCalibrationDesiredValue);
            double fpnCalibrationMaxError =
                Config.getInput<double>(bww, Key.FpnCalibrationMaxError);
            //fppn calibration
            float fppnCalibrationFramePeriodMs = Config.getInput<float>(bww, Key.FppnCalibrationFramePeriodMs);
            List<uint> fppnCalibrationIntegrationTimesUs = Config.getInputList<uint>(bww, Key.FppnCalibrationIntegrationTimeUs);
            // Only a single FPPN integration time is accepted, as only index 0 is passed to
            // setBasics.
            Check.equal(bww, fppnCalibrationIntegrationTimesUs.Count, 1, "FppnIntegrationTimeCount=" + fppnCalibrationIntegrationTimesUs.Count + " != 1");
            uint fppnCalibrationIntegrationTimeUs = fppnCalibrationIntegrationTimesUs[0];
            double fppnCalibrationMaxError = Config.getInput<double>(bww, Key.FppnCalibrationDistancePixelError);
            //wiggling
            string wigglingFile = Config.getInput<string>(bww, Key.WigglingFile);
            // The wiggling file is checked during parsing, before any flashing, so a missing file
            // stops the job before the device is touched.
            Check.fileExists(bww, wigglingFile);
            //register check
            List<int> regCheckEndAddresses = Config.getInputList<int>(bww, Key.RegCheckEndAddresses);
            List<ulong> regCheckEndMasks = Config.getInputList<ulong>(bww, Key.RegCheckEndMasks);
            List<ulong> regCheckEndValuesRaw = Config.getInputList<ulong>(bww, Key.RegCheckEndValuesRaw);
            // The three register-check lists are parallel, with one mask and one raw value per
            // address, so all three counts must match. Check.registersMaskedValue at the end reads
            // them again by key.
            Check.equal(bww, regCheckEndAddresses.Count, regCheckEndMasks.Count, "RegisterCheckEndAddressCount=" + regCheckEndAddresses.Count + " != RegisterCheckEndMaskCount=" + regCheckEndMasks.Count);
            Check.equal(bww, regCheckEndAddresses.Count, regCheckEndValuesRaw.Count, "RegisterCheckEndAddressCount=" + regCheckEndAddresses.Count + " != RegisterCheckEndValueRawCount=" + regCheckEndValuesRaw.Count);

            Log.beginAction(bww, "Flashing Spartan6");
            // The last element 1 matches the second write of resetTimTester, so this leaves the
            // tester in its post-reset state for flashing.
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 1 });
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackE0, new double[] { 0, 1, 0, 0 });
            // Success is judged only by the exact line "'1': Programmed successfully." in the tool
            // output. The exit code is not examined.
            Operations.startProcess(bww, "Flashing Spartan6", spartan6PathWrite, spartan6File, 180, out List<string> processOutput, out int processExitCode);

            if (!processOutput.Contains("'1': Programmed successfully.")) {
                throw new TestFailedException("Flashing Spartan6 seems to have failed. See the log");
            }
            resetTimTester(bww);

            // The Cypress tool gets no arguments and a much longer timeout (1800 vs 180) because
            // the operator drives it by hand, as the station label instructs. Its output is not
            // inspected.
            Log.beginAction(bww, "Flashing cypress USB");
            Utils.play(Properties.Resources.flootsh);
            Operations.startProcess(bww, "Flashing cypress USB", cypressFirmwarePath, "", 1800, out processOutput, out processExitCode);
            resetTimTester(bww);

            // The connection is opened only after both firmwares are in place and the tester has
            // been reset.
            Bta.connect(bww);

            // The part number becomes the top bits of the serial. Tim02 maps to 5 and Tim04 to 3;
            // any other supported type throws.
            if (global::JalveTia.JalveTia.deviceTypesSupported.Contains(deviceType) && sequentialNum != 0) {
                Log.beginAction(bww, "Write serial number");
                uint partNumber;
                if (deviceType == DeviceType.Tim02) {//TIM-UP-19k-S3 USB
                    partNumber = 5;
                } else if (deviceType == DeviceType.Tim04) {//P100 19k fixed Fov
                    partNumber = 3;
                } else {
                    Log.beginAction(bww, "The impossible error");
                    throw new Exception();
                }
                // This write does not throw on failure (false); it precedes the SerialNumber
                // write.
                Bta.writeRegister(bww, 0x15, 0x504D4431, false);
                // The serial is partNumber in the bits from 20 up plus the sequential number.
                // Because 999999 < 2^20, the two fields never overlap. For example, Tim02 with
                // number 1731 gives 5<<20 + 1731 = 0x500000 + 0x6C3 = 0x5006C3.
                Bta.writeRegister(bww, "SerialNumber", (partNumber << 20) + (uint)sequentialNum);
                Bta.writeRegMapToNvm(bww);
                LorvedorRegister serial = Bta.readRegister(bww, "SerialNumber");
                // Both sides are widened to long so the uint shift and the int number are compared
                // as one type. A mismatch reports the read-back value in hex.
                if (!((long)(partNumber << 20) + sequentialNum == (long)serial.rawValue)) {
                    throw new TestFailedException("Serial number read back: 0x" + serial.rawValue.ToString("x"));
                }
            }

            Log.beginAction(bww, "Wipe device");
            // One frame is fetched only to size the buffer: 2 bytes per pixel of channel 0. The
            // same buffer is later overwritten with the FPN and then the FPPN image, so all three
            // share that pixel count.
            LorvedorFrame f = Bta.getFrame(bww, loglevel: LogEn.Off);
            byte[] bytes = new byte[f.channels[0].data.Count * 2];
            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] = 0;
            }
            // Zeros go into both factory tables so the calibration frames that follow are taken
            // with no stored correction.
            Bta.flashUpdate(bww, FlashTarget.FactoryFpn, bytes);
            Bta.flashUpdate(bww, FlashTarget.FactoryFppn, bytes);

            Log.beginAction(bww, "Sensor test");
            // The sensor test runs at the configured modulation frequency; the FPN and FPPN steps
            // later pass null and keep whatever frequency is set.
            Bta.setBasics(bww, sensorFramePeriodMs, FrameMode.SingleCapture, modulationFrequency, sensorIntegrationTimeUs, 0);
            List<LorvedorFrame> frames = Bta.getFrames(bww, 15, 3000);
            frames = Frame.retain(bww, frames, ChannelId.Amplitude);//only amplitude frames
            LorvedorFrame frame2 = Frame.getAverageFrames(bww, frames, sensorAvgFrameCount, "#sensortestamp1");
            // The operator inspects the amplitude image and cleans the sensor before the distance
            // frames are taken.
            Gui.showMessage(bww,
                "Please look at the amplitude image and clean the sensor if it seems necessary." + Environment.NewLine +
                "When the sensor is clean, confirm.", MessageBoxButton.OKCancel);
            File.saveBltstream(bww, 0.5, "sensor_test.bltstream");
            List<LorvedorFrame> distanceFrames = Bta.getFrames(bww);
            distanceFrames = Frame.retain(bww, distanceFrames, ChannelId.Distance);
            LorvedorFrame distanceFrame = Frame.getAverageFrames(bww, distanceFrames, sensorAvgFrameCount, "#sensortestdist1");
            // The distance average must be within the configured min..max distance, and each pixel
            // is then checked against that average, with the same tolerance in %.
            double distanceTolerance = (maxDistanceMm - minDistanceMm) / (maxDistanceMm + minDistanceMm) * 100;
            // For example, min 900 and max 1100 give a target of 1000 and a tolerance of 200 /
            // 2000 * 100 = 10 %, so the average may range exactly over 900..1100.
            double avgPixel = Check.pixelAverage(bww, distanceFrame, (minDistanceMm + maxDistanceMm) / 2, distanceTolerance, sensorAvgFrameCount, "#sensortestdist2");
            // Pixels are compared with the measured average, not the configured centre, so a
            // uniform offset passes as long as the average itself is in range.
            Check.pixelValues(bww, distanceFrame, avgPixel, distanceTolerance, sensorAvgFrameCount, "#sensortestdist3");

            Log.beginAction(bww, "Flash wiggling");
            Bta.flashUpdate(bww, FlashTarget.Wiggling, wigglingFile);

            Thread.Sleep(3000);//give the device some time to reset

            Log.beginAction(bww, "Reset");
            // Reset and reconnect after the wiggling flash so the device runs with the new table.
            // The 28-value write to 0x000f does not throw if it fails.
            resetTimTester(bww);
            Bta.connect(bww);
            Bta.writeRegister(bww, "0x000f", new double[] { 0, 0, 1, 0, 0, 0, 3, 0, 1, 0, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, 1, 1, 0, 0, 1, 1, 1, 1 }, throwIfWriteFails: false);

            Log.beginAction(bww, "FPN calibration");
            // 0x0030 is set to 0x19 for the FPN capture and restored to 0x1b right after. The same
            // pair brackets the FPN verification.
            Bta.writeRegister(bww, "0x0030", 0x19, false);
            Bta.setBasics(bww, fpnCalibrationFramePeriodMs, FrameMode.CalibrationFpn, null, fpnCalibrationIntegrationTimeUs, 0);
            List<LorvedorFrame> fpnFrames = Bta.getFrames(bww, 100, 30000);
            Bta.writeRegister(bww, "0x0030", 0x1b, false);
            // Only the Factory channel is kept, and the calibration loop reads channels[0], so
            // exactly one channel must remain.
            fpnFrames = Frame.retain(bww, fpnFrames, ChannelId.Factory);
            Check.equal(bww, fpnFrames[0].channels.Count, 1, "Too many channels!");
            LorvedorFrame fpnFrame = Frame.getAverageFrames(bww, fpnFrames, 0, "#fpncalib1");
            Check.equal(bww, fpnFrames[0].channels.Count, 1, "Too many channels!");
            double avgFpn = Check.pixelAverage(bww, fpnFrame, 1, double.PositiveInfinity, 0, "#fpncalib2");
            // Each pixel is negated and stored as little-endian 16 bits with x mirrored: pixel (x,
            // y) goes to bytes 2*(xRes-x-1+y*xRes). For example, with xRes 160, pixel (0,0) with
            // value 25 becomes -25 = 0xFFE7, giving byte 318 = 0xE7 and byte 319 = 0xFF.
            for (int y = 0; y < fpnFrame.channels[0].yRes; y++) {
                for (int x = 0; x < fpnFrame.channels[0].xRes; x++) {
                    short pixel = (short)(-fpnFrame.channels[0].data[x + y * fpnFrame.channels[0].xRes]);
                    bytes[2 * (fpnFrame.channels[0].xRes - x - 1 + y * fpnFrame.channels[0].xRes)] = (byte)(pixel & 0xFF);
                    bytes[2 * (fpnFrame.channels[0].xRes - x - 1 + y * fpnFrame.channels[0].xRes) + 1] = (byte)((pixel >> 8) & 0xFF);
                }
            }
            // A copy of the image is kept in fpn.dat before the same bytes are flashed as the
            // factory FPN table.
            File.writeAllBytes(bww, bytes, "fpn.dat");
            Bta.flashUpdate(bww, FlashTarget.FactoryFpn, bytes);

            Log.beginAction(bww, "FPPN calibration");
            Bta.setBasics(bww, fppnCalibrationFramePeriodMs, FrameMode.SingleCapture, null, fppnCalibrationIntegrationTimeUs, 0);
            distanceFrames = Bta.getFrames(bww, 100, 30000);
            distanceFrames = Frame.retain(bww, distanceFrames, ChannelId.Distance);
            distanceFrame = Frame.getAverageFrames(bww, distanceFrames, sensorAvgFrameCount, "#fppncalib1");
            avgPixel = Check.pixelAverage(bww, distanceFrame, 1, double.PositiveInfinity, 0, "#fppncalib2");
            double fppnMod = distanceFrame.channels[0].modulationFrequency;
            // 149896229 is half the speed of light in m/s. Dividing by the frequency gives the
            // unambiguous range, and dividing again by 65535 gives metres per raw count. For
            // example, at 20 MHz the range is 7.49 m, about 0.114 mm per count. Millimetre
            // channels scale this by 1000, and any other unit fails the test.
            double multiplicationFactor = 149896229d / fppnMod / ushort.MaxValue;
            if (distanceFrame.channels[0].unit == Unit.Meter) { }
            else if (distanceFrame.channels[0].unit == Unit.Millimeter) {
                multiplicationFactor *= 1000;
            } else {
                throw new TestFailedException("Channel has unsupported unit");
            }
            // Dividing by that factor turns distances into raw 16-bit counts before the table is
            // built.
            distanceFrame = new LorvedorFrame(distanceFrame, new LorvedorChannel[] { distanceFrame.channels[0].divideBy(multiplicationFactor) });
            // Each entry is max minus pixel, so the farthest pixel gets 0 and every other pixel a
            // positive count. The mirrored little-endian layout matches the FPN table, and the
            // result overwrites the FPN bytes in the shared buffer.
            double maxPixel = distanceFrame.channels[0].max;

            for (int y = 0; y < distanceFrame.channels[0].yRes; y++) {
                for (int x = 0; x < distanceFrame.channels[0].xRes; x++) {
                    short pixel = (short)(maxPixel - distanceFrame.channels[0].data[x + y * distanceFrame.channels[0].xRes]);
                    bytes[2 * (distanceFrame.channels[0].xRes - x - 1 + y * distanceFrame.channels[0].xRes)] = (byte)(pixel & 0xFF);
                    bytes[2 * (distanceFrame.channels[0].xRes - x - 1 + y * distanceFrame.channels[0].xRes) + 1] = (byte)((pixel >> 8) & 0xFF);
                }
            }
            File.writeAllBytes(bww, bytes, "fppn.dat");
            Bta.flashUpdate(bww, FlashTarget.FactoryFppn, bytes);

            Log.beginAction(bww, "Reset device");//for loading new flash values
            resetTimTester(bww);
            Bta.connect(bww);
            // After the reset the modulation frequency is set again, before the end register
            // check.
            Bta.setBasics(bww, modFreq: modulationFrequency);
            Check.registersMaskedValue(bww, Key.RegCheckEndAddresses, Key.RegCheckEndMasks, Key.RegCheckEndValuesRaw, "#regcheckend");

            Log.beginAction(bww, "Verify FPN");
            Bta.writeRegister(bww, "0x0030", 0x19, false);
            // FPN verification uses the FPN timing and the 0x19/0x1b bracket, without channel
            // filtering. Each pixel must be within FpnCalibrationMaxError of the configured
            // desired value.
            Bta.setBasics(bww, fpnCalibrationFramePeriodMs, FrameMode.CalibrationFppn, null, fpnCalibrationIntegrationTimeUs, 0);
            List<LorvedorFrame> fpnVerificationFrames = Bta.getFrames(bww);
            Bta.writeRegister(bww, "0x0030", 0x1b, false);
            LorvedorFrame fpnVerficationFrame = Frame.getAverageFrames(bww, fpnVerificationFrames, 0, "#fpncheck1");
            Check.pixelAverage(bww, fpnVerficationFrame, 1, double.PositiveInfinity, 0, "#fpncheck2");
            Check.pixelValues(bww, fpnVerficationFrame, fpnCalibrationDesiredValue, fpnCalibrationMaxError, 0, "#fpncheck3");

            Log.beginAction(bww, "Verify FPPN");
            Bta.setBasics(bww, fppnCalibrationFramePeriodMs, FrameMode.SingleCapture, null, fppnCalibrationIntegrationTimeUs, 0);
            distanceFrames = Bta.getFrames(bww);
            distanceFrames = Frame.retain(bww, distanceFrames, ChannelId.Distance);
            distanceFrame = Frame.getAverageFrames(bww, distanceFrames, sensorAvgFrameCount, "#fppncheck1");
            avgPixel = Check.pixelAverage(bww, distanceFrame, 1, double.PositiveInfinity, 0, "#fppncheck2");
            // Every pixel must be within the configured distance-pixel error of the measured
            // average, showing the flashed FPPN table flattened the frame.
            Check.pixelValues(bww, distanceFrame, avgPixel, fppnCalibrationMaxError, 0, "#fppncheck3");

            File.saveBltstream(bww, 1, "finished.bltstream");
        }

        /// <summary>
        /// Runs after the job whether or not it failed. It disconnects, then writes the same F0
        /// pattern that starts resetTimTester, which ends in 0.
        /// </summary>
        private static void cleanUpStation1(BatchWorkerWindow bww, Exception jobException) {
            Bta.disconnect(bww);
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 0 });
        }

        /// <summary>
        /// Writes F0 with the last element 0, waits 3 s, then writes it with 1. Callers that talk
        /// to the device afterwards call Bta.connect again.
        /// </summary>
        private static void resetTimTester(BatchWorkerWindow bww) {
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 0 });
            Thread.Sleep(3000);
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 1 });
        }

        /// <summary>
        /// Station 2 form. With a debugger attached, the number box is prefilled with 001731;
        /// otherwise it starts empty.
        /// </summary>
        internal static void showGuiStation2(BatchWorkerWindow bww) {
            Gui.addTextBox(bww, Key.InProductionNumber, "Sequential number (last 6 digits of S/N)",
                Debugger.IsAttached ? "001731" : null);
            Gui.addLabel(bww, "- TIM-UP-19k-S3 USB: Put the sensor for focusing on the open sley");
            Gui.addLabel(bww, "- Argos3D - P100 : Put the already focused sensor in the box and close it");
            Gui.addLabel(bww, "- Enable power supply");
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation2, cleanUpStation2);
        }


        /// <summary>
        /// Also passes 1..999999 to Executor.jobStart but does not call Check.minMax. The start
        /// register check runs before focus; the amplitude test must pass before the offset is
        /// calculated; and the offset is set before the register map is written to NVM and read
        /// back to finished.bltreg.
        /// </summary>
        private static void executeStation2(BatchWorkerWindow bww) {
            string inputDir = Config.getInput<string>(bww, Key.InputDir);
            int sequentialNum = Config.getInput<int>(bww, Key.InProductionNumber);
            string logDir = Config.getInput<string>(bww, Key.LogDirStation1);
            Executor.jobStart(bww, inputDir, sequentialNum, "station2", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            //register check
            List<int> regCheckStartAddresses = Config.getInputList<int>(bww, Key.RegCheckStartAddresses);
            List<ulong> regCheckStartMasks = Config.getInputList<ulong>(bww, Key.RegCheckStartMasks);
            List<ulong> regCheckStartValuesRaw = Config.getInputList<ulong>(bww, Key.RegCheckStartValuesRaw);
            // The start register lists must be parallel, as with the end lists.
            Check.equal(bww, regCheckStartAddresses.Count, regCheckStartMasks.Count, "RegisterCheckStartAddressCount=" + regCheckStartAddresses.Count + " != RegisterCheckStartMaskCount=" + regCheckStartMasks.Count);
            Check.equal(bww, regCheckStartAddresses.Count, regCheckStartValuesRaw.Count, "RegisterCheckStartAddressCount=" + regCheckStartAddresses.Count + " != RegisterCheckStartValueRawCount=" + regCheckStartValuesRaw.Count);
            //sensor test
            List<uint> modulationFrequencies = Config.getInputList<uint>(bww, Key.ModulationFrequency);
            Check.equal(bww, modulationFrequencies.Count, 1, "ModulationFrequencyCount=" + modulationFrequencies.Count + " != 1");
            uint modulationFrequency = modulationFrequencies[0];
            uint sensorIntegrationTimeUs = Config.getInput<uint>(bww, Key.SensorIntegrationTimeUs);
            float sensorFramePeriodMs = Config.getInput<float>(bww, Key.SensorFramePeriodMs);
            double sensorMinAmplitude = Config.getInput<double>(bww, Key.SensorMinAmplitude);
            double sensorMaxAmplitude = Config.getInput<double>(bww, Key.SensorMaxAmplitude);
            double sensorMaxAmplitudeDeviation = Config.getInput<double>(bww, Key.SensorMaxAmplitudeDeviation);
            //offset calibration
            List<uint> offsetCalibrationIntegrationTimeUs = Config.getInputList<uint>(bww, Key.OffsetCalibrationIntegrationTimeUs);
            Check.equal(bww, modulationFrequencies.Count, 1, "ModulationFrequencyCount=" + modulationFrequencies.Count + " != 1");
            // Only the first configured offset integration time is used, for the calibration and
            // for the later check.
            uint offsetCalibrationIntegrationTimeUsFirst = offsetCalibrationIntegrationTimeUs[0];
            float offsetCalibrationFramePeriodMs = Config.getInput<float>(bww, Key.OffsetCalibrationFramePeriodMs);
            uint offsetCalibrationDesiredOffsetGrayscale = Config.getInput<uint>(bww, Key.OffsetCalibrationDesiredOffsetGrayscale);
            double offsetCalibrationDesiredOffsetGrayscaleMaxError = Config.getInput<double>(bww, Key.OffsetCalibrationDesiredOffsetGrayscaleMaxError);
            //event operations
            int sensorAvgFrameCount = Config.getInput<int>(bww, Key.SensorAvgFrameCount);
            string registerMapEndFile = Config.getInput<string>(bww, Key.RegMapEndFile);
            // The end register map file is checked up front so a missing file fails before the
            // device is touched.
            Check.fileExists(bww, registerMapEndFile);
            //register check
            List<int> regCheckEndAddresses = Config.getInputList<int>(bww, Key.RegCheckEndAddresses);
            List<ulong> regCheckEndMasks = Config.getInputList<ulong>(bww, Key.RegCheckEndMasks);
            List<ulong> regCheckEndValuesRaw = Config.getInputList<ulong>(bww, Key.RegCheckEndValuesRaw);
            Check.equal(bww, regCheckEndAddresses.Count, regCheckEndMasks.Count, "RegisterCheckEndAddressCount=" + regCheckEndAddresses.Count + " != RegisterCheckEndMaskCount=" + regCheckEndMasks.Count);
            Check.equal(bww, regCheckEndAddresses.Count, regCheckEndValuesRaw.Count, "RegisterCheckEndAddressCount=" + regCheckEndAddresses.Count + " != RegisterCheckEndValueRawCount=" + regCheckEndValuesRaw.Count);
            //final settings
            uint endIntegrationTimeUs = Config.getInput<uint>(bww, Key.EndIntegrationTimeUs);
            float endFramePeriodMs = Config.getInput<float>(bww, Key.EndFramePeriodMs);

            // Same E0 and F0 patterns as the station 1 flashing setup, leaving the tester in its
            // post-reset state.
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackE0, new double[] { 0, 1, 0, 0 });
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 1 });

            // Connects with a stream open and a device reset, so the start register check sees the
            // values after a restart.
            Bta.connect(bww, openBltstream: true, resetDevice: true);
            Check.registersMaskedValue(bww, Key.RegCheckStartAddresses, Key.RegCheckStartMasks, Key.RegCheckStartValuesRaw, "#regcheckstart");
            Bta.setBasics(bww, modFreq: modulationFrequency);

            // When the mocking key is set, focusing is skipped and the four focus keys are only
            // passed to Config.mockUsage.
            if (!Config.b(Key.MockingJob6adjustFocus, bww)) {
                Operations.adjustFocus(bww, ChannelId.Amplitude, Key.FocusOperationOffsetMin,
                    Key.FocusOperationOffsetMax, Key.FocusOperationStepSize, Key.FocusOperationDepthOfFocus, "#focusTof");
            } else {
                Config.mockUsage(bww, Key.FocusOperationOffsetMin);
                Config.mockUsage(bww, Key.FocusOperationOffsetMax);
                Config.mockUsage(bww, Key.FocusOperationStepSize);
                Config.mockUsage(bww, Key.FocusOperationDepthOfFocus);
            }

            Gui.showMessage(bww, "- Push the tray in" + Utils.nl + "- Close the box", MessageBoxButton.OK);

            Log.beginAction(bww, "Sensor test");
            Bta.setBasics(bww, sensorFramePeriodMs, FrameMode.SingleCapture, null, sensorIntegrationTimeUs, 0);
            // Repeats until both amplitude checks pass. Only TestFailedException triggers a repeat
            // after the operator prompt; other exceptions end the job.
            for (; ; ) {
                List<LorvedorFrame> frames = Bta.getFrames(bww, 15, 3000);
                frames = Frame.retain(bww, frames, ChannelId.Amplitude);//only amplitude frames
                frames = Frame.cutToRoi(bww, frames, 2, 2);
                LorvedorFrame frame = Frame.getAverageFrames(bww, frames, 0, "#sensortestamp1");
                try {
                    // For example, min 1000 and max 3000 give a target of 2000 and a tolerance of
                    // 2000 / 4000 * 100 = 50 %, so the average may range exactly over 1000..3000.
                    double avgPixel = Check.pixelAverage(bww, frame, (sensorMinAmplitude + sensorMaxAmplitude) / 2, (sensorMaxAmplitude - sensorMinAmplitude) / (sensorMaxAmplitude + sensorMinAmplitude) * 100, 0, "#sensortestamp2");
                    Check.pixelValues(bww, frame, avgPixel, sensorMaxAmplitudeDeviation, 0, "#sensortestamp3");
                } catch (TestFailedException) {
                    Gui.showMessage(bww, "The amplitude is not right. The camera might be in a bad position. Confirm in order to repeat the amplitude test.", MessageBoxButton.OKCancel);
                    continue;
                }
                break;
            }

            Log.beginAction(bww, "Offset calibration");
            Bta.setBasics(bww, offsetCalibrationFramePeriodMs, FrameMode.SingleCapture, null, offsetCalibrationIntegrationTimeUsFirst, 0);
            List<LorvedorFrame> frames2 = Bta.getFrames(bww, 100, 30000);
            frames2 = Frame.cutToRoi(bww, frames2, 2, 2);//we want a bigger smaller target to minimize the influence of a tilted wall
            // Element 1 must lie in 500..9000, and element 0 feeds the offset.
            double[] avgOffsetAmplitude = Frame.getAverageFramesPixels(bww, frames2, "#offsetcalib1");
            Check.minMax(bww, avgOffsetAmplitude[1], 500, 9000, "Offset calibration: Amplitude out of acceptable range");
            // For example, a desired value of 1000 and an average of 987.4 give Math.Round(12.6) =
            // 13. Math.Round rounds a .5 to the even neighbour, so 12.5 gives 12.
            float newOffset = (float)Math.Round(offsetCalibrationDesiredOffsetGrayscale - avgOffsetAmplitude[0]);
            Log.beginAction(bww, "#offsetcalib2 Offset calculates as " + offsetCalibrationDesiredOffsetGrayscale.ToString("G5") + " - " +
                avgOffsetAmplitude[0].ToString("G5") + " = " + newOffset.ToString("G5"));
            Log.appendOk(bww);
            // Only the offset is changed; the other basics are left as they are.
            Bta.setBasics(bww, offset: newOffset);

            Log.beginAction(bww, "Write register map 'end'");
            Bta.registersFromFileToDevice(bww, registerMapEndFile);

            //wait 5s
            Log.beginAction(bww, "Wait just for fun");
            Thread.Sleep(5000);
            //freeze registers
            Log.beginAction(bww, "Write registers to NVM");
            // Reconnects with a device reset before writing the register map to NVM.
            Bta.connect(bww, resetDevice: true);
            Bta.writeRegMapToNvm(bww);

            Log.beginAction(bww, "Reset device");
            // Power-cycles through resetTimTester and reconnects, so the following reads come from
            // the restarted device; the modulation frequency is then set again.
            resetTimTester(bww);
            Bta.connect(bww);
            Bta.setBasics(bww, modFreq: modulationFrequency);

            Log.beginAction(bww, "Write registers to bltreg file");
            // FreezeRegisters is set to 1 while the registers are copied to finished.bltreg, then
            // set back to 0. Neither write throws on failure.
            LorvedorRegister r = Bta.readRegister(bww, LorvedorRegisterName.FreezeRegisters.ToString());
            r.value = 1;
            Bta.writeRegister(bww, r, false);
            Bta.registersFromDeviceToFile(bww, "finished.bltreg");
            r.value = 0;
            Bta.writeRegister(bww, r, false);

            Log.beginAction(bww, "Check offset calibration");
            // Distance frames at the offset settings are cut to the ROI and averaged; the result
            // is logged under #offsetcheck1, and the end register check follows.
            Bta.setBasics(bww, offsetCalibrationFramePeriodMs, FrameMode.SingleCapture, null, offsetCalibrationIntegrationTimeUsFirst);
            List<LorvedorFrame> frames3 = Bta.getFrames(bww);
            frames3 = Frame.retain(bww, frames3, ChannelId.Distance);
            frames3 = Frame.cutToRoi(bww, frames3, 2, 2);//we want a bigger smaller target to minimize the influence of a tilted wall
            LorvedorFrame frame3 = Frame.getAverageFrames(bww, frames3, sensorAvgFrameCount, "#offsetcheck1");
            Check.registersMaskedValue(bww, Key.RegCheckEndAddresses, Key.RegCheckEndMasks, Key.RegCheckEndValuesRaw, "#regcheckend");

            // The end frame period and integration time are left on the device when the job
            // finishes.
            Bta.setBasics(bww, endFramePeriodMs, FrameMode.SingleCapture, null, endIntegrationTimeUs);

            File.saveBltstream(bww, 1, "finished.bltstream");
            SensorTest.visualInspection(bww);
        }

        /// <summary>
        /// Same as cleanUpStation1: disconnect, then the F0 pattern ending in 0.
        /// </summary>
        private static void cleanUpStation2(BatchWorkerWindow bww, Exception jobException) {
            Bta.disconnect(bww);
            Bta.writeRegister(bww, LorvedorRegisterName.LabJackF0, new double[] { 0, 1, 0, 0 });
        }
    }
}
