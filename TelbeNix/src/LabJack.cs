/*
 * Drives and samples test-fixture I/O lines through device registers and builds functional tests
 * on top of them. Each logical Pin is first mapped with registerPin to a register name plus an
 * optional inverter, kept in the shared bww.labJackPins table. Every later call looks the pin up
 * there and throws if it was never registered. The write, read and analog helpers configure the
 * register with a fixed four-value array before each access and retry on TestFailedException for
 * about five seconds. The test methods combine these helpers with direct Bta register access and
 * frame capture to check inputs, outputs and trigger lines against expected values.
 */
using JalveTia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TelbeNix {
    static class LabJack {
        /// <summary>
        /// Logical fixture lines that are resolved to registers at run time; None is a sentinel
        /// that writeDigital and toggleOnOff skip silently.
        /// </summary>
        public enum Pin {
            OutPowerDeviceCommon,
            OutPowerDevicePoe,
            OutPowerTester,
            OutResetCmImx,
            OutResetTim,
            OutFactoryResetTim,
            OutPowerEnableTim,
            OutFrameTriggerIn,
            CountFrameTriggerOut,
            OutTriggerLoopback,
            InGpOutput1,
            InGpOutput2,
            OutGpInput1,
            OutGpInput2,
            OutRangeConfig0CurrentMeasurement,
            OutRangeConfig1CurrentMeasurement,
            OutRangeConfig2CurrentMeasurement,
            OutResetCurrentMeasurementPeak,
            MeasureDeviceCurrent,
            MeasureDeviceCurrentPeak,
            MeasureDeviceVoltage,
            MeasurePwmFan,
            OutPowerTrayMagnet,
            OutPowerPanTilt,
            InDoorSensor,
            MeasureCurrentTrayMagnet,
            MeasurePanTiltVoltage,
            OutPowerLedSpots,
            None,
        }


        /// <summary>
        /// Adds one pin mapping to the window's table; a null inverter becomes the identity, so
        /// lookups never return null. Registering the same pin twice throws instead of overwriting,
        /// so each window must register each pin at most once.
        /// </summary>
        internal static void registerPin(BatchWorkerWindow bww, Pin pin, LorvedorRegisterName registerName, Func<bool, bool> inverter = null) {
            if (inverter == null)
                inverter = (a) => a;

            if (bww.labJackPins.Keys.Contains(pin))
                throw new TestFailedException("Lab Jack pin " + pin + " already registered!");

            bww.labJackPins.Add(pin, new Tuple<LorvedorRegisterName, Func<bool, bool>>(registerName, inverter));
        }

        /// <summary>
        /// Returns only the register name from the stored pair; an unregistered pin throws,
        /// including None unless None was registered explicitly.
        /// </summary>
        internal static LorvedorRegisterName getPin(BatchWorkerWindow bww, Pin pin) {
            if (!bww.labJackPins.Keys.Contains(pin))
                throw new TestFailedException("Lab Jack pin " + pin + " not registered!");

            return bww.labJackPins[pin].Item1;
        }

        /// <summary>
        /// Returns the boolean mapping applied between logical and physical state; callers such as
        /// testTriggerIn use it to build raw values themselves.
        /// </summary>
        internal static Func<bool, bool> getInverter(BatchWorkerWindow bww, Pin pin) {
            if (!bww.labJackPins.Keys.Contains(pin))
                throw new TestFailedException("Lab Jack pin " + pin + " not registered!");

            return bww.labJackPins[pin].Item2;
        }




        /// <summary>
        /// Sets a digital line, retrying on TestFailedException. The inverter is applied before
        /// logging, so the log shows the physical level being written.
        /// </summary>
        internal static void writeDigital(BatchWorkerWindow bww, Pin pin, bool onNotOff, LogEn logEn = LogEn.On) {
            if (pin == Pin.None)
                return;

            var registerName = getPin(bww, pin);

            onNotOff = getInverter(bww, pin)(onNotOff);
            if (logEn == LogEn.On) Log.beginAction(bww, "LabJack: Turning " + (onNotOff ? "on: " : "off: ") + pin + " (" + registerName + ")");

            // Retry budget: with instant failures, attempts run at about 0 s, 2 s and 4 s, the
            // check after the third sleep sees 6 s > 5 s, and the method throws after three tries.
            // Other exception types are not caught and propagate at once.
            var timeoutDateTime = DateTime.Now.Add(TimeSpan.FromSeconds(5));

            while (true) {
                try {
                    // The last array element carries the physical state as 1 or 0; the first three
                    // values are written unchanged on every digital write.
                    Bta.writeRegister(bww, registerName, new double[] { 0, 1, 0, onNotOff ? 1 : 0 }, false, LogEn.Off);
                    if (logEn == LogEn.On) Log.appendOk(bww);
                    // A success leaves the loop before the deadline check, so a write that
                    // succeeds late still returns normally.
                    break;
                } catch (TestFailedException e) {
                    if (logEn == LogEn.On) Log.appendResult(bww, e.Message);
                    Thread.Sleep(2000);
                }

                if (DateTime.Now > timeoutDateTime)
                    throw new TestFailedException("Timeout in LabJack.writeDigital");
            }
        }

        /// <summary>
        /// Pulses a line on for about 100 ms and then off. The inner writes pass logical true and
        /// false, so an inverting pin is driven low and then high. Inner logging is suppressed, and
        /// one OK line covers the whole pulse.
        /// </summary>
        internal static void toggleOnOff(BatchWorkerWindow bww, Pin pin, LogEn logEn = LogEn.On) {
            if (pin == Pin.None)
                return;

            var registerName = getPin(bww, pin);
            if (logEn == LogEn.On) Log.beginAction(bww, "LabJack: Toggling on, off: " + pin + " (" + registerName + ")");

            LabJack.writeDigital(bww, pin, true, LogEn.Off);
            Thread.Sleep(100);
            LabJack.writeDigital(bww, pin, false, LogEn.Off);
            if (logEn == LogEn.On) Log.appendOk(bww);
        }

        /// <summary>
        /// Reads a digital line and returns its logical state after the inverter, using the same
        /// five-second retry scheme as writeDigital. Unlike writeDigital, it has no early return
        /// for None.
        /// </summary>
        internal static bool readDigital(BatchWorkerWindow bww, Pin pin, LogEn logEn = LogEn.On) {
            var registerName = getPin(bww, pin);
            if (logEn == LogEn.On) Log.beginAction(bww, "LabJack: Reading " + pin + " (" + registerName + ")");


            var timeoutDateTime = DateTime.Now.Add(TimeSpan.FromSeconds(5));

            while (true) {
                try {
                    // The register is reconfigured with a different array before every read
                    // attempt, so a line that was last driven as an output is switched over to
                    // reading each time.
                    Bta.writeRegister(bww, registerName, new double[] { 0, 1, 1, 0 }, false, LogEn.Off);

                    LorvedorRegister reg = Bta.readRegister(bww, registerName, LogEn.Off);
                    if (logEn == LogEn.On) Log.appendResult(bww, reg["Value"].ToString());
                    // A raw value above zero counts as high, and the inverter then maps it to the
                    // logical state the caller sees.
                    return getInverter(bww, pin)(reg["value"] > 0);
                } catch (TestFailedException e) {
                    if (logEn == LogEn.On) Log.appendResult(bww, e.Message);
                    Thread.Sleep(2000);
                }

                if (DateTime.Now > timeoutDateTime)
                    throw new TestFailedException("Timeout in LabJack.readDigital");
            }
        }

        /// <summary>
        /// Identity-conversion overload: returns the raw register value.
        /// </summary>
        internal static double readAnalog(BatchWorkerWindow bww, Pin pin, LogEn logEn = LogEn.On, string csvTag = null) {
            return readAnalog(bww, pin, (x) => x, logEn, csvTag);
        }

        /// <summary>
        /// Overload that forwards customSuffix as the csvTag, which only prefixes the log line.
        /// </summary>
        internal static double readAnalog(BatchWorkerWindow bww, Pin pin, Func<double, double> f, string customSuffix, LogEn logEn = LogEn.On) {
            return readAnalog(bww, pin, f, logEn, customSuffix);
        }

        /// <summary>
        /// Reads an analog register, applies f to its Value field, and logs and returns the
        /// converted value. It retries like the digital helpers, and an exception thrown by f
        /// itself is only retried if it is a TestFailedException.
        /// </summary>
        internal static double readAnalog(BatchWorkerWindow bww, Pin pin, Func<double, double> f, LogEn logEn = LogEn.On, string csvTag = null) {
            var registerName = getPin(bww, pin);
            // A csvTag such as "#PeakCurrent" is prepended to the log line. This lets tagged
            // results be found in the log.
            if (logEn == LogEn.On) Log.beginAction(bww, (csvTag == null ? "" : csvTag + " ") + "Labjack: Reading " + pin + " (" + registerName + ") ");

            var timeoutDateTime = DateTime.Now.Add(TimeSpan.FromSeconds(5));

            while (true) {
                try {
                    Bta.writeRegister(bww, registerName, new double[] { 0, 2, 1, 0 }, false, LogEn.Off);
                    var reg = Bta.readRegister(bww, registerName, LogEn.Off);
                    var value = f(reg["Value"]);
                    if (logEn == LogEn.On) Log.appendResult(bww, value.toString());
                    return value;
                } catch (TestFailedException e) {
                    if (logEn == LogEn.On) Log.appendResult(bww, e.Message);
                    Thread.Sleep(2000);
                }

                if (DateTime.Now > timeoutDateTime)
                    throw new TestFailedException("Timeout in LabJack.readAnalog");
            }
        }

        /// <summary>
        /// Clears the peak measurement, records the chosen pin to CSV for secondsDuration, and then
        /// logs the peak. The peak is always read from MeasureDeviceCurrentPeak, whatever pin was
        /// recorded, and it is converted with the same function.
        /// </summary>
        internal static void plotCurrent(BatchWorkerWindow bww, Pin pin, Func<double, double> millivoltToAmpere, double secondsDuration, string flename) {
            // The reset pulse comes first, so the peak read afterwards covers only the recording
            // window.
            LabJack.toggleOnOff(bww, Pin.OutResetCurrentMeasurementPeak);

            LabJack.analogToCsv(bww, pin, millivoltToAmpere, secondsDuration, flename);
            LabJack.readAnalog(bww, Pin.MeasureDeviceCurrentPeak, millivoltToAmpere, LogEn.On, "#PeakCurrent");
        }

        /// <summary>
        /// Samples an analog register as fast as the loop runs for secondsDuration, then appends a
        /// header and all samples to a semicolon-separated CSV file and logs their average, minimum
        /// and maximum.
        /// </summary>
        internal static void analogToCsv(BatchWorkerWindow bww, Pin pin, Func<double, double> f, double secondsDuration, string filename = "currentMeasurment.csv") {
            var registerName = getPin(bww, pin);
            Log.beginAction(bww, "Logging for " + secondsDuration + "s: " + pin + " (" + registerName + ") to CSV " + filename);

            // The register is configured once before sampling, unlike readAnalog, which does so on
            // every attempt.
            Bta.writeRegister(bww, registerName, new double[] { 0, 2, 1, 0 }, false, LogEn.Off);

            // The capacity of 2000 samples per second is only a preallocation; the lists grow if
            // more samples arrive. A duration of 0.5 s reserves 1000 entries.
            var t = new List<double>((int)(secondsDuration * 2000));
            var v = new List<double>((int)(secondsDuration * 2000));

            var startDateTime = DateTime.UtcNow;
            while (true) {
                // The timestamp is taken before the read, so each sample's time marks when its
                // read started, relative to the start of sampling.
                var nowDeltaSeconds = DateTime.UtcNow.Subtract(startDateTime).TotalSeconds;
                try {
                    LorvedorRegister reg;
                    // Reads the API directly, with no retries or logging. Samples whose status is
                    // not Ok are dropped, and all exceptions are swallowed, so a failing device
                    // just yields fewer samples.
                    if (bww.lorvedorTofApi.readRegister(registerName, out reg) == Status.Ok) {
                        t.Add(nowDeltaSeconds);
                        v.Add(f(reg["Value"]));
                    }
                } catch { }

                // The loop stops on the first pass after the deadline, and that last pass still
                // stores a sample, so the final timestamp can slightly exceed secondsDuration.
                if (nowDeltaSeconds > secondsDuration)
                    break;
            }

            // This check must come before Average, Min and Max, which throw on an empty sequence.
            Check.notEqual(bww, t.Count, 0, "LabJack: analogToCsv: No values could be read from LabJack");
            File.appendCsv(bww, "time [s]; " + pin, filename, LogEn.Off);
            // German culture formats decimals with a comma; for example, 1.5 becomes "1,5". Fields
            // are separated by semicolons so the comma does not clash with them.
            var culture = new CultureInfo("de-de");
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
                sb.Append(t[i].ToString(culture) + ";" + v[i].ToString(culture) + Environment.NewLine);

            File.appendCsv(bww, sb.ToString(), filename, LogEn.Off);
            Log.appendResult(bww, v.Count + " samples:  avg=" + v.Average().toString() + "  min=" + v.Min().toString() + "  max=" + v.Max().toString());
        }

        /// <summary>
        /// Drives general input 1 high, low and high again, waiting 50 ms after each change. Each
        /// time it expects the device's IoState0 field to read the inverse: 0 when the line is
        /// driven true and 1 when false. The field name is a parameter, so the same sequence works
        /// for other field layouts.
        /// </summary>
        internal static void testDigitalInput1(BatchWorkerWindow bww, string registerValueName = "In1") {
            Log.beginAction(bww, "Testing digital inputs");

            LabJack.writeDigital(bww, Pin.OutGpInput1, true, LogEn.On);
            Thread.Sleep(50);
            var reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg[registerValueName], 0, "IN1 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, false, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg[registerValueName], 1, "IN1 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, true, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg[registerValueName], 0, "IN1 does not read the correct value");

            Log.appendOk(bww);
        }

        /// <summary>
        /// Runs general inputs 1 and 2 through all four drive combinations and ends with both true.
        /// Each field must read the inverse of its own line, which also shows that the two lines do
        /// not affect each other.
        /// </summary>
        internal static void testDigitalInputs2(BatchWorkerWindow bww) {
            Log.beginAction(bww, "Testing digital inputs");

            LabJack.writeDigital(bww, Pin.OutGpInput1, true, LogEn.On);
            LabJack.writeDigital(bww, Pin.OutGpInput2, true, LogEn.On);
            Thread.Sleep(50);
            var reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg["In1"], 0, "IN1 does not read the correct value");
            Check.equal(bww, reg["In2"], 0, "IN2 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, false, LogEn.On);
            LabJack.writeDigital(bww, Pin.OutGpInput2, true, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg["In1"], 1, "IN1 does not read the correct value");
            Check.equal(bww, reg["In2"], 0, "IN2 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, true, LogEn.On);
            LabJack.writeDigital(bww, Pin.OutGpInput2, false, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg["In1"], 0, "IN1 does not read the correct value");
            Check.equal(bww, reg["In2"], 1, "IN2 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, false, LogEn.On);
            LabJack.writeDigital(bww, Pin.OutGpInput2, false, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg["In1"], 1, "IN1 does not read the correct value");
            Check.equal(bww, reg["In2"], 1, "IN2 does not read the correct value");

            LabJack.writeDigital(bww, Pin.OutGpInput1, true, LogEn.On);
            LabJack.writeDigital(bww, Pin.OutGpInput2, true, LogEn.On);
            Thread.Sleep(50);
            reg = Bta.readRegister(bww, "IoState0", LogEn.Off);
            Check.equal(bww, reg["In1"], 0, "IN1 does not read the correct value");
            Check.equal(bww, reg["In2"], 0, "IN2 does not read the correct value");

            Log.appendOk(bww);
        }

        /// <summary>
        /// Sets device output 1 through IoState0 to 0, then 1, then 0, and reads the result back on
        /// the LabJack. Field value 0 must read true and 1 must read false, and the sequence leaves
        /// Out1 at 0.
        /// </summary>
        internal static void testDigitalOutput1(BatchWorkerWindow bww) {
            Log.beginAction(bww, "Testing digital outputs");

            var reg = Bta.readRegister(bww, "IoState0", LogEn.Off);

            Bta.writeRegister(bww, "IoState0", "Out1", 0.0, true, LogEn.Off);
            Thread.Sleep(50);
            bool value = LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On);
            Check.equal(bww, value, true, "OUT1 does not produce the correct value");


            Bta.writeRegister(bww, "IoState0", "Out1", 1.0, true, LogEn.Off);
            Thread.Sleep(50);
            value = LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On);
            Check.equal(bww, value, false, "OUT1 does not produce the correct value");


            Bta.writeRegister(bww, "IoState0", "Out1", 0.0, true, LogEn.Off);
            Thread.Sleep(50);
            value = LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On);
            Check.equal(bww, value, true, "OUT1 does not produce the correct value");

            Log.appendOk(bww);
        }

        /// <summary>
        /// Two-output version. It edits the fields of one register object read at the start and
        /// writes the whole register back, so other IoState0 fields keep the values read at the
        /// start. It covers all four combinations and finishes with both outputs at 0.
        /// </summary>
        internal static void testDigitalOutputs2(BatchWorkerWindow bww) {
            Log.beginAction(bww, "Testing digital outputs");

            var reg = Bta.readRegister(bww, "IoState0", LogEn.Off);

            reg["Out1"] = 0.0;
            reg["Out2"] = 0.0;
            Bta.writeRegister(bww, reg, true, LogEn.Off);
            Thread.Sleep(50);
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On), true, "OUT1 does not produce the correct value");
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput2, LogEn.On), true, "OUT2 does not produce the correct value");

            reg["Out1"] = 1.0;
            reg["Out2"] = 0.0;
            Bta.writeRegister(bww, reg, true, LogEn.Off);
            Thread.Sleep(50);
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On), false, "OUT1 does not produce the correct value");
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput2, LogEn.On), true, "OUT2 does not produce the correct value");

            reg["Out1"] = 0.0;
            reg["Out2"] = 1.0;
            Bta.writeRegister(bww, reg, true, LogEn.Off);
            Thread.Sleep(50);
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On), true, "OUT1 does not produce the correct value");
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput2, LogEn.On), false, "OUT2 does not produce the correct value");

            reg["Out1"] = 1.0;
            reg["Out2"] = 1.0;
            Bta.writeRegister(bww, reg, true, LogEn.Off);
            Thread.Sleep(50);
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On), false, "OUT1 does not produce the correct value");
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput2, LogEn.On), false, "OUT2 does not produce the correct value");

            reg["Out1"] = 0.0;
            reg["Out2"] = 0.0;
            Bta.writeRegister(bww, reg, true, LogEn.Off);
            Thread.Sleep(50);
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput1, LogEn.On), true, "OUT1 does not produce the correct value");
            Check.equal(bww, LabJack.readDigital(bww, Pin.InGpOutput2, LogEn.On), true, "OUT2 does not produce the correct value");

            Log.appendOk(bww);
        }

        internal static void testTriggerIn(BatchWorkerWindow bww) {
            Log.beginAction(bww, "Testing trigger in");

            // The raw register and inverter are fetched here because the pulse below writes
            // physical values directly instead of going through writeDigital.
            var registerName = LabJack.getPin(bww, Pin.OutFrameTriggerIn);
            var inverter = LabJack.getInverter(bww, Pin.OutFrameTriggerIn);

            // The line is set to physical 1 before the video mode is switched off and frames are
            // requested.
            Bta.writeRegister(bww, registerName, new double[] { 0, 1, 0, 1 }, false, LogEn.Off);
            // turnOffVideoMode returns the previous mode, which is restored before the checks, so
            // a failed check does not leave video mode off.
            var hdrmode = Operations.turnOffVideoMode(bww, LogEn.Off);
            var frames = new LorvedorFrame[84];
            // For each of 84 frames, Bta.getFrame is given a callback that writes two opposite
            // levels about 2 ms apart. With the identity inverter it writes 1 then 0; with a
            // negating inverter it writes 0 then 1.
            for (int k = 0; k < frames.Length; k++)
                frames[k] = Bta.getFrame(bww, 2000, () => {
                    Bta.writeRegister(bww, registerName, new double[] { 0, 1, 0, inverter(false) ? 0 : 1 }, false, LogEn.Off);
                    System.Threading.Thread.Sleep(2);
                    Bta.writeRegister(bww, registerName, new double[] { 0, 1, 0, inverter(false) ? 1 : 0 }, false, LogEn.Off);
                }, LogEn.Off);
            Operations.restoreVideoMode(bww, hdrmode, LogEn.Off);

            // The 84 frames give 83 comparisons; each frame counter must be exactly one above the
            // previous one, so any skipped or repeated frame fails the test.
            for (int k = 1; k < 84; k++)
                Check.equal(bww, frames[k - 1].frameCounter, frames[k].frameCounter - 1u, "opTestTriggerIn: Unexpected frameCounter!");

            Log.appendOk(bww);
        }

        /// <summary>
        /// Counts pulses on the trigger-out counter pin across 84 software triggers fired 32 ms
        /// apart. The difference between the counter readings before and after must be exactly 84.
        /// </summary>
        internal static void testTriggerOut(BatchWorkerWindow bww) {
            Log.beginAction(bww, "Testing trigger out");
            var registerNameValue = LabJack.getPin(bww, Pin.CountFrameTriggerOut);

            var hdrmode = Operations.turnOffVideoMode(bww, LogEn.Off);
            // Trigger0 and the counter register are configured before the first counter read, so
            // the baseline reading is taken in the same configuration as the final one.
            Bta.writeRegister(bww, LorvedorRegisterName.Trigger0, new double[] { 0, 0, 1, 0 }, false, LogEn.Off);
            Bta.writeRegister(bww, registerNameValue, new double[] { 0, 4, 1, 0 }, false, LogEn.Off);
            var reg1 = Bta.readRegister(bww, registerNameValue, LogEn.Off);
            for (int k = 0; k < 84; k++) {
                Bta.writeRegister(bww, "Mode0", "SoftwareTrigger", 1, false, LogEn.Off);
                Thread.Sleep(32);
            }
            var reg2 = Bta.readRegister(bww, registerNameValue, LogEn.Off);
            Operations.restoreVideoMode(bww, hdrmode, LogEn.Off);

            // Only the difference is checked, so the counter does not have to start at zero.
            Check.equal(bww, reg2["Value"] - reg1["Value"], 84, "opTestTriggerOut: Unexpected counter value!");

            Log.appendOk(bww);
        }

        /// <summary>
        /// Enables the loopback line, fires one software trigger and fetches frames through
        /// Bta.getFrames with the arguments 50 and 5000. It then disables loopback and requires the
        /// frame stream to stop within about three seconds.
        /// </summary>
        internal static void testTriggerLoopback(BatchWorkerWindow bww, LabJack.Pin enableLoopback) {
            Log.beginAction(bww, "Testing Trigger loopback");

            var oldMode = Operations.turnOffVideoMode(bww, LogEn.On);
            LabJack.writeDigital(bww, enableLoopback, true);
            // A 250 ms pause follows enabling loopback, before the software trigger is written.
            Thread.Sleep(250);
            Bta.writeRegister(bww, "Mode0", "SoftwareTrigger", 1, false, LogEn.On);
            Bta.getFrames(bww, 50, 5000, LogEn.On);
            LabJack.writeDigital(bww, enableLoopback, false);

            var timedOut = false;
            // Frames are requested with a 500 ms timeout until a three-second deadline. Any
            // exception from getFrame ends the loop and is treated as the stream having stopped.
            // If frames are still arriving when the deadline passes, the test fails.
            try {
                var timeoutDateTime = DateTime.Now.Add(TimeSpan.FromSeconds(3));
                while (true) {
                    Bta.getFrame(bww, 500, null, LogEn.Off);
                    if (DateTime.Now > timeoutDateTime) {
                        timedOut = true;
                        break;
                    }
                }
            } catch { }

            if (timedOut)
                throw new TestFailedException("Timeout: Trigger loopback disabled, but stream doesn't cease");

            // Video mode is restored only on the success path; the timeout throw above skips this
            // line.
            Operations.restoreVideoMode(bww, oldMode, LogEn.On);

            Log.appendOk(bww);
        }

    }
}
