/*
 * Runs three operator-guided production stations for a camera device. Each station has a show
 * method, an execute method bound to F5 and a cleanup method that receives the job's exception.
 * Station 1 ties the scanned 'Begleitzettel' and camera code to a database serial number and MAC,
 * and prints the label. It then boots the device over a serial console to update U-Boot and
 * prepare storage, connects over Bta to flash identity data, and runs current, sensor, I/O and
 * calibration tests. Station 2 adjusts focus before the lens is glued and runs a light-proof test
 * afterwards. Station 4 drives a box with door, tray magnet and pan-tilt units through intrinsic,
 * extrinsic and offset calibration and a final register check. The class holds no fields; every
 * step receives bww, and each execute method calls Executor.jobStart with the PON and serial
 * number before parsing its remaining inputs.
 */
using System.Collections.Generic;
using JalveTia;
using NorneRex;
using TelbeNix.Properties;
using static JalveTia.Extras;
using static JalveTia.Utils;
using System.Windows;
using System.IO;
using Db2_Interface;
using Label_Printer;
using Emgu.CV.Structure;
using System.Drawing;
using System.Threading;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO.Ports;

namespace TelbeNix
{
  public static class JobArgos3dP3xx
  {
    /// <summary>
    /// Station 1 offers three manual buttons plus Start. Only Start is bound to F5 and paired with
    /// a cleanup handler, cleanUpStation1; the manual power and print actions run without one.
    /// </summary>
    public static void showGuiStation1( BatchWorkerWindow bww)
    {
      Gui.addLabel( bww, "- Press start" );
      Gui.addExecutor( bww, "Turn on device", System.Windows.Input.Key.None, turnOnDevice, null );
      Gui.addExecutor( bww, "Turn off device", System.Windows.Input.Key.None, turnOffDevice, null );
      Gui.addExecutor( bww, "Print a label", System.Windows.Input.Key.None, printLabel, null );
      Gui.addExecutor( bww, "Start", System.Windows.Input.Key.F5, executeStation1, cleanUpStation1 );
    }

    /// <summary>
    /// Binds each LabJack pin role used by station 1 to a register name. turnOnDevice,
    /// turnOffDevice and executeStation1 each call it before touching a pin, so any of these entry
    /// points works without the others having run first.
    /// </summary>
    static void registerLabjackPins( BatchWorkerWindow bww )
    {
      // executeStation4 binds several of these register names to other pin roles. For example,
      // this first name there belongs to OutPowerTrayMagnet instead of the device supply.
      LabJack.registerPin( bww, LabJack.Pin.OutPowerDeviceCommon, LorvedorRegisterName.F_111_ElnovexTofCmn_Ch0011_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutPowerDevicePoe, LorvedorRegisterName.F_100_ElnovexTofCmn_Ch0000_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig0CurrentMeasurement, LorvedorRegisterName.F_105_ElnovexTofCmn_Ch0005_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig1CurrentMeasurement, LorvedorRegisterName.F_104_ElnovexTofCmn_Ch0004_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig2CurrentMeasurement, LorvedorRegisterName.F_103_ElnovexTofCmn_Ch0003_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutResetCurrentMeasurementPeak, LorvedorRegisterName.F_106_ElnovexTofCmn_Ch0006_Wert );
      LabJack.registerPin( bww, LabJack.Pin.MeasureDeviceCurrentPeak, LorvedorRegisterName.F_107_ElnovexTofCmn_Ch0007_Wert );
      LabJack.registerPin( bww, LabJack.Pin.MeasureDeviceCurrent, LorvedorRegisterName.F_108_ElnovexTofCmn_Ch0008_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutGpInput1, LorvedorRegisterName.F_97_ElnovexTofCmn_Ch0007_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutGpInput2, LorvedorRegisterName.F_96_ElnovexTofCmn_Ch0006_Wert );
      LabJack.registerPin( bww, LabJack.Pin.InGpOutput1, LorvedorRegisterName.F_95_ElnovexTofCmn_Ch0005_Wert );
      LabJack.registerPin( bww, LabJack.Pin.InGpOutput2, LorvedorRegisterName.F_94_ElnovexTofCmn_Ch0004_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutFrameTriggerIn, LorvedorRegisterName.F_98_ElnovexTofCmn_Ch0008_Wert );
      LabJack.registerPin( bww, LabJack.Pin.CountFrameTriggerOut, LorvedorRegisterName.F_99_ElnovexTofCmn_Ch0009_Wert );
    }

    /// <summary>
    /// Manual action that switches only the common supply on and leaves the PoE pin untouched. It
    /// then marks every config input as used through mockUsageAll.
    /// </summary>
    static void turnOnDevice( BatchWorkerWindow bww )
    {
      registerLabjackPins( bww );
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDeviceCommon, true );
      Config.mockUsageAll( bww );
    }

