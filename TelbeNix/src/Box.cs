using JalveTia;
using NorneRex;
using DrateNo;

namespace TelbeNix {
    /// <summary>
    /// This class encapsulates the interface with the box controller (and thus the labjack)
    /// </summary>
    static class Box {
        /// <summary>
        /// reads the door sensor by interfacing with the box and labjack
        /// </summary>
        /// <param name="bww">the current instance of the batchworker Window</param>
        /// <returns>the state of the door sensor</returns>
        internal static bool isDoorOpen(BatchWorkerWindow bww, LogEn log = LogEn.On) {
            return LabJack.readDigital(bww, LabJack.Pin.InDoorSensor, log);
        }
        /// <summary>
        /// checks whether the pan tilt unit is powered by interfacing with the box and the labjack
        /// </summary>
        /// <param name="bww">the current instance of the batchworker Window</param>
        /// <returns>whether the PTU is powered</returns>
        internal static bool isPanTiltUnitPowered(BatchWorkerWindow bww, LogEn log = LogEn.On) {
            // Raw analog reading scaled by 4.9 / 0.3; for example 0.5 becomes about 8.17, which is
            // above 7 and counts as powered.
            var voltage = LabJack.readAnalog(bww, LabJack.Pin.MeasurePanTiltVoltage, (x) => { return x / 0.3 * 4.9; }, log);
            return voltage > 7;
        }
        /// <summary>
        /// checks whether the tray with the PCB is in
        /// </summary>
        /// <param name="bww">the current instance of the batchworker Window</param>
        /// <returns>whether the tray is in</returns>
        internal static bool isTrayIn(BatchWorkerWindow bww, LogEn log = LogEn.On) {
            var voltage = LabJack.readAnalog(bww, LabJack.Pin.MeasureCurrentTrayMagnet, log);
            // Strictly greater, so a reading of exactly 0.023 counts as the tray being out.
            return voltage > 0.023; // we want to make sure that the voltage is bigger then 0.023
        }
    }
}
