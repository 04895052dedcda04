/*
 * Runs station 3 of the device's production, plus manual power and label helpers, from buttons in
 * a batch worker window. executeStation3 checks the scanned job papers against the configuration,
 * then takes the camera through connection, MAC readout, sequence number assignment, an optional
 * label, flashing, current measurement, device-info writing, functional tests, offset calibration
 * with verification, and an optical test. The actions that drive LabJack outputs call
 * registerLabjackPins first, so each pin is bound to its register before it is written.
 * cleanUpStation3 is handed in with the Start action; it powers the device down and disconnects.
 */
using JalveTia;
using static JalveTia.Extras;
using Db2_Interface;
using System;
using System.Linq;
using System.Windows;
using static JalveTia.Utils;
using static TelbeNix.Gui;
using static TelbeNix.Db;
using static TelbeNix.Config;
using static TelbeNix.LabJack;
using static TelbeNix.Check;
using static TelbeNix.Calibrate;
using static TelbeNix.Log;
using static TelbeNix.Printer;
using static TelbeNix.Bta;
using static TelbeNix.Executor;

namespace TelbeNix
{
  /// <summary>
  /// Automated production of the Argos3D P2xx device.
  /// </summary>
  static class JobArgos3dP2xx {
    /// <summary>
    /// Adds the operator hint and four buttons. Only Start has a hotkey (F5), and only Start is
    /// given a cleanup callback alongside its action.
    /// </summary>
    internal static void showGuiStation3(BatchWorkerWindow bww) {
      addLabel(bww, "- Press start");
      addExecutor(bww, "Turn on device", System.Windows.Input.Key.None, turnOnDevice);
      addExecutor(bww, "Turn off device", System.Windows.Input.Key.None, turnOffDevice);
      addExecutor(bww, "Print a label", System.Windows.Input.Key.None, printLabel);
      addExecutor(bww, "Start", System.Windows.Input.Key.F5, executeStation3, cleanUpStation3);
    }

    /// <summary>
    /// Binds each Pin used by this job to a LabJack register name. turnOnDevice, turnOffDevice and
    /// executeStation3 call it before writing any pin.
    /// </summary>
    static void registerLabjackPins(BatchWorkerWindow bww) {
      registerPin(bww, Pin.OutPowerDeviceCommon, LorvedorRegisterName.IMX_LEFT_OUT_ENABLE_EDGE_Rising);
      registerPin(bww, Pin.OutRangeConfig0CurrentMeasurement, LorvedorRegisterName.DAC1_BIN_STUFE);
      registerPin(bww, Pin.OutRangeConfig1CurrentMeasurement, LorvedorRegisterName.MOD_DRV_T_V1_REG);
      registerPin(bww, Pin.OutRangeConfig2CurrentMeasurement, LorvedorRegisterName.MOD_DRV_V_R);
      registerPin(bww, Pin.OutResetCurrentMeasurementPeak, LorvedorRegisterName.IMX_FRAME_TO);
      registerPin(bww, Pin.MeasureDeviceCurrentPeak, LorvedorRegisterName.IMX_FRAME_HDR);
      registerPin(bww, Pin.MeasureDeviceCurrent, LorvedorRegisterName.IMX_FRAME_HEIGHT);
      registerPin(bww, Pin.OutFrameTriggerIn, LorvedorRegisterName.IMX_FRAME_TRIGGER);
      registerPin(bww, Pin.InGpOutput1, LorvedorRegisterName.IMX_GP_IN);
      registerPin(bww, Pin.OutGpInput1, LorvedorRegisterName.IMX_GP_OUT);
    }

    /// <summary>
    /// Registers the pins, drives the common power pin high and logs the write. Then it calls
    /// mockUsageAll, because this manual action reads none of the job's configuration keys.
    /// </summary>
    static void turnOnDevice(BatchWorkerWindow bww) {
      registerLabjackPins(bww);
      writeDigital(bww, Pin.OutPowerDeviceCommon, true, LogEn.On);
      mockUsageAll(bww);
    }

    /// <summary>
    /// Mirrors turnOnDevice but drives the common power pin low.
    /// </summary>
    static void turnOffDevice(BatchWorkerWindow bww) {
      registerLabjackPins(bww);
      writeDigital(bww, Pin.OutPowerDeviceCommon, false, LogEn.On);
      mockUsageAll(bww);
    }