    /// <summary>
    /// Mirror of turnOnDevice: only the common supply pin is cleared, and OutPowerDevicePoe keeps
    /// whatever state it had.
    /// </summary>
    static void turnOffDevice( BatchWorkerWindow bww )
    {
      registerLabjackPins( bww );
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDeviceCommon, false );
      Config.mockUsageAll( bww );
    }

    /// <summary>
    /// Repeats the paper and camera scans and the compatibility checks of executeStation1. Unlike
    /// that method, it looks up the serial number and MAC with getSerialNrAndMac instead of
    /// generating and inserting them, so it prints a label for a camera that already has a record.
    /// </summary>
    static void printLabel( BatchWorkerWindow bww )
    {
      // Scan Begleitzettel
      string ggnrString = Gui.getQrCode( bww,"Please scan the 'Begleitzettel'", Db2Interface.isJalrovikGesamtArtikelnummer );
      // Returns the PON and, through deviceRevision, the hardware revision for the scanned code.
      // Both must equal the job's configured JobIdentPon and Hw_Version, otherwise the Check calls
      // below report the given message.
      string ponScanned = Db.getPonAndDeviceRevision( bww, ggnrString, out string deviceRevision );

      Check.equal( bww, ponScanned, Config.s( Key.JobIdentPon, bww ),
                   "This batch job is not compatible with the PON scanned from 'Begleitzettel'" );
      Check.equal( bww, deviceRevision, Config.s( Key.Hw_Version, bww ),
                   "This batch job is not compatible with the device revision scanned from 'Begleitzettel'" );

      string serialNrString = Gui.getQrCode( bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr );
      // ponScanned is passed by ref, so the lookup can replace it. jobStart and printCameraLabel
      // below both use the value as it stands after this call.
      Db.getSerialNrAndMac( bww, serialNrString, ref ponScanned, out int serialNr, out string macString );

      string lastPonChange = Config.getInput<string>( bww, Key.Db_PonChangeDateTime );

      // Starts the job under the station name "station1" with the PON and serial number. As in
      // executeStation1, this happens before the label is printed.
      Executor.jobStart( bww, ponScanned, serialNr, "station1", 1, 999999 );

      string identString = Config.getInput<string>( bww, Key.IdentString );
      string identQrCode = Config.getInput<string>( bww, Key.IdentQrCode );
      string ubootMac = Config.getInput<string>( bww, Key.Uboot_Mac );
      string deviceMac = Config.getInput<string>( bww, Key.Device_Mac );

      Printer.printCameraLabel( bww, serialNrString, ponScanned, serialNr, macString );
      Config.mockUsageAll( bww );
    }

    /// <summary>
    /// Full station 1 run, and order matters throughout. Identity checks and config inputs come
    /// first while the device is unpowered. Next comes a serial-console stage with the device held
    /// in U-Boot, then Bta tests that rely on the flashed device info. The final register check and
    /// the throughput test come last.
    /// </summary>
    static void executeStation1( BatchWorkerWindow bww )
    {
      // Turn the camera off, in case is was left on before
      registerLabjackPins( bww );
      // Both supplies are cleared here, so the later power-on through the common pin starts from a
      // known off state.
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDeviceCommon, false );
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDevicePoe, false );

      // Scan Begleitzettel
      string ggnrString = Gui.getQrCode( bww,"Please scan the 'Begleitzettel'", Db2Interface.isJalrovikGesamtArtikelnummer );
      string ponScanned = Db.getPonAndDeviceRevision( bww, ggnrString, out string deviceRevision );

      Check.equal( bww, ponScanned, Config.s( Key.JobIdentPon, bww ),
                   "This batch job is not compatible with the PON scanned from 'Begleitzettel'" );
      Check.equal( bww, deviceRevision, Config.s( Key.Hw_Version, bww ),
                   "This batch job is not compatible with the device revision scanned from 'Begleitzettel'" );

      string serialNrString = Gui.getQrCode( bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr );
      int serialNr;
      string macString;
      // Returns true when a new serial number and MAC were created for this camera code. False
      // means the camera already had a record, and that decides whether the operator is asked
      // about reprinting below.
      bool justInserted = Db.generateAndInsertSequentialNrAndMac( bww, serialNrString, ponScanned, out serialNr, out macString );

      string lastPonChange = Config.getInput<string>( bww, Key.Db_PonChangeDateTime );

      Executor.jobStart( bww, ponScanned, serialNr, "station1", 1, 999999 );

      // Print label
      bool justInserted2 = true;
      // justInserted2 starts true, so a newly inserted camera always gets a label. Only a known
      // camera goes through the Yes/No question, and answering No skips printing.
      if ( !justInserted )
      {
        MessageBoxResult result = Gui.showMessage( bww, "- Do you want to print a new label?", MessageBoxButton.YesNo );
        justInserted2 = result == MessageBoxResult.Yes;
      }

      // The label is printed from the database values, so these inputs are marked as used on both
      // branches.
      Config.mockUsage( bww, Key.IdentString );
      Config.mockUsage( bww, Key.IdentQrCode );
      Config.mockUsage( bww, Key.Uboot_Mac );
      Config.mockUsage( bww, Key.Device_Mac );
      if ( justInserted2 )
      {
        Printer.printCameraLabel( bww, serialNrString, ponScanned, serialNr, macString );
        Gui.showMessage( bww, "- Stick the printed label on the camera" + nl +
                              "- Place the camera in the box on the sley" + nl +
                              "- Connect power, USB UART, interface cable and Ethernet" + nl +
                              "- Push the slay in" + nl +
                              "- Close the box", MessageBoxButton.OK );
      }
      else
      {
        // printCameraLabel is not called on this branch, so the label-related inputs are marked as
        // used here directly.
        Config.mockUsage( bww, Key.FilenameLabel );
        Config.mockUsage( bww, Key.PrinterName );
        Config.mockUsage( bww, Key.ProductName );
        Config.mockUsage( bww, Key.DeviceRevision );
        Config.mockUsage( bww, Key.PowerSupply1 );
        Config.mockUsage( bww, Key.PowerSupply2 );
        Gui.showMessage( bww, "- Place the camera in the box on the sley" + nl +
                               "- Connect power, USB UART, interface cable and Ethernet" + nl +
                               "- Push the slay in" + nl +
                               "- Close the box", MessageBoxButton.OK );
      }

      // All inputs from here down to the count checks are read before power is switched on. A
      // mismatch in the paired lists is therefore reported before any hardware step.
      DeviceType devType = Config.getInput<DeviceType>( bww, Key.Device_HwInfoType );

      bool hasPoe = Config.getInput<bool>( bww, Key.Device_HasPoe );

      double xMm = Config.getInput<double>( bww, Key.Dut_XMm );
      double yMm = Config.getInput<double>( bww, Key.Dut_YMm );
      double zMm = Config.getInput<double>( bww, Key.Dut_ZMm );
      double yRotDegree = Config.getInput<double>( bww, Key.Dut_YRotDegree );

      double powerOnDelay = Config.getInput<double>( bww, Key.Flash_PowerOnDelay );
      double powerOnHoldOff = Config.getInput<double>( bww, Key.Uboot_PowerOnHoldOff );

      List<string> comPorts = Config.getInputList<string>( bww, Key.Uboot_ComPort );
      string terminalPath = Config.getInput<string>( bww, Key.Uboot_TerminalPath );
      string ubootBin = Config.getInput<string>( bww, Key.Uboot_BinFileName );
      // The U-Boot binary and every Fpnp flash file must exist on disk before the device is
      // powered.
      Check.fileExists( bww, ubootBin );
      List<string> flashFilenames = Config.getInputList<string>( bww, Key.Flash_Filenames );
      foreach( string flashFilename in flashFilenames )
      {
        Check.fileExists( bww, flashFilename );
      }
      List<uint> modFreqs = Config.getInputList<uint>( bww, Key.Device_ModulationFrequency );
      uint framerateNominal = Config.getInput<uint>( bww, Key.Fpnp_FrameRateNominal );
      uint fpnIntegrationTime = Config.getInput<uint>( bww, Key.FppnCalib_FpnIntegrationTime );
      float fpnMaxFrameRate = Config.getInput<float>( bww, Key.FppnCalib_MaxFrameRate );
      uint fpnNrOfFrames = Config.getInput<uint>( bww, Key.FppnCalib_NrOfFrames );
      double fpnTargetDistance = Config.getInput<double>( bww, Key.FppnCalib_TargetDistance );
      double fpnTolerance = Config.getInput<double>( bww, Key.FppnCalib_Tolerance );
      double fppnTolFppn = Config.getInput<double>( bww, Key.FppnCalib_FppnTolerance );
      double fppnDistanceMin = Config.getInput<double>( bww, Key.FppnCalib_DistanceMin );
      double fppnDistanceMax = Config.getInput<double>( bww, Key.FppnCalib_DistanceMax );
      float fppnUniformityLimit = Config.getInput<float>( bww, Key.FppnCalib_UniformityLimit );
      List<uint> fppnIntegrationTimes = Config.getInputList<uint>( bww, Key.FppnCalib_EffectiveIntegrationTime );
      // Each modulation frequency pairs with one effective integration time by index. For example,
      // two frequencies need exactly two integration times.
      Check.equal( bww, modFreqs.Count, fppnIntegrationTimes.Count, $"ModulationFrequencyCount={modFreqs.Count} != FppnIntegrationTimeCount={fppnIntegrationTimes.Count}");
      List<string> registerCheckNames = Config.getInputList<string>( bww, Key.Regcheck_Names );
      List<string> registerCheckValueNames = Config.getInputList<string>( bww, Key.Regcheck_ValueNames );
      List<double> registerCheckMins = Config.getInputList<double>( bww, Key.Regcheck_Minimums );
      List<double> registerCheckMaxs = Config.getInputList<double>( bww, Key.Regcheck_Maximums );
      // The four register-check lists are parallel: name, value name, minimum and maximum for one
      // register share the same index.
      Check.equal( bww, registerCheckNames.Count, registerCheckValueNames.Count, "registerCheckNames != registerCheckValueNames" );
      Check.equal( bww, registerCheckNames.Count, registerCheckMins.Count, "registerCheckNames != registerCheckMins" );
      Check.equal( bww, registerCheckNames.Count, registerCheckMaxs.Count, "registerCheckNames != registerCheckMaxs" );
      List<int> regcheckendAddresses = Config.getInputList<int>( bww, Key.Regcheckend_Addresses );
      List<ulong> regcheckendMasks = Config.getInputList<ulong>( bww, Key.Regcheckend_Masks );
      List<ulong> regcheckendValueRaws = Config.getInputList<ulong>( bww, Key.Regcheckend_ValueRaws );
      // Addresses, masks and expected raw values form parallel lists as well. The final
      // registersMaskedValue call receives them again through their Keys.
      Check.equal( bww, regcheckendAddresses.Count, regcheckendMasks.Count, $"RegisterCheckEndAddressCount={regcheckendAddresses.Count} != RegisterCheckEndMaskCount={regcheckendMasks.Count}" );
      Check.equal( bww, regcheckendAddresses.Count, regcheckendValueRaws.Count, $"RegisterCheckEndAddressCount={regcheckendAddresses.Count} != RegisterCheckEndValueRawCount={regcheckendValueRaws.Count}" );

      // Switch on power, wait for device to boot up
      // Takes a couple of seconds. Wait while flicker sequence is running
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDeviceCommon, true );
      // The wait is twice the configured power-on delay. For example, a Flash_PowerOnDelay of 3
      // gives 6 seconds before the serial port is opened.
      Operations.wait( bww, TimeSpan.FromSeconds( 2 * powerOnDelay ) );

      // Serial.open picks a port from the candidate list and returns its console output so far.
      // The outer finally closes the port whatever happens in the serial stage.
      SerialPort port = Serial.open( bww, comPorts, out string serialOutput );
      try
      {
        // This should normally not happen (meaning device is already on), but if it does,
        // we try resetting again. If there is still no U-Boot> after resetting, then reset fails.
        if( !Regex.IsMatch( serialOutput, @"\w+ U-Boot ?>" ) )
        {
          serialOutput = Serial.reset( bww, port, serialOutput, stopAtProductionMode: true );
        }

        Operations.wait( bww, TimeSpan.FromSeconds( 7 ) ); // Wait until remaining flicker ended
        // The terminal program runs minimized only during the U-Boot update and eMMC init. The
        // inner finally kills it even if a step throws, and initFilesystem then runs on the port
        // without it.
        Process terminalProcess = Operations.startProcess( bww, terminalPath, ProcessWindowStyle.Minimized );
        try
        {
          // Each reset returns fresh console output, and that output is threaded into the next
          // Serial call. The sequence update, reset into the console, initEmmc, reset into the
          // kernel must therefore stay in this order.
          Serial.updateUBoot( bww, port, serialOutput );
          // Stop at u-boot console: Remove contents of "after success" environment variable
          serialOutput = Serial.reset( bww, port, serialOutput, stopAtProductionMode: true );
          Serial.initEmmc( bww, port, serialOutput );

          // Reset again, thereby starting kernel with "after success"
          serialOutput = Serial.reset( bww, port, serialOutput, stopAtProductionMode: false );
        }
        finally
        {
          Operations.killProcess( bww, terminalProcess );
        }

        Serial.initFilesystem( bww, port, serialOutput );
      }
      finally
      {
        port.Close();
      }

      // This first connect passes no device identity. flashDeviceInfo then writes the device type,
      // PON, serial number, MAC and revision, and the U-Boot binary is flashed over the same
      // connection.
      Bta.connect( bww, LabJack.Pin.OutPowerDeviceCommon, 0, LabJack.Pin.OutPowerDeviceCommon, Config.i( Key.Uboot_PowerOnHoldOff, bww ), 60, false, false ); // Connect
      Bta.flashDeviceInfo( bww, devType, ponScanned, serialNr, macString, deviceRevision );
      Bta.flashUpdate( bww, FlashTarget.Uboot, ubootBin );

      // Measure currents without lasers
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig0CurrentMeasurement, true );
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig1CurrentMeasurement, true );
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig2CurrentMeasurement, false );
      // The peak detector is reset before the next connect powers the device again, so the peak
      // read afterwards, logged as #InrushCurrent, covers that power-up.
      LabJack.toggleOnOff( bww, LabJack.Pin.OutResetCurrentMeasurementPeak );

      // This connect passes devType, PON, serial number and MAC, so it has to come after
      // flashDeviceInfo.
      Bta.connect( bww, LabJack.Pin.OutPowerDeviceCommon, 0, LabJack.Pin.OutPowerDeviceCommon, Config.i( Key.Uboot_PowerOnHoldOff, bww ), 60, false, false, devType, ponScanned, serialNr, null, macString );

      // Linear conversion from the LabJack reading: a reading of 1.0 gives 2.3368050509 +
      // 0.0659008836 = 2.4027059345, and a reading of 0 gives 0.0659008836. The same function is
      // used for every current reading below.
      Func<double, double> calibrationFunction = x => 2.3368050509 * x + 0.0659008836; // Valid for Device-Current-Shunt 10 Ohm in series
      LabJack.readAnalog( bww, LabJack.Pin.MeasureDeviceCurrentPeak, calibrationFunction, customSuffix:"#InrushCurrent" );

      // lims and limErrNames are filled in step, so index i names a status register and the flag
      // names listed for it. The two Lim entries carry 14 names each, and Status carries 11.
      List<string> lims             = new List<string>();
      var limErrNames      = new List<IEnumerable<string>>();
      lims.Add( "Lim1Status" ); limErrNames.Add( ( new string[] {"Overcurrent0","Overcurrent1","Overcurrent2","Overcurrent3","Overcurrent4",
                                                                 "LaserDriverError",
                                                                 "OpenLoad0","OpenLoad1","OpenLoad2","OpenLoad3","OpenLoad4","OverTemperature","TempSensorError","CommFailure" } ) );
      lims.Add( "Lim2Status" ); limErrNames.Add( ( new string[] {"Overcurrent0","Overcurrent1","Overcurrent2","Overcurrent3","Overcurrent4",
                                                                 "LaserDriverError",
                                                                 "OpenLoad0","OpenLoad1","OpenLoad2","OpenLoad3","OpenLoad4","OverTemperature","TempSensorError","CommFailure" } ) );
      lims.Add( "Status"     ); limErrNames.Add( ( new string[] { "OngoingCalib", "LedTempSensorError", "MainTempSensorError",
                                                                 "PrevFwVersionRestored", "LedOverTemp", "PoeLimitedOp", "LimError", "FrameFaulty", "ColorSensorError", "BaseTempSensorError", "TimError" } ) );
      Check.errorFlags( bww, FrameMode.Off, FrameMode.Business );

      // Start Lasers and measure the max. current
      Bta.setBasics( bww, 10, null, null, 5000 );

      // The peak is reset again after setBasics, so #PeakCurrent covers only operation with the
      // new settings. analogToCsv records current samples to currentMeasurment.csv in between.
      LabJack.toggleOnOff( bww, LabJack.Pin.OutResetCurrentMeasurementPeak );
      LabJack.analogToCsv( bww, LabJack.Pin.MeasureDeviceCurrent, calibrationFunction, 1, "currentMeasurment.csv" );
      LabJack.readAnalog( bww, LabJack.Pin.MeasureDeviceCurrentPeak, calibrationFunction, customSuffix:"#PeakCurrent" );

      // Test image sensor
      Bta.setBasics( bww, 40, null, null, 500 );
      // Runs after the second setBasics call, so the registers are checked with those settings in
      // place and logged under the #regcheck0 suffix.
      Check.registersInRange( bww, "#regcheck0" );

      // Test operation of integrated digital in-/out references
      LabJack.testDigitalInputs2( bww );
      LabJack.testDigitalOutputs2( bww );
      LabJack.testTriggerIn( bww );
      LabJack.testTriggerOut( bww );

      // Switch Lasers off
      Bta.writeRegister( bww, "RgbLedColor", 0 );

      Bta.writeRegister( bww, "StatusErrorBitMask", 0 );
      Bta.writeRegister( bww, "CalibStatusErrorBitMask", 0 );

      // Calibrate fpn and flash calibration file
      SensorTest.cleanliness( bww );
      SensorTest.uniformDistance( bww );

      // Fpnp Calib
      if( Config.b( Key.FpnpCalib_Enable, bww ) )
      {
        Calibrate.fpnViaCalibCommand( bww );
      }

      Bta.flashUpdate( bww, FlashTarget.Fpnp, flashFilenames );

      Calibrate.fppnViaCalibCommand( bww );

      // With PoE, the device is reconnected through the PoE pin after powerOnDelay, and the
      // PoeStatus register must read 3. Without PoE, it reconnects through the common pin as
      // before.
      if( hasPoe )
      {
        Bta.connect( bww, LabJack.Pin.OutPowerDeviceCommon, powerOnDelay,
                     LabJack.Pin.OutPowerDevicePoe, Config.i( Key.Uboot_PowerOnHoldOff, bww ), 60, false, false,
                     devType, ponScanned, serialNr, null, macString );
        Check.register( bww, "PoeStatus", "PoeStatus", 3 );

      }
      else
      {
        Bta.connect( bww, LabJack.Pin.OutPowerDeviceCommon, 0, LabJack.Pin.OutPowerDeviceCommon, Config.i( Key.Uboot_PowerOnHoldOff, bww ), 60, false, false,
                     devType, ponScanned, serialNr, null, macString );
      }

      // Final masked register check against the Regcheckend lists whose counts were validated
      // before power-on.
      Check.registersMaskedValue( bww, Key.Regcheckend_Addresses, Key.Regcheckend_Masks, Key.Regcheckend_ValueRaws, "#regcheckend" );

      File.saveBltstream( bww, 1, "finished.bltstream" );

      //Check uploadspeed because it will take a while for the camera to download Zustandsdaten and Prüfdaten
      Check.minMax( bww, Operations.measureThroughput( bww ), 200, Int32.MaxValue, @"Ethernet throughput suggests missing gigabit link" );
    }

    /// <summary>
    /// If a debugger is attached and the job ended with an exception, the operator is asked first.
    /// Answering No returns early and leaves the device connected and powered. In every other case,
    /// the Bta link is closed and both supplies are switched off.
    /// </summary>
    static void cleanUpStation1( BatchWorkerWindow bww, Exception jobException )
    {
      if( Debugger.IsAttached && jobException != null )
      {
        MessageBoxResult result = MessageBoxResult.None;
        // The message box is shown through bww.Dispatcher.Invoke, so it runs on the window's
        // thread. The lambda stores the answer in result, which is read after Invoke returns.
        bww.Dispatcher.Invoke( new Action( () =>
        {
          result = MessageBox.Show( "Disconnect and turn off device?", "Failed", MessageBoxButton.YesNo, MessageBoxImage.Question );
        } ) );
        if( result == MessageBoxResult.No )
          return; // Don't turn off device - probably to debug pan-tilt settings, which get reset when turning it off
      }

      Bta.disconnect( bww );
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDeviceCommon, false );
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerDevicePoe, false );
    }




    /// <summary>
    /// Station 2 offers only Start, paired with cleanUpStation2.
    /// </summary>
    public static void showGuiStation2( BatchWorkerWindow bww)
    {
      Gui.addLabel( bww, "- Press start" );
      Gui.addExecutor( bww, "Start", System.Windows.Input.Key.F5, executeStation2, cleanUpStation2 );
    }

    /// <summary>
    /// Focus run. The PON comes from job config rather than a scan, and getSerialNr may replace it
    /// by ref before jobStart. Focus is set in one connection, and the light-proof test runs in a
    /// second connection after the operator has glued the lens and fitted the cover.
    /// </summary>
    static void executeStation2( BatchWorkerWindow bww)
    {
      string pon = Config.getInput<string>( bww, Key.JobIdentPon );

      // Scan camera label barcode
      string serialNrString = Gui.getQrCode( bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr );
      Db.getSerialNr( bww, serialNrString, ref pon, out int serialNr );

      string lastPonChange = Config.getInput<string>( bww, Key.Db_PonChangeDateTime );

      Executor.jobStart( bww, pon, serialNr, "station2", 1, 999999 );

      Log.beginAction( bww, "Parse inputs" );

      DeviceType devType = Config.getInput<DeviceType>( bww, Key.Device_HwInfoType );
      List<int> fwVersionsMin = Config.getInputList<int>( bww, Key.Device_FirmwareVersionMin );
      // FirmwareVersionMin must hold exactly three entries; any other count stops the job here.
      Check.equal( bww, fwVersionsMin.Count, 3, $"FirmwareVersionMin: 3 digits!" );

      // Dut position
      double xMm = Config.getInput<double>( bww, Key.Dut_XMm );
      double yMm = Config.getInput<double>( bww, Key.Dut_YMm );
      double zMm = Config.getInput<double>( bww, Key.Dut_ZMm );
      double yRotDegree = Config.getInput<double>( bww, Key.Dut_YRotDegree );

      // Taken from Argos3d-P3D-Communication-Interface-Description
      // integration time between 20 and 3500µs
      // Should be called once if several pictures are to be taken which use the same settings (e.g. in cleanliness).
      // Integration time can be changed on the fly by calling this function and only defining the integration time.
      // Note: If the frame cycle time is too small, the image reading process will be aborted and errors produced
      float focusDistance = Config.getInput<float>( bww, Key.Focus_Distance );
      uint focusIntegrationTimeTof = Config.getInput<uint>( bww, Key.Focus_IntegrationTimeTof );
      double focusTolerance = Config.getInput<float>( bww, Key.Focus_Tolerance );
      uint focusIntegrationTimeRgb = Config.getInput<uint>( bww, Key.Focus_IntegrationTimeRgb );

      // Connects with LabJack.Pin.None and zero delays, so no power pin is switched by this call.
      // fwVersionsMin is passed along with the device identity.
      Bta.connect( bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, true, true, devType, pon, serialNr, fwVersionsMin );

      Log.beginAction( bww, "Focus" );
      // Both channels are adjusted in the same connection. The TOF run gets a QR code key, while
      // the RGB run passes Key.Empty in that place.
      Operations.adjustFocus( bww, ChannelId.Tof_Distance, Key.FocusTof_Distance, Key.FocusTof_QrCode, Key.FocusTof_IntegrationTime, Key.FocusTof_Tolerance, "#focusTof" );

      Operations.adjustFocus( bww, ChannelId.Rgb, Key.FocusRgb_Distance, Key.Empty, Key.FocusRgb_IntegrationTime, Key.FocusRgb_Tolerance, "#focusRgb" );

      // The link is closed before the operator is told to unplug the camera.
      Bta.disconnect( bww );

      // Glue the lens and mount the camera cover
      // Since glue needs hours to dry, camera cover can be mounted by better skilled personnel in the meanwhile
      Gui.showMessage( bww, "- Unplug the camera" + nl + 
                            "- Glue the lens" + nl +
                            "- Mount and screw the cover" + nl +
                            "- Reconnect the cables" + nl +
                            "- Put the concealing tool on the front" + nl +
                            "- Press Ok", MessageBoxButton.OK );

      // Reconnects with the same arguments once the cover and concealing tool are in place, so the
      // light-proof test runs on the finished housing.
      Bta.connect( bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, true, true, devType, pon, serialNr, fwVersionsMin );

      // Light proof test
      SensorTest.lightProof( bww );
    }

    /// <summary>
    /// Closes only the Bta link; station 2 registers no LabJack pins.
    /// </summary>
    static void cleanUpStation2( BatchWorkerWindow bww, Exception jobException)
    {
      Bta.disconnect( bww );
    }











    public static void showGuiStation4( BatchWorkerWindow bww)
    {
      // Index 0 selects "False", so positions A and B run unless the operator chooses "True".
      Gui.addComboBox( bww, Key.UseSmallXyTarget, "Skip position A and B", new[] { "False", "True" }, 0 );
      Gui.addLabel( bww, "- Press start" );
      Gui.addExecutor( bww, "Start", System.Windows.Input.Key.F5, executeStation4, cleanUpStation4 );
    }

    /// <summary>
    /// Station 4 run. After setup and input checks, it runs intrinsic and extrinsic calibration
    /// with the camera in positions A and B, unless small targets are chosen. Offset calibration in
    /// position C and verification follow on both paths. The box is driven through the door sensor,
    /// tray sensor, tray magnet and pan-tilt power pins, and every wait on the box polls every 250
    /// ms.
    /// </summary>
    static void executeStation4( BatchWorkerWindow bww)
    {
      // Give a name to the used LabJack pins (for logging only)
      LabJack.registerPin( bww, LabJack.Pin.OutPowerTrayMagnet, LorvedorRegisterName.F_111_ElnovexTofCmn_Ch0011_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutPowerPanTilt, LorvedorRegisterName.F_100_ElnovexTofCmn_Ch0000_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig0CurrentMeasurement, LorvedorRegisterName.F_105_ElnovexTofCmn_Ch0005_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig1CurrentMeasurement, LorvedorRegisterName.F_104_ElnovexTofCmn_Ch0004_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutRangeConfig2CurrentMeasurement, LorvedorRegisterName.F_103_ElnovexTofCmn_Ch0003_Wert );
      LabJack.registerPin( bww, LabJack.Pin.MeasureCurrentTrayMagnet, LorvedorRegisterName.F_108_ElnovexTofCmn_Ch0008_Wert );
      LabJack.registerPin( bww, LabJack.Pin.OutPowerLedSpots, LorvedorRegisterName.F_96_ElnovexTofCmn_Ch0006_Wert );
      LabJack.registerPin( bww, LabJack.Pin.InDoorSensor, LorvedorRegisterName.F_95_ElnovexTofCmn_Ch0005_Wert );
      LabJack.registerPin( bww, LabJack.Pin.MeasurePanTiltVoltage, LorvedorRegisterName.F_94_ElnovexTofCmn_Ch0004_Wert );

      string pon = Config.getInput<string>( bww, Key.JobIdentPon );

      // Scan camera label barcode
      string serialNrString = Gui.getQrCode( bww, "Please scan the qr code on the camera", Db2Interface.isJalrovikSnr );
      Db.getSerialNr( bww, serialNrString, ref pon, out int serialNr );

      string lastPonChange = Config.getInput<string>( bww, Key.Db_PonChangeDateTime ); // Used if regcheck fails and single steps are rerun
      string hwRev = Config.getInput<string>( bww, Key.Hw_Revision );

      Executor.jobStart( bww, pon, serialNr, "station4", 1, 999999 );

      Log.beginAction( bww, "Parse inputs" );

      DeviceType devType = Config.getInput<DeviceType>( bww, Key.Device_HwInfoType );
      List<int> fwVersionsMin = Config.getInputList<int>( bww, Key.Device_FirmwareVersionMin );
      Check.equal( bww, fwVersionsMin.Count, 3, $"FirmwareVersionMin: 3 digits!" );
      // Holds the value set through the combo box added in showGuiStation4.
      bool useSmallXyTargets = Config.getInput<bool>( bww, Key.UseSmallXyTarget );

      // Register values after trigger input (either by reading the input register or via calling bw_camera_status)
      List<int> regcheckstartAddresses = Config.getInputList<int>( bww, Key.Regcheckstart_Addresses );
      List<ulong> regcheckstartMasks = Config.getInputList<ulong>( bww, Key.Regcheckstart_Masks );
      List<ulong> regcheckstartValueRaws = Config.getInputList<ulong>( bww, Key.Regcheckstart_ValueRaws );
      // Same parallel layout as the Regcheckend lists: one mask and one raw value per address.
      Check.equal( bww, regcheckstartAddresses.Count, regcheckstartMasks.Count, $"RegisterCheckStartAddressCount={regcheckstartAddresses.Count} != RegisterCheckStartMaskCount={regcheckstartMasks.Count}" );
      Check.equal( bww, regcheckstartAddresses.Count, regcheckstartValueRaws.Count, $"RegisterCheckStartAddressCount={regcheckstartAddresses.Count} != RegisterCheckStartValueRawCount={regcheckstartValueRaws.Count}" );

      // Pan-tilt config
      int panTiltCalibAddr = Config.getInput<int>( bww, Key.PanTilt_CalibAddr );
      uint extrinsicIntegrationTime = Config.getInput<uint>( bww, Key.Extrinsic_IntegrationTime );
      int intrinsicBoardWidth = Config.getInput<int>( bww, Key.Intrinsic_BoardWidth );
      int intrinsicBoardHeight = Config.getInput<int>( bww, Key.Intrinsic_BoardHeight );
      float intrinsicSquareSizeMm = Config.getInput<float>( bww, Key.Intrinsic_SquareSizeMm );
      int tofLensId = Config.getInput<int>( bww, Key.GeomModel_TofLensId );
      int rgbLensId = Config.getInput<int>( bww, Key.GeomModel_RgbLensId );
      int lenscalibVersion = Config.getInput<int>( bww, Key.Lenscalib_Version );
      string ubootPath = Config.getInput<string>( bww, Key.FactoryConfig_UbootWithEnvPath );
      double panTiltNearObjDistMm = Config.getInput<double>( bww, Key.PanTilt_NearDistanceObjMm );
      double panTiltFarObjDistMm = Config.getInput<double>( bww, Key.PanTilt_FarDistanceObjMm );

      int panTiltExtrinsicLeftDestAddr = Config.getInput<int>( bww, Key.PanTilt_ExtrinsicLeftDestAddr );
      int panTiltExtrinsicRightDestAddr = Config.getInput<int>( bww, Key.PanTilt_ExtrinsicRightDestAddr );

      // Each target position is a list of floats converted into a 3D point by toMCvPoint3D32f.
      MCvPoint3D32f panTiltExtrinsicAPos = Config.getInputList<float>( bww, Key.PanTilt_ExtrinsicTargetAPosMm ).toMCvPoint3D32f();
      MCvPoint3D32f panTiltExtrinsicBPos = Config.getInputList<float>( bww, Key.PanTilt_ExtrinsicTargetBPosMm ).toMCvPoint3D32f();
      MCvPoint3D32f panTiltExtrinsicCPos = Config.getInputList<float>( bww, Key.PanTilt_ExtrinsicTargetCPosMm ).toMCvPoint3D32f();
      MCvPoint3D32f panTiltExtrinsicDPos = Config.getInputList<float>( bww, Key.PanTilt_ExtrinsicTargetDPosMm ).toMCvPoint3D32f();

      List<uint> modulationFrequencies = Config.getInputList<uint>( bww, Key.Device_ModulationFrequency );
      List<uint> offsetIntegrationTimes = Config.getInputList<uint>( bww, Key.Offsetvalue_IntegrationTimes );
      // One offset integration time is required per modulation frequency.
      Check.equal( bww, modulationFrequencies.Count, offsetIntegrationTimes.Count, $"ModulationFrequencyCount={modulationFrequencies.Count} != OffsetIntegrationTimeCount={offsetIntegrationTimes.Count}" );

      float offsetFrameRate = Config.getInput<float>( bww, Key.Offsetvalue_FrameRate );
      uint offsetNumFrames = Config.getInput<uint>( bww, Key.Offsetvalue_NumFrames );
      double offsetRefDistance = Config.getInput<double>( bww, Key.Offsetvalue_RefDistance );

      string loadedRegisterFiletype = Config.getInput<string>( bww, Key.FactoryConfig_LoadedFiletype );
      // This register file is written to the device twice around Calibrate.offsetZ further down.
      Check.fileExists( bww, loadedRegisterFiletype );

      List<int> regcheckendAddresses = Config.getInputList<int>( bww, Key.Regcheckend_Addresses );
      List<ulong> regcheckendMasks = Config.getInputList<ulong>( bww, Key.Regcheckend_Masks );
      List<ulong> regcheckendValueRaws = Config.getInputList<ulong>( bww, Key.Regcheckend_ValueRaws );
      Check.equal( bww, regcheckendAddresses.Count, regcheckendMasks.Count, $"RegisterCheckEndAddressCount={regcheckendAddresses.Count} != RegisterCheckEndMaskCount={regcheckendMasks.Count}" );
      Check.equal( bww, regcheckendAddresses.Count, regcheckendValueRaws.Count, $"RegisterCheckEndAddressCount={regcheckendAddresses.Count} != RegisterCheckEndValueRawCount={regcheckendValueRaws.Count}" );

      Log.beginAction( bww, "Prepare LabJack" );

      // Switch out of precise measurement mode
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig0CurrentMeasurement, false );
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig1CurrentMeasurement, false );
      LabJack.writeDigital( bww, LabJack.Pin.OutRangeConfig2CurrentMeasurement, false );

      if ( !useSmallXyTargets )
      {
        Log.beginAction( bww, "Prepare camera and box" );

        // The first check is logged. The polling loop passes LogEn.Off, so waiting adds no log
        // entry for each 250 ms poll, that is four per second.
        if ( !Box.isDoorOpen( bww ) )
        {
          // Ask to pull out tray and open the door
          Gui.setStatus( bww, "- Open the door" + nl +
                              "- Pull out the tray" );
          while ( !Box.isDoorOpen( bww, log:LogEn.Off ) )
          {
            Thread.Sleep( 250 );
          }
          Gui.setStatus( bww, "" );
        }

        // Repeats until the pan-tilt units report power. Each pass has the operator clear the
        // tray, switches on pan-tilt power, and waits for confirmation that their calibration is
        // done.
        while ( !Box.isPanTiltUnitPowered( bww ) )
        {
          // Ask to pull out tray, remove the camera, turn on the pan-tilt-units and ask to put the camera back in
          Gui.showMessage( bww, "The pan-tilt-units are not powered up." + nl +
                             "- Pull out the tray" + nl +
                             "- Remove the camera" + nl +
                             "- Press ok", MessageBoxButton.OK );
          LabJack.writeDigital( bww, LabJack.Pin.OutPowerPanTilt, true );
          Gui.showMessage( bww, "- Press ok when calibration of the pan-tilt-units has finished", MessageBoxButton.OK );
        }

        // Preset 2 is taken before the operator places the camera; the calls that follow move to
        // preset 1 and later back to preset 2.
        PanTiltCam.goToPreset( bww, 2, panTiltCalibAddr, 1 );

        Gui.showMessage( bww, "- Remove the screen protector" + nl +
                             "- Put the camera in position A" + nl +
                             "- Connect power and ethernet" + nl +
                             "- Press ok", MessageBoxButton.OK );

        PanTiltCam.goToPreset( bww, 1, panTiltCalibAddr, 1 ); // Move away from the middle

        // Turn on magnet and let user push and close tray
        LabJack.writeDigital( bww, LabJack.Pin.OutPowerTrayMagnet, true );

        Gui.setStatus( bww, "- Push the tray in" + nl +
                            "- Close the door" );

        // Continues only when the door is closed and the tray is in; either condition alone keeps
        // the loop waiting.
        while ( Box.isDoorOpen( bww, log:LogEn.Off ) || !Box.isTrayIn( bww, log:LogEn.Off ) )
        {
          Thread.Sleep( 250 );
        }
        Gui.setStatus( bww, "" );

        // Connects only after the box is closed with the camera in position A. The start register
        // check runs immediately on that connection.
        Bta.connect( bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, true, true, devType, pon, serialNr, fwVersionsMin );
        Check.registersMaskedValue( bww, Key.Regcheckstart_Addresses, Key.Regcheckstart_Masks, Key.Regcheckstart_ValueRaws, "#regcheckstart" );

        Log.beginAction( bww, "Intrinsic calibration" );
        // Do target detection and save images
        List<Lensconf> lensconfs = new List<Lensconf>();
        lensconfs.Add( new Lensconf( ChannelId.Tof_Distance, lenscalibVersion, false ) );
        if( lenscalibVersion != -1 )
          lensconfs.Add( new Lensconf( ChannelId.Rgb, lenscalibVersion, true ) ); // for testing fisheye calibration on P3D

        // imagePoints and boardPixelsize come back with one entry per lensconf, in lensconfs
        // order, and the loops below index them with i.
        Calibrate.intrinsicAuto( bww, intrinsicBoardWidth, intrinsicBoardHeight, intrinsicSquareSizeMm, panTiltNearObjDistMm, panTiltFarObjDistMm,
                                 lensconfs, panTiltCalibAddr,
                                 out List<List<PointF[]>> imagePoints, out List<System.Drawing.Point> boardPixelsize );


        // Save/write calculated data
        LabJack.writeDigital( bww, LabJack.Pin.OutPowerTrayMagnet, false );
        Utils.play( Resources.flootsh );
        Gui.setStatus( bww, "- Open the door" + nl +
                            "- Pull the tray out" );

        while ( !Box.isDoorOpen( bww, log:LogEn.Off ) )
        {
          Thread.Sleep( 250 );
        }
        PanTiltCam.goToPreset( bww, 2, panTiltCalibAddr, 1 ); // Move back to the middle

        Gui.setStatus( bww, "Calculating intrinsic parameters." + nl +
                            "- Put the camera in position B face down" + nl +
                            "- Push in the tray" + nl +
                            "- Close the door" );
        Thread.Sleep( 2000 );
        // The magnet is switched back on 2 seconds after the new prompt appears. The intrinsic
        // data below is then computed while the operator repositions the camera.
        LabJack.writeDigital( bww, LabJack.Pin.OutPowerTrayMagnet, true );

        List<IntrinsicData> intrinsicDataList = new List<IntrinsicData>();
        for( int i = 0; i < lensconfs.Count; ++i )
        {
          intrinsicDataList.Add( Cv.calcIntrinsicData( bww, boardPixelsize[ i ].X, boardPixelsize[ i ].Y, intrinsicBoardWidth, intrinsicBoardHeight, intrinsicSquareSizeMm, imagePoints[ i ], lensconfs[ i ].useFisheye ) );
        }

        for( int i=0; i<lensconfs.Count; ++i )
        {
          string channelStr   = lensconfs[ i ].channelId == ChannelId.Tof_Distance ? "tof" : "rgb";
          string modelTypeStr = lensconfs[ i ].useFisheye                          ? "fisheye" : "pinhole";
          // Builds the file name from the result. For example, a TOF pinhole result of 320x240 is
          // saved as tof_320x240_intrinsic_pinhole.json.
          File.writeIntrinsicData( bww, intrinsicDataList[ i ], $"{channelStr}_{intrinsicDataList[ i ].xRes}x{intrinsicDataList[ i ].yRes}_intrinsic_{modelTypeStr}.json" );

          // The test uses the result's isFisheyeModel rather than the lensconf flag. Only a TOF
          // result without fisheye is written as lenscalib_tof_<tofLensId>.bin and flashed.
          if( lensconfs[ i ].channelId == ChannelId.Tof_Distance && !intrinsicDataList[ i ].isFisheyeModel )
          {
            byte[] lorvedor_lenscalib = File.writeLenscalib( bww, intrinsicDataList[ i ], tofLensId, $"lenscalib_{channelStr}_{tofLensId}.bin" );
            Bta.flashUpdate( bww, FlashTarget.LensCalibration, lorvedor_lenscalib );
          }
        }

        // Flash uboot
        Bta.flashUpdate( bww, FlashTarget.Uboot, ubootPath );

        // Extrinsic calibration waits until the operator has closed the door with the tray in.
        while ( Box.isDoorOpen( bww, log: LogEn.Off ) || !Box.isTrayIn( bww, log: LogEn.Off ) )
        {
          Thread.Sleep( 250 );
        }
        Gui.setStatus( bww, "" );

        Log.beginAction( bww, "Extrinsic calibration" );

        // extrinsics comes back parallel to lensconfs, so extrinsics[i] belongs to lensconfs[i].
        Calibrate.extrinsicAuto( bww, panTiltExtrinsicLeftDestAddr, panTiltExtrinsicRightDestAddr,
                                 panTiltExtrinsicAPos, panTiltExtrinsicBPos, panTiltExtrinsicCPos, panTiltExtrinsicDPos,
                                 lensconfs, intrinsicDataList,
                                 extrinsicIntegrationTime, out List<ExtrinsicData> extrinsics );

        for( int i = 0; i < lensconfs.Count; ++i )
        {
          string channelStr   = lensconfs[ i ].channelId == ChannelId.Tof_Distance ? "tof" : "rgb";
          File.writeExtrinsicResult( bww, extrinsics[ i ], $"{channelStr}_extrinsic.json" );
        }

        // With only TOF, zero and null stand in for the RGB lens and data. With two entries, the
        // file name also carries the RGB lens id and resolution, for example
        // geomModel_5_7_1920_1080.bin.
        if( lensconfs.Count == 1 )
        {
          string geommodelfile = "geomModel_" + tofLensId + ".bin";
          byte[] geommodel = File.writeGeomModel( bww, tofLensId, intrinsicDataList[ 0 ], 0, null, extrinsics[ 0 ], null, geommodelfile );
          Bta.flashUpdate( bww, FlashTarget.GeometricModelParameters, geommodel );
        }
        else if( lensconfs.Count == 2 )
        {
          string geommodelfile = "geomModel_" + tofLensId + "_" + rgbLensId + "_" + intrinsicDataList[ 1 ].xRes + "_" + intrinsicDataList[ 1 ].yRes + ".bin";
          byte[] geommodel = File.writeGeomModel( bww, tofLensId, intrinsicDataList[ 0 ], rgbLensId, intrinsicDataList[ 1 ], extrinsics[ 0 ], extrinsics[ 1 ], geommodelfile );
          Bta.flashUpdate( bww, FlashTarget.GeometricModelParameters, geommodel );
        }
        else
        {
          // The lensconfs built above always hold one or two entries.
          throw new TestFailedException( "lensconfs.Count > 2 implement me" );
        }
      }

      // This part runs on both paths. On the small-target path, the magnet has not been switched
      // on before this point.
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerTrayMagnet, false );
      Gui.setStatus( bww, "- Open the door" + nl +
                          "- Pull the tray out" );

      while( !Box.isDoorOpen( bww, log: LogEn.Off ) )
      {
        Thread.Sleep( 250 );
      }

      // Calibrate offset
      Log.beginAction( bww, "Calibrate offset" );

      Utils.play( Resources.flootsh );
      Gui.setStatus( bww, "- Put the camera in position C, face up" + nl +
                          "- Push the tray in" + nl +
                          "- Close the door" );
      Thread.Sleep( 2000 );
      LabJack.writeDigital(bww, LabJack.Pin.OutPowerTrayMagnet, true );

      while( Box.isDoorOpen( bww, log: LogEn.Off ) || !Box.isTrayIn( bww, log: LogEn.Off ) )
      {
        Thread.Sleep( 250 );
      }
      Gui.setStatus( bww, "" );

      // On the small-target path no connection was opened yet, so one is made here; otherwise the
      // existing connection is reset and awaited.
      if( useSmallXyTargets )
      {
        Bta.connect( bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, true, true );
      }
      else
      {
        Bta.resetAndWaitForDevice( bww, true );
      }
      // Both calibration flags must read 0 before offset calibration starts.
      Check.register( bww, "CalibStatus", "NoLensCalib", 0 );
      Check.register( bww, "CalibStatus2", "NoGeomModel", 0 );

      // Configures three visualizer views, one each for the X, Y and Z streams. Every list has
      // three entries in that order.
      Extras offsetVisExtras = new Extras();
      offsetVisExtras.setList<string>( Key.Visualizer_Title, new[] { "ViewPixels", "ViewPixels", "ViewPixels" } );
      offsetVisExtras.setList<string>( Key.Visualizer_ChannelName, new[] { "", "", "" } );
      offsetVisExtras.setList<string>( Key.Visualizer_StreamName, new[] { "X", "Y", "Z" } ); // ChannelId.amplitude_intensity_distance
      // A new array of three enum values holds the default member for each view.
      offsetVisExtras.setList<LorvedorColorPalette>( Key.Visualizer_ColorMap, new LorvedorColorPalette[ 3 ] ); // Values: ViewPixels, RGB, X, Y, Z, Distance, DistanceNoise, Amplitude, Confidence, Flags, GrayScale
      offsetVisExtras.setList<string>( Key.Visualizer_ColorMapLimits, new[] { "default", "default", "default" } ); // Manual settings, use for consistent and reproducable min/max color values
      offsetVisExtras.setList<ColorMapAdaption>( Key.Visualizer_ColorMapAdaption, new ColorMapAdaption[ 3 ] );
      offsetVisExtras.setList<string>( Key.Visualizer_ColorMapAutoAdapt, new[] { "false", "false", "false" } ); // Used if ColorMapAdaption=Manual: Automatically detects percentiles on specified stream to use for manual colors
      // The window is kept so it can be closed through Gui.closeWindow once verification is done.
      Window offsetVis = Gui.showVisualizer( bww, bww.lorvedorTofApi, offsetVisExtras );

      Bta.registersFromFileToDevice( bww, loadedRegisterFiletype ); // Write old registers to camera to allow restoring offsetvalue_z with new light
      Calibrate.offsetZ( bww );
      Bta.registersFromFileToDevice( bww, loadedRegisterFiletype ); // Rewrite old registersm otherwise offset writing will write factory_config.bin
      // The factory config is written to flash, and the device is reset before verification, so
      // the checks below run after a reset.
      Bta.writeFactoryConfigToFlash( bww );
      Bta.resetAndWaitForDevice( bww, true );

      Log.beginAction( bww, "Verification" );
      // Same end check as station 1, using the Regcheckend lists validated during input parsing.
      Check.registersMaskedValue( bww, Key.Regcheckend_Addresses, Key.Regcheckend_Masks, Key.Regcheckend_ValueRaws, "#regcheckend" );

      Calibrate.verifyOffsetZ( bww );
      Calibrate.verifyZbyXY( bww );

      Gui.closeWindow( bww, offsetVis );
    }

    /// <summary>
    /// Turns the tray magnet off and closes the Bta link. Pan-tilt power and the other station 4
    /// pins are left as they are.
    /// </summary>
    static void cleanUpStation4( BatchWorkerWindow bww, Exception jobexception)
    {
      LabJack.writeDigital( bww, LabJack.Pin.OutPowerTrayMagnet, false );
      Bta.disconnect( bww );
    }
  }
}
