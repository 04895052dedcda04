/*
 * Runs a one-station job for a camera over Bta. It validates the inputs, connects, and reflashes
 * the firmware only when the device's major or minor version differs from the configured one. It
 * then loads the start register map as the factory config, checks register ranges, calibrates
 * offset, writes the end map and the factory config, resets, saves the registers to a file and
 * verifies. showGui registers execute with Gui.addExecutor, and cleanUp disconnects Bta.
 */
using JalveTia;
using static JalveTia.Extras;
using NorneRex;
using static TelbeNix.LabJack;
using Microsoft.Win32;
using DrateNo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;

namespace TelbeNix
{
    static class JobMtkEthKit
    {
        /// <summary>
        /// Lists the setup the operator completes before Start, including the DIP switch and LED
        /// checks, then binds execute and cleanUp to the Start executor on F5.
        /// </summary>
        internal static void showGui(BatchWorkerWindow bww)
        {
            Gui.addLabel(bww, "- Put the camera in its position co-planar to the offset calibration target");
            Gui.addLabel(bww, "- Connect power and LAN to the camera");
            Gui.addLabel(bww, "- Adjust the lens' focus");
            Gui.addLabel(bww, "- Check the DIP switch: As many ON as LIMs");
            Gui.addLabel(bww, "- Check the LIM(s): All infrared LEDs are on");
            Gui.addLabel(bww, "- Turn power on");
            Gui.addLabel(bww, "- Press start");

            Gui.addExecutor(bww, "Start", System.Windows.Input.Key.F5, execute, cleanUp);
        }

        /// <summary>
        /// All list-length and file checks come before Bta.connect, so a bad configuration fails
        /// without touching the device.
        /// </summary>
        static void execute(BatchWorkerWindow bww)
        {
            string operatorId = Config.getInput<string>(bww, Key.OperatorId);
            int prodBatchId = Config.getInput<int>(bww, Key.ProdBatchId);
            string deviceMacAddress = Config.getInput<string>(bww, Key.DeviceMacAddress);
            Executor.jobStart(bww, operatorId, prodBatchId, "station1", 1, 999999);

            Log.beginAction(bww, "Parse inputs");
            DeviceType deviceType = Config.getInput<DeviceType>(bww, Key.DeviceType);
            // This reads the start register map file, which is flashed before the range check.
            string filenameRegisterCheckStart = Config.getInput<string>(bww, Key.FilenameRegisterCheckStart);

            List<uint> calibrationFrequencies = Config.getInputList<uint>(bww, Key.ModulationFrequencies);
            List<uint> offsetIntegrationTimes = Config.getInputList<uint>(bww, Key.OffsetIntegrationTimes);
            // One offset integration time is needed per modulation frequency; 2 frequencies with 1
            // time fail here.
            Check.equal(bww, calibrationFrequencies.Count, offsetIntegrationTimes.Count,
                "ModulationFrequencyCount=" + calibrationFrequencies.Count
                + " != OffsetIntegrationTimeCount=" + offsetIntegrationTimes.Count);
            float offsetTargetDistance = Config.getInput<float>(bww, Key.OffsetTargetDistance);
            uint offsetCalibrationFrameCount = Config.getInput<uint>(bww, Key.OffsetCalibrationFrameCount);
            double maxAllowedOffsetDispersion = Config.getInput<double>(bww, Key.MaxAllowedOffsetDispersion);

            // Check sizes of map_end lists
            List<int> registerCheckEndAddresses = Config.getInputList<int>(bww, Key.RegisterCheckEndAddresses);
            List<ulong> registerCheckEndAddressMasks = Config.getInputList<ulong>(bww, Key.RegisterCheckEndMasks);
            List<ulong> registerCheckEndAddressValuesRaw = Config.getInputList<ulong>(bww, Key.RegisterCheckEndValueRaws);
            // The three lists are checked here because the final Check.registersMaskedValue reads
            // the same three keys as parallel lists.
            Check.equal(bww, registerCheckEndAddresses.Count, registerCheckEndAddressMasks.Count,
                "RegisterCheckEndAddressCount=" + registerCheckEndAddresses.Count
                + " != RegisterCheckEndMaskCount=" + registerCheckEndAddressMasks.Count);
            Check.equal(bww, registerCheckEndAddresses.Count, registerCheckEndAddressValuesRaw.Count,
                "RegisterCheckEndAddressCount=" + registerCheckEndAddresses.Count
                + " != RegisterCheckEndValueRawCount=" + registerCheckEndAddressValuesRaw.Count);

            string filenameRegisterCheckEnd = Config.getInput<string>(bww, Key.FilenameRegisterCheckEnd);
            Check.fileExists(bww, filenameRegisterCheckEnd);

            string filenameFirmware = Config.getInput<string>(bww, Key.FilenameFirmware);
            Check.fileExists(bww, filenameFirmware);
            int firmwareMajor = Config.getInput<int>(bww, Key.FirmwareVersionMajor);
            int firmwareMinor = Config.getInput<int>(bww, Key.FirmwareVersionMinor);

            Bta.connect(bww, Pin.None, 0d, Pin.None, 0, 60, true, true, deviceType, operatorId, prodBatchId);

            DeviceInfo deviceInfo = Bta.getDeviceInfo(bww);
            // Both parts must match to skip the flash: device 2.3 with config 2.3 skips, while
            // device 2.4 with config 2.3 reflashes, so a newer device version is also replaced.
            if (deviceInfo.firmwareVersionMajor != firmwareMajor || deviceInfo.firmwareVersionMinor != firmwareMinor)
            {
                Log.beginAction(bww, "Flash firmware");
                // The bootloader is started before the firmware is written, and
                // resetAndWaitForDevice then waits for the device to come back.
                Bta.runBootloader(bww);
                Bta.flashUpdate(bww, FlashTarget.Firmware, filenameFirmware);
                Bta.resetAndWaitForDevice(bww);
            }

            Log.beginAction(bww, "Flash factory config");
            // The start register map is flashed as the factory config, and the reset comes before
            // the range check so that check reads the restarted device.
            Bta.flashUpdate(bww, FlashTarget.FactoryConfig, filenameRegisterCheckStart);
            Bta.resetAndWaitForDevice(bww);

            Log.beginAction(bww, "Check if registers in range");
            Check.registersInRangeRaw(bww, "#regcheck0");

            Log.beginAction(bww, "Calibrate offset");
            Calibrate.offsetViaCalibCommand(bww);

            Log.beginAction(bww, "Write register map 'end'");
            // Writes the end map to the device registers; writeFactoryConfigToFlash then stores
            // them, and the reset and read-back into as_delivered.bltreg record the state after
            // restart.
            Bta.registersFromFileToDevice(bww, filenameRegisterCheckEnd);

            Log.beginAction(bww, "Write factory map");
            Bta.writeFactoryConfigToFlash(bww);

            Bta.resetAndWaitForDevice(bww);
            Bta.registersFromDeviceToFile(bww, "as_delivered.bltreg");

            Log.beginAction(bww, "Verify offset calibration");
            // Offset verification runs after the reset, against the stored configuration.
            Calibrate.verifyOffset(bww);

            Check.registersMaskedValue(bww, Key.RegisterCheckEndAddresses, Key.RegisterCheckEndMasks,
                Key.RegisterCheckEndValueRaws, "#regcheckend");
        }

        static void cleanUp(BatchWorkerWindow bww, Exception jobException)
        {
            // Disconnects Bta whether or not jobException is set.
            Bta.disconnect(bww);
        }
    }
}