    /// <summary>
    /// Prints a label without flashing or testing. It scans the 'Begleitzettel', checks its PON and
    /// revision against the configuration, and scans the camera serial. It then looks up the
    /// sequence number and MAC for that serial, records the job start under "station1" and prints.
    /// </summary>
    static void printLabel(BatchWorkerWindow bww) {
      var bom = getQrCode(bww, "Please scan the 'Begleitzettel'", Db2Interface.isJalrovikGesamtArtikelnummer);
      var pon = getPonAndDeviceRevision(bww, bom, out string dr);
      // Check.equal compares the scanned value with the configured one and reports the given
      // message when they differ.
      Check.equal(bww, pon, Config.s(Key.Pon, bww), "This batch job is not compatible with the PON scanned from 'Begleitzettel'");
      Check.equal(bww, dr, Config.s(Key.REV, bww), "This batch job is not compatible with the device revision scanned from 'Begleitzettel'");

      string snr = getQrCode(bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr);
      int seqNr;
      // pon is passed by ref, so the lookup may replace the scanned PON before it reaches jobStart
      // and the label.
      getSerialNrAndMac(bww, snr, ref pon, out seqNr, out string mac);

      jobStart(bww, pon, seqNr, "station1");
      printCameraLabel(bww, snr, pon, seqNr, mac);
      mockUsageAll(bww);
    }

