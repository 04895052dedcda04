/*
 * Drives two production stations for a camera module through a batch worker window, where each
 * showGui method registers buttons whose handlers all receive the same BatchWorkerWindow. Station
 * 1 powers the tester and TIM through LabJack outputs and flashes CPLD and Blackfin through
 * external programmer processes. It then connects via Bta to flash firmware, factory data and
 * register settings before running sensor tests and FPN/FPPN calibration. Station 2 connects
 * without LabJack pins, focuses the lens, calibrates and verifies offsets, and saves a stream. In
 * station 1, the manual power buttons and the Start handler re-register the pin map before writing
 * pins, and that registration also drives four outputs low.
 */
using JalveTia;
using Db2_Interface;
using Label_Printer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace TelbeNix
{
    static class Job19kS3Eth
    {
        /// <summary>
        /// Start (F5) is the only executor given a cleanup handler; the five manual buttons each
        /// run a single step and have no key.
        /// </summary>
        internal static void showGuiStation1(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Turn on tester", Key.None, turnOnTester);
            Gui.addExecutor(bww, "Turn off tester", Key.None, turnOffTester);
            Gui.addExecutor(bww, "Turn on TIM", Key.None, turnOnTim);
            Gui.addExecutor(bww, "Turn off TIM", Key.None, turnOffTim);
            Gui.addExecutor(bww, "Print a label", Key.None, printLabel);
            Gui.addExecutor(bww, "Start", Key.F5, executeStation1, cleanUpStation1);
        }

        /// <summary>
        /// Maps each logical LabJack.Pin to an F or E register, then sets the reset, factory-reset
        /// and two trigger outputs to false, so every caller starts with those four lines low; the
        /// power, peak-reset and measurement pins are not written here.
        /// </summary>
        private static void registerLabjackPins(BatchWorkerWindow bww)
        {
            LabJack.registerPin(bww, LabJack.Pin.OutPowerTester, LorvedorRegisterName.LabJackF0);
            LabJack.registerPin(bww, LabJack.Pin.OutResetCmImx, LorvedorRegisterName.LabJackF1);
            // The extra function given for the TIM power-enable pin returns the negation of its
            // argument, so only this pin is registered with an inverted boolean mapping.
            LabJack.registerPin(bww, LabJack.Pin.OutPowerEnableTim, LorvedorRegisterName.LabJackF2, (bool a) => { return !a; });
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
        /// Manual step: registers the pins, switches the tester output on, then calls
        /// Config.mockUsageAll; the three handlers below follow the same pattern for the other
        /// power states.
        /// </summary>
        private static void turnOnTester(BatchWorkerWindow bww)
        {
            registerLabjackPins(bww);

            LabJack.writeDigital(bww, LabJack.Pin.OutPowerTester, true);

            Config.mockUsageAll(bww);
        }

        private static void turnOffTester(BatchWorkerWindow bww)
        {
            registerLabjackPins(bww);

            LabJack.writeDigital(bww, LabJack.Pin.OutPowerTester, false);

            Config.mockUsageAll(bww);
        }
                
        private static void turnOnTim(BatchWorkerWindow bww)
        {
            registerLabjackPins(bww);

            LabJack.writeDigital(bww, LabJack.Pin.OutPowerEnableTim, true);

            Config.mockUsageAll(bww);
        }

        private static void turnOffTim(BatchWorkerWindow bww)
        {
            registerLabjackPins(bww);

            LabJack.writeDigital(bww, LabJack.Pin.OutPowerEnableTim, false);

            Config.mockUsageAll(bww);
        }

        /// <summary>
        /// Scans two QR codes, checks the job sheet against the configured PON and device revision,
        /// then looks up the serial number and MAC from the camera code and prints a module label.
        /// It writes no LabJack pins, so it does not register them.
        /// </summary>
        private static void printLabel(BatchWorkerWindow bww)
        {
            string str;
            int sqnr;
            string mac;
            string pon;
            string devicerevision;

            // Db2Interface.isJalrovikGesamtArtikelnummer is handed to getQrCode to validate the
            // scan, and the accepted text is what getPonAndDeviceRevision parses.
            str = Gui.getQrCode(bww, "Please scan the 'Begleitzettel'", Db2Interface.isJalrovikGesamtArtikelnummer);
            pon = Db.getPonAndDeviceRevision(bww, str, out devicerevision);
            // These two checks compare the values read from the sheet with the job's Pon and
            // DeviceRevision settings, before the camera is scanned.
            Check.equal(bww, pon, Config.s(Extras.Key.Pon, bww), "This batch job is not compatible with the PON scanned from 'Begleitzettel'");
            Check.equal(bww, devicerevision, Config.s(Extras.Key.DeviceRevision, bww), "This batch job is not compatible with the device revision scanned from 'Begleitzettel'");

            str = Gui.getQrCode(bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr);
            // pon is passed by ref, so the lookup from the camera code may replace the PON that
            // was just checked; jobStart and the label use whatever value this call leaves.
            Db.getSerialNrAndMac(bww, str, ref pon, out sqnr, out mac);
            // Starts the job record with the same station name and numeric arguments as
            // executeStation1.
            Executor.jobStart(bww, pon, sqnr, "station1", 1, 999999);

            Printer.printModuleLabel(bww, pon, sqnr);

            Config.mockUsageAll(bww);
        }

        /// <summary>
        /// Full station-1 run. Both power outputs are switched off first, and power comes back only
        /// after the operator has answered the placement prompt. cleanUpStation1, which takes the
        /// job's exception, switches both outputs off again at the end.
        /// </summary>
        private static void executeStation1(BatchWorkerWindow bww)
        {
            registerLabjackPins(bww);
            LabJack.writeDigital(bww, LabJack.Pin.OutPowerEnableTim, false);
            LabJack.writeDigital(bww, LabJack.Pin.OutPowerTester, false);

            string pon = "150-2206-1"; Config.mockUsage(bww, Extras.Key.Pon);
            int sqnr = 999999;
            bool sqnrDefined = false; 
            string snr = "";
            string mac = "AC:DE:48:00:00:85";
            string devicerevision = "1.0.0"; Config.mockUsage(bww, Extras.Key.DeviceRevision);
            Executor.jobStart(bww, pon, sqnr, "station1", 1, 999999);

            bool print = true;
            // sqnrDefined is false and is not changed before this test, so the operator is always
            // asked whether to print.
            if (!sqnrDefined)
            {
                MessageBoxResult result;
                result = Gui.showMessage(bww, "- Do you want to print a new label?", MessageBoxButton.YesNo);
                print = result == MessageBoxResult.Yes;
            }

            // Yes prints the camera label from snr, pon, sqnr and mac and adds the label step to
            // the instructions; No skips printing and passes the label, printer, product and
            // power-supply keys to mockUsage instead, and both paths then show the same placement
            // steps.
            if (print)
            {
                Printer.printCameraLabel(bww, snr, pon, sqnr, mac);

                Gui.showMessage(bww, "- Stick the printed label on the TIM" + Utils.nl +
                                     "- Place the TIM in the box on the sley" + Utils.nl +
                                     "- Close the tester's lid" + Utils.nl +
                                     "- Push the slay in" + Utils.nl +
                                     "- Close the box");
            }
            else
            {
                Config.mockUsage(bww, Extras.Key.FilenameLabel);
                Config.mockUsage(bww, Extras.Key.PrinterName);
                Config.mockUsage(bww, Extras.Key.ProductName);
                Config.mockUsage(bww, Extras.Key.PowerSupply1);
                Config.mockUsage(bww, Extras.Key.PowerSupply2);

                Gui.showMessage(bww, "- Place the TIM in the box on the sley" + Utils.nl +
                                     "- Close the tester's lid" + Utils.nl +
                                     "- Push the slay in" + Utils.nl +
                                     "- Close the box");
            }

            // Tester power comes on before TIM enable, and the 250 ms wait comes before the
            // voltage reading below.
            LabJack.writeDigital(bww, LabJack.Pin.OutPowerTester, true);

            LabJack.writeDigital(bww, LabJack.Pin.OutPowerEnableTim, true);
            Thread.Sleep(250);


            //check that tester is powered
            Check.equal(bww, 2 * LabJack.readAnalog(bww, LabJack.Pin.MeasureDeviceVoltage), 5, 5, "Tim-Tester is not powered!");
            //flash cpld
            var argumentsCpld = new StringBuilder();
            // The path is inputDirectory concatenated with the configured file name, wrapped in
            // quotes so spaces survive on the command line.
            argumentsCpld.Append("-infile \"" + bww.inputDirectory + Config.s(Extras.Key.FilePathNameFlashCpld, bww) + "\"");
            List<string> outputCpld;
            int exitCodeCpld;
            // The programmer executable comes from config; 180 is the limit given to startProcess,
            // against 1800 for the Blackfin run. Success is judged by exit code 0 alone, and the
            // whole output goes into the failure message.
            Operations.startProcess(bww, "Flashing CPLD", Config.s(Extras.Key.ProgrammierungKlRunCr, bww), argumentsCpld.ToString(), 180, out outputCpld, out exitCodeCpld);
            Check.equal(bww, exitCodeCpld, 0, "Flashing CPLD: exit code not 0. Output:" + Utils.nl + String.Join(Utils.nl, outputCpld));
            //flash blackfin
            var argumentsBf537 = new StringBuilder();
            // Builds one command line for processor ADSP-BF537 on emulator 1000 that runs info,
            // then erase-and-program of the image, then a compare against the same image file.
            argumentsBf537.Append("-proc ADSP-BF537 -emu 1000 ");
            argumentsBf537.Append("-driver \"" + bww.inputDirectory + Config.s(Extras.Key.FilePathNameFlashBlackfinDriver, bww) + "\" ");
            argumentsBf537.Append("-cmd info ");
            argumentsBf537.Append("-cmd prog -erase affected -format bin -file \"" + bww.inputDirectory + Config.s(Extras.Key.FilePathNameFlashBlackfinImage, bww) + "\"");
            // The prog part ends with a closing quote and no space, so this separator keeps it
            // apart from the compare command.
            argumentsBf537.Append(" ");
            argumentsBf537.Append("-cmd compare -format bin -file \"" + bww.inputDirectory + Config.s(Extras.Key.FilePathNameFlashBlackfinImage, bww) + "\"");
            List<string> outputBf537;
            int exitCodeBf537;
            Operations.startProcess(bww, "Flashing Blackfin", Config.s(Extras.Key.ProgrammierungBf537KlRunCr, bww), argumentsBf537.ToString(), 1800, out outputBf537, out exitCodeBf537);
            // This programmer's exit code is not checked, and success is read from its output
            // instead. The count check comes first because Last() throws on an empty list.
            Check.minMax(bww, outputBf537.Count, 1, int.MaxValue, "Flashing Blackfin seems to have failed. Output:" + Utils.nl + String.Join(Utils.nl, outputBf537));//the output should not be empty
            // Example: a last line of '... done.' passes; any other last line, including a blank
            // one, fails.
            Check.regex(bww, outputBf537.Last(), "done", "Flashing Blackfin seems to have failed. Output:" + Utils.nl + String.Join(Utils.nl, outputBf537));//last line should be '... done.'

            //connect (and upload flash config)
            Bta.connect(bww, LabJack.Pin.OutPowerTester, 0, LabJack.Pin.OutPowerTester, Config.i(Extras.Key.DeviceInitilizationTimeout, bww), 60, false);
            //jump to bootloader
            Bta.runBootloader(bww);//we need the bootloader, because we have to flash the calibration block etc.
            //flash FrmWrk
            Bta.flashUpdate(bww, FlashTarget.LorvedorTofBlackfinFrmwrk, Config.s(Extras.Key.FileNameFrmWrk, bww));
            
            // Toggles the peak-current reset before the resetting connect, so the peak read at
            // #InrushCurrent covers that connect.
            LabJack.toggleOnOff(bww, LabJack.Pin.OutResetCurrentMeasurementPeak); //reset peak current
            Bta.connect(bww, LabJack.Pin.OutPowerTester, 0, LabJack.Pin.OutPowerTester, Config.i(Extras.Key.DeviceInitilizationTimeout, bww), 60, true, false);//and reset device
            // Scales raw current readings by 1.0638297872340425, so 0.94 becomes 1.0. The same
            // function is reused for the current plot below.
            Func<double, double> currentCalibration = (double x) => { return 1.0638297872340425 * x; };
            LabJack.readAnalog(bww, LabJack.Pin.MeasureDeviceCurrentPeak, currentCalibration, LogEn.On, "#InrushCurrent");
            //flash default ir lut        
            Bta.flashUpdateFactoryConfigBf537(bww);
            //flash magic
            Bta.flashDeviceInfo(bww, Config.dt(Extras.Key.ToFHwBoard, bww), pon, sqnr, mac, devicerevision);

            //temporarily save config to ToF adapter TIM-1 block
            Bta.flashUpdate(bww, FlashTarget.PerMain, Config.s(Extras.Key.FileNameConfigDummy1, bww));
            //change comp groups
            Bta.writeRegister(bww, "TempDevBusConfig01", "Address", 30);
            Bta.writeRegister(bww, "TempDevBusConfig01", "DeviceType", 3);// DEVICE_TYPE_LASER_DRIVERCELL
            Bta.writeRegister(bww, "TempDevCompConfig01", "CompGroup", 3);
            Bta.writeRegister(bww, "TempDevCompConfig01", "Factor", 1);
            // Follows the four TempDev register writes; the resetting connect after it starts the
            // device again with board type, PON, serial and MAC before the registers are checked.
            Bta.writeRegMapToNvm(bww);
            //reset device
            Bta.connect(bww, LabJack.Pin.OutPowerTester, 0, LabJack.Pin.OutPowerTester, Config.i(Extras.Key.DeviceInitilizationTimeout, bww), 60, true, false, Config.dt(Extras.Key.ToFHwBoard, bww), pon, sqnr, null, mac);
            //check some registers
            Check.errorFlags(bww, FrameMode.Calibration);
            // Register ranges are checked under the tag #regcheck0, after the error flags in
            // calibration frame mode.
            Check.registersInRange(bww, "#regcheck0");

            // The default register map is restored before the current plot and the sensor tests,
            // which come after the comp-group writes above.
            Bta.restoreDefaultRegMap(bww);
            // Plots MeasureDeviceCurrent through the same calibration function into
            // currentMeasurment.csv.
            LabJack.plotCurrent(bww, LabJack.Pin.MeasureDeviceCurrent, currentCalibration, 1, "currentMeasurment.csv");

            // The trigger-in and loopback outputs were set low by registerLabjackPins at the start
            // of this run.
            LabJack.testTriggerIn(bww);
            LabJack.testTriggerLoopback(bww, LabJack.Pin.OutTriggerLoopback);

            SensorTest.cleanliness(bww);
            SensorTest.uniformDistance(bww);

            // FPN and then FPPN calibration; the connect after them resets the device before
            // verifyFppn runs.
            Calibrate.fpnViaCalibCommand(bww);
            Calibrate.fppnViaCalibCommand(bww);
            Bta.connect(bww, LabJack.Pin.OutPowerTester, 0, LabJack.Pin.OutPowerTester, Config.i(Extras.Key.DeviceInitilizationTimeout, bww), 60, true, false, Config.dt(Extras.Key.ToFHwBoard, bww), pon, sqnr, null, mac);
            Calibrate.verifyFppn(bww, double.NaN);

            // Final check of the FPPN frame-mode register against the configured name, mask and
            // value, tagged #regcheckend like station 2's last check.
            Check.registersMaskedValue(bww, Extras.Key.FppnFrameModeRegisterName, Extras.Key.FppnFrameModeRegisterMask, Extras.Key.FppnFrameModeRegisterValue, "#regcheckend");
        }

        /// <summary>
        /// Does not inspect jobException. It disconnects and switches the TIM off, then the tester,
        /// in the same order as the start of executeStation1. It writes the pins without
        /// registering them, so it relies on the registration done at the start of executeStation1.
        /// </summary>
        private static void cleanUpStation1(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
            LabJack.writeDigital(bww, LabJack.Pin.OutPowerEnableTim, false);
            LabJack.writeDigital(bww, LabJack.Pin.OutPowerTester, false);
        }



        /// <summary>
        /// Station 2 has one Start button and no manual power buttons, and it never writes LabJack
        /// pins.
        /// </summary>
        internal static void showGuiStation2(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "- Press start");
            Gui.addExecutor(bww, "Start", Key.F5, executeStation2, cleanUpStation2);
        }

        /// <summary>
        /// Uses the same fixed PON, serial number, MAC and revision as station 1, and starts the
        /// job under "station2".
        /// </summary>
        private static void executeStation2(BatchWorkerWindow bww)
        {
            string pon = "150-2206-1"; Config.mockUsage(bww, Extras.Key.Pon);
            int sqnr = 999999;
            string mac = "AC:DE:48:00:00:85";
            string devicerevision = "1.0.0"; Config.mockUsage(bww, Extras.Key.DeviceRevision);
            Executor.jobStart(bww, pon, sqnr, "station2", 1, 999999);

            // The board type here is parsed with getInput<DeviceType>, while station 1 reads the
            // same key through Config.dt.
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Extras.Key.ToFHwBoard);
            // Passes LabJack.Pin.None for both pin arguments, 90 where station 1 passes 60, and
            // the startup-mode list from config.
            Bta.connect(bww, LabJack.Pin.None, 0.0, LabJack.Pin.None, 0, 90, true, true, deviceType, pon, sqnr, Config.il(Extras.Key.DeviceStartupModeConfig, bww), mac, devicerevision);
            // The FPN frame-mode register is checked before focusing; the end check below uses the
            // FPPN register keys instead.
            Check.registersMaskedValue(bww, Extras.Key.FpnFrameModeRegisterName, Extras.Key.FpnFrameModeRegisterMask, Extras.Key.FpnFrameModeRegisterValue, "#regcheckstart");
            Operations.adjustFocus(bww, ChannelId.PostprocessedTof, Extras.Key.FrameRateFocus, Extras.Key.IntegrationTimeFocus, Extras.Key.SharpnessTargetTof,
                                        Extras.Key.SharpnessTargetTofFactor, "#focusTof");
            SensorTest.centricBrightness(bww);

            //stream offsets
            Bta.resetAndWaitForDevice(bww, true);
            // Offset calibration runs right after a reset. The factory config is then written to
            // flash, and the device is reset again before verifyOffset.
            Calibrate.offsetViaCalibCommand(bww);
            //write factory config
            Bta.writeFactoryConfigToFlash(bww);
            //verify offsets
            Bta.resetAndWaitForDevice(bww, true);
            Calibrate.verifyOffset(bww);

            //check registers
            Check.registersMaskedValue(bww, Extras.Key.FppnFrameModeRegisterName, Extras.Key.FppnFrameModeRegisterMask, Extras.Key.FppnFrameModeRegisterValue, "#regcheckend");

            // Saves finished.bltstream only after every check above has passed, with 1.0 passed to
            // saveBltstream.
            File.saveBltstream(bww, 1.0, "finished.bltstream");

            // Visual inspection is the last step, after the stream has been saved.
            SensorTest.visualInspection(bww);
        }

        /// <summary>
        /// Only disconnects, because station 2 switched nothing on through LabJack.
        /// </summary>
        private static void cleanUpStation2(BatchWorkerWindow bww, Exception jobException)
        {
            Bta.disconnect(bww);
        }
    }
}