    static void executeStation3(BatchWorkerWindow bww) {
      registerLabjackPins(bww);
      // Forces the device off before the first connect, so the connection attempts begin from an
      // unpowered device.
      writeDigital(bww, Pin.OutPowerDeviceCommon, false, LogEn.On);
      string bom = getQrCode(bww, "Please scan the 'Begleitzettel'", Db2Interface.isJalrovikGesamtArtikelnummer);
      string pon = getPonAndDeviceRevision(bww, bom, out string dr);
      Check.equal(bww, pon, Config.s(Key.Pon, bww), "This batch job is not compatible with the PON scanned from 'Begleitzettel'");
      Check.equal(bww, dr, Config.s(Key.REV, bww), "This batch job is not compatible with the device revision scanned from 'Begleitzettel'");

      // Produced device identifier
      string snr = getQrCode(bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr);
      // Flash the device
      {
        showMessage(bww, "- Connect camera");
        // This first connect uses Pin.None and 40 attempts, and it is the only one here that also
        // checks the serial link. The MAC read below needs this connection.
        connect(bww, Pin.None, v: 0, pinCurrMeasActive: Pin.OutPowerDeviceCommon, currMeasActiveState: 0, attempts: 40, checkGvdd: true, checkSerial: true, Config.dt(Key.DeviceInTest, bww));

        Log.beginAction(bww, "Reading out MAC address");
        string mac = macToString(getDeviceInfo(bww, LogEn.Off).deviceMacAddr);
        var macInt = parseMac(mac);
        Log.appendResult(bww, mac);

        // Assigns a sequence number to this serial and stores the MAC with it. If it returns
        // false, the operator chooses whether to print a label; otherwise a label is always
        // printed.
        bool nextNrFound = generateSequentialNrAndInsertMac(bww, snr, pon, out int seqNr, mac);
        jobStart(bww, pon, seqNr, "station3");
        bool printLabel = true;
        if (!nextNrFound) {
          var mbr = showMessage(bww, "- Do you want to print a new label?", MessageBoxButton.YesNo);
          printLabel = mbr == MessageBoxResult.Yes;
        }
        // Nothing on either branch reads these keys, so they are marked as used on both.
        mockUsage(bww, Key.CatchPsi);
        mockUsage(bww, Key.CatchFrame);
        // Both branches give the same box instructions. Only the printing branch adds the step to
        // stick on the label.
        if (printLabel) {
          printCameraLabel(bww, snr, pon, seqNr, mac);
          showMessage(bww, "- Stick the printed label on the camera" + nl +
          "- Place the camera in the box on the sley" + nl +
          "- Push the slay in" + nl +
          "- Close the box");
        }
        else {
          // No label is printed here, so the label, printer, product, revision and power supply
          // keys are marked as used without being read.
          mockUsage(bww, Key.FilenameLabel);
          mockUsage(bww, Key.PrinterName);
          mockUsage(bww, Key.ProductName);
          mockUsage(bww, Key.DeviceRevision);
          mockUsage(bww, Key.PowerSupply1);
          mockUsage(bww, Key.PowerSupply2);
          showMessage(bww, "- Place the camera in the box on the sley" + nl +
          "- Push the slay in" + nl +
          "- Close the box");
        }
        flashUpdateFactoryConfigBf537(bww); // flash factory config before device info is known, because later the device is disconnected and bltsensorreset needed
        runBootloader(bww);
        flashUpdate(bww, FlashTarget.All, Config.s(Key.RemoteFlashBinary, bww));

        // for the following measurements, the optical shield must be closed:
        writeDigital(bww, Pin.OutRangeConfig0CurrentMeasurement, true, LogEn.On);
        // Sets the current-measurement range pins to high, high, low. It then pulses the peak
        // reset so the next peak reading covers only the power-up that follows.
        writeDigital(bww, Pin.OutRangeConfig1CurrentMeasurement, true, LogEn.On);
        writeDigital(bww, Pin.OutRangeConfig2CurrentMeasurement, false, LogEn.On);
        toggleOnOff(bww, Pin.OutResetCurrentMeasurementPeak, LogEn.On);

        connect(bww, Pin.OutPowerDeviceCommon, v: 0, pinCurrMeasActive: Pin.OutPowerDeviceCommon, currMeasActiveState: 0, attempts: 60, checkGvdd: false, checkSerial: false);
        // Converts an ADC reading to milliamps with a linear fit. For example, a reading of 1.0
        // gives 2.3368050509 + 0.0659008836 ≈ 2.403 mA.
        Func<double, double> adcStepScaling1 = (x) => { return 2.3368050509 * x + 0.0659008836; }; // scaling factor meas current
        readAnalog(bww, Pin.MeasureDeviceCurrentPeak, adcStepScaling1, LogEn.On, csvTag: "#InrushCurrent"); // inrush current unit is mA

        // Writes the PON, sequence number, MAC and revision into the device. The following connect
        // passes the same identity values.
        flashDeviceInfo(bww, Config.dt(Key.DeviceInTest, bww), pon, seqNr, mac, dr);

        // startup
        connect(bww, Pin.OutPowerDeviceCommon, v: 0, pinCurrMeasActive: Pin.OutPowerDeviceCommon, currMeasActiveState: 0, attempts: 60, checkGvdd: false, checkSerial: false, Config.dt(Key.DeviceInTest, bww), pon, seqNr, null, mac);
        Check.errorFlags(bww, FrameMode.CurrentConfig);
        // Sets a 10 Hz image frequency for the current measurement. It then resets the peak and
        // records the average current and the peak current to the CSV before switching to 40 Hz.
        setBasics(bww, imgFrequency: 10, null, null, 5000);
        toggleOnOff(bww, Pin.OutResetCurrentMeasurementPeak, LogEn.On);
        analogToCsv(bww, Pin.MeasureDeviceCurrent, adcStepScaling1, 1.0);
        readAnalog(bww, Pin.MeasureDeviceCurrentPeak, adcStepScaling1, LogEn.On, csvTag: "#PeakCurrent");
        setBasics(bww, imgFrequency: 40, null, null, 500);

        // functional tests
        Check.registersInRange(bww, "#regcheck0");
        // Functional I/O tests run at the 40 Hz setting chosen just above.
        testDigitalInput1(bww, "In2");
        testDigitalOutput1(bww);
        testTriggerIn(bww);

        // calibration & setting of device infos
        connect(bww, Pin.OutPowerDeviceCommon, v: 0, pinCurrMeasActive: Pin.OutPowerDeviceCommon, currMeasActiveState: 0, attempts: 60, checkGvdd: true, checkSerial: false);
        // Loads the register file named in the configuration, runs the offset calibration command
        // and stores the factory config in flash. The reconnect below makes verification run on a
        // freshly established connection.
        registersFromFileToDevice(bww, Config.s(Key.ConfigFlashIntern, bww));
        offsetViaCalibCommand(bww);
        writeFactoryConfigToFlash(bww);
        // Verify the offset calibration
        connect(bww, Pin.OutPowerDeviceCommon, v: 0, pinCurrMeasActive: Pin.OutPowerDeviceCommon, currMeasActiveState: 0, attempts: 60, checkGvdd: true, checkSerial: false);
        verifyOffset(bww);
        Check.registersMaskedValue(bww, Key.MaskValue, Key.RegToMask, Key.MskRegResultCoding, "#regcheckend");
        verifyZbyXY(bww);

        // Optical test
        showMessage(bww, "- Put the concealing tool on the front" + nl + "- Press Ok");
        // Runs after the operator confirms that the concealing tool is on the front.
        SensorTest.lightProof(bww);
      }
    }
    /// <summary>
    /// Drives the common power pin low and disconnects.
    /// </summary>
    static void cleanUpStation3(BatchWorkerWindow bww, Exception jobException) {
      writeDigital(bww, Pin.OutPowerDeviceCommon, false, LogEn.On);
      disconnect(bww);
    }

  }
}
