/*
 * Test assertions for a batch worker. Each check compares a plain value, a hardware register
 * readout, frame pixel statistics or a file's presence against what is expected. When a check
 * fails, it writes an "ERROR"-style line to the worker's log with Log.comment and throws
 * TestFailedException, which stops the calling test. Register checks read through Bta.readRegister
 * or bww.lorvedorTofApi.readRegister, and take their expectations from parallel Config lists whose
 * lengths are compared with equal before they are indexed together. Many checks open a log entry
 * with Log.beginAction, then add the read value with appendResult and close with appendOk, so
 * calls must come in that order for the log to line up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WinForms = System.Windows.Forms;
using JalveTia;
using static JalveTia.Extras;
using System.Text.RegularExpressions;

// Functions for Checks
namespace TelbeNix
{
    static class Check
    {
        /// <summary>
        /// Passes only for Ok, OkNag and DebugOn. Any other Status fails, and the message shows the
        /// status name followed by the caller's text.
        /// </summary>
        internal static void status(BatchWorkerWindow bww, Status status, string textInCaseOfError)
        {
            if (status != Status.Ok && status != Status.OkNag  && status != Status.DebugOn)
            {
                string message = "ERROR: checkStatus: " + status + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }

        }

        internal static void notNull(BatchWorkerWindow bww, object obj, string textInCaseOfError)
        {
            if (obj == null)
            {
                string message = "ERROR: checkNotNull: null" + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// The parameters are dynamic, so &lt; and &gt; are bound at runtime for whatever types
        /// arrive, such as an int against a double. Both bounds are inclusive: value 5 with min 5
        /// and max 10 passes, while 4 or 11 fails. Types that have no comparison operator throw
        /// RuntimeBinderException rather than TestFailedException.
        /// </summary>
        internal static void minMax(BatchWorkerWindow bww, dynamic value, dynamic min, dynamic max, string textInCaseOfError)
        {
            if (value < min)
            {
                string message = "ERROR: checkMinMax: " + value + " < " + min + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }

            if (value > max)
            {
                string message = "ERROR: checkMinMax: " + value + " > " + max + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// Uses runtime-bound != on dynamic values, so numbers compare by value across types (3
        /// equals 3.0). Strings compare by content through string's operator.
        /// </summary>
        internal static void equal(BatchWorkerWindow bww, dynamic value1, dynamic value2, string textInCaseOfError)
        {
            if (value1 != value2)
            {
                string message = "ERROR: checkEqual: " + value1 + " != " + value2 + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        internal static void notEqual(BatchWorkerWindow bww, dynamic value1, dynamic value2, string textInCaseOfError)
        {
            if (value1 == value2)
            {
                string message = "ERROR: checkNotEqual: " + value1  + " == " + value2 + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// Regex.IsMatch succeeds on a match anywhere in the input, so the pattern needs ^ and $ to
        /// require a full-string match.
        /// </summary>
        internal static void regex(BatchWorkerWindow bww, string input, string pattern, string textInCaseOfError)
        {
            if (!Regex.IsMatch(input, pattern))
            {
                string message = "ERROR: checkRegex: '" + pattern + "' not a match in '" + input + "'" + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// Fails only when both flags are true; any other combination passes.
        /// </summary>
        internal static void nand(BatchWorkerWindow bww, bool value1, bool value2, string textInCaseOfError)
        {
            if (value1 && value2)
            {
                string message = "ERROR: checkNand: " + value1 + " && " + value2 + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// The tolerance is a percentage of |valueWouldLike|, and both edges of the band are
        /// inclusive. For valueWouldLike 200 and tolerance 5 the band is [190, 210], so 211 fails
        /// with "211 &gt; 200" and the off figure reads about 0.5%. When valueWouldLike is 0 the
        /// band has zero width, so only exactly 0 passes.
        /// </summary>
        internal static void equal(BatchWorkerWindow bww, double value, double valueWouldLike, double tolerance, string textInCaseOfError)
        {
            if (value < valueWouldLike - Math.Abs(valueWouldLike) *tolerance/100)
            {
                string message = "ERROR: checkEqual: " + value + " < " + valueWouldLike + ", " + tolerance.percString() + " (" + ((value-valueWouldLike)/valueWouldLike*100).percString() + " off)"+ Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
            if (value > valueWouldLike + Math.Abs(valueWouldLike) * tolerance/100)
            {
                string message = "ERROR: checkEqual: " + value + " > " + valueWouldLike+ ", " + tolerance.percString() + " (" + ((value - valueWouldLike) / valueWouldLike * 100).percString() + " off)" + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        internal static void isTrue(BatchWorkerWindow bww, bool value, string textInCaseOfError)
        {
            if (!value)
            {
                string message = "ERROR: checkTrue: false" + Utils.nl + "ERROR: " + textInCaseOfError;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }

        /// <summary>
        /// Reads the register by name with its own logging turned off, shows the value as the
        /// result of this check's action, and then needs an exact double match with no tolerance.
        /// </summary>
        internal static void register(BatchWorkerWindow bww, string name, string nameSub, double valueWouldLike, LogEn logEn = LogEn.On)
        {
            if(logEn == LogEn.On) Log.beginAction(bww, "Checking register " +name + " (" + nameSub + ")");
            double valueIs = Bta.readRegister(bww, name, LogEn.Off)[nameSub];
            if (logEn == LogEn.On) Log.appendResult(bww, valueIs.ToString());
            if (valueIs != valueWouldLike)
            {
                string message = "ERROR: Register " + name + " (" + nameSub + ") is " + valueIs + " instead of " + valueWouldLike;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }


        /// <summary>
        /// Scans device status registers for set error flags, looping over frame modes, then
        /// check-area addresses, then status register names. Config supplies the addresses and
        /// names; each name's flag list comes from a key built as "RegisterCheckStatusErrorFlags"
        /// plus that name. Bta.setBasics changes device settings as it goes and leaves the last
        /// mode and area selected. The first nonzero flag throws, so later areas and modes are not
        /// read.
        /// </summary>
        internal static void errorFlags(BatchWorkerWindow bww, params FrameMode[] frameModes)
        {
            Log.beginAction(bww, "Checking status registers for error flags");
            List<uint> checkAreas = Config.uil(Key.RegisterCheckAreaAddresses, bww);
            List<string> checkStatusNames = Config.sl(Key.RegisterCheckStatusNames, bww);
            List<List<string>> checkStatusErrorFlags = new List<List<string>>();
            foreach (string checkStatusName in checkStatusNames)
            {
                checkStatusErrorFlags.Add(Config.getList<string>("RegisterCheckStatusErrorFlags" + checkStatusName, bww));

            }

            equal(bww, checkStatusNames.Count(), checkStatusErrorFlags.Count(), "Check.errorFlags: invalid parameter");

            foreach (FrameMode fm in frameModes)
            {
                // Only the frame-mode argument is given here; the check area is applied in the
                // inner loop through the third argument.
                Bta.setBasics(bww, null, fm, null, null, null, LogEn.On);

                foreach (uint checkArea in checkAreas)
                {
                    Bta.setBasics(bww, null, null, checkArea, null, null);

                    for (int i = 0; i < checkStatusNames.Count(); i++)
                    {
                        string checkStatusName = checkStatusNames.ElementAt(i);
                        IEnumerable<string> checkStatusErrorFlag = checkStatusErrorFlags.ElementAt(i);

                        // The register is read once per area and status name, and all of its
                        // listed flags are then tested against that single readout.
                        LorvedorRegister statusRegister = Bta.readRegister(bww, checkStatusName, LogEn.On);
                        foreach (string keyStatusRegErrorFlag in checkStatusErrorFlag)
                        {
                            dynamic dynValueIs = statusRegister[keyStatusRegErrorFlag];
                            // Compares with dynamic, so the field may be of any numeric type; any
                            // nonzero value counts as a set flag.
                            if (dynValueIs != 0)
                            {
                                string message = "Error: Flag " + checkStatusName + "[" + keyStatusRegErrorFlag + "] is set";
                                Log.comment(bww, Utils.nl + message);
                                throw new TestFailedException(message);
                            }
                        }
                    }
                }
            }
            Log.appendOk(bww);
        }
        


        /// <summary>
        /// Checks named register fields against configured bounds. Entry i of names, field names,
        /// mins and maxes describes one check, so the three length checks guard that pairing before
        /// any read. The token prefixes each per-register log line.
        /// </summary>
        internal static void registersInRange(BatchWorkerWindow bww, string token)
        {

            IEnumerable<string> checkNames = Config.sl(Key.RegisterCheckNames, bww);
            IEnumerable<string> checkValueNames = Config.sl(Key.RegisterCheckValueNames, bww);
            IEnumerable<double> checkMins = Config.dl(Key.RegisterCheckMins, bww);
            IEnumerable<double> checkMaxs = Config.dl(Key.RegisterCheckMaxes, bww);
            equal(bww, checkNames.Count(), checkValueNames.Count(), "registerCheckNames != registerCheckValueNames");
            equal(bww, checkNames.Count(), checkMins.Count(), "registerCheckNames != registerCheckMins");
            equal(bww, checkNames.Count(), checkMaxs.Count(), "registerCheckNames != registerCheckMaxs");

            Log.beginAction(bww, "Registers in range tests");
           
            for (int i = 0; i < checkNames.Count(); i++)
            {
                Log.beginAction(bww, token + " Checking " + checkNames.ElementAt(i) + "(" + checkValueNames.ElementAt(i) + ") to be within " + checkMins.ElementAt(i) + " and " + checkMaxs.ElementAt(i));
                LorvedorRegister blreg;
                // The status is checked before blreg is used, so a failed read stops the test
                // before a field is indexed.
                Status status = bww.lorvedorTofApi.readRegister(checkNames.ElementAt(i), out blreg);
                Check.status(bww, status, "in readRegister " + checkNames.ElementAt(i));
                Log.appendResult(bww, blreg[checkValueNames.ElementAt(i)].ToString());

                // The field value goes through dynamic minMax, so the double bounds from Config
                // are compared with whatever type the register field holds.
                minMax(bww, blreg[checkValueNames.ElementAt(i)], checkMins.ElementAt(i), checkMaxs.ElementAt(i), checkNames.ElementAt(i) + "(" + checkValueNames.ElementAt(i) + ") outside of bounds!");
            }
            Log.appendOk(bww);
        }


        /// <summary>
        /// Like registersInRange, but it works with register addresses and raw min/max values. Each
        /// bound is wrapped in a LorvedorRegister copied from the register just read, with its
        /// rawValue replaced, so the log shows the bounds formatted the same way as the register
        /// itself.
        /// </summary>
        internal static void registersInRangeRaw(BatchWorkerWindow bww, string token)
        {
            Log.beginAction(bww, "Check if register(s) in range");
            IEnumerable<int> checkAddresses = Config.il(Key.RegisterCheckAddresses, bww);
            IEnumerable<ulong> checkMins = Config.ui64l(Key.RegisterCheckRawMins, bww);
            IEnumerable<ulong> checkMaxs = Config.ui64l(Key.RegisterCheckRawMaxes, bww);
            equal(bww, checkAddresses.Count(), checkMins.Count(), "RegisterCheckAddressCount=" + checkAddresses.Count() + " != RegisterCheckValueRawMinCount=" + checkMins.Count());
            equal(bww, checkAddresses.Count(), checkMaxs.Count(), "RegisterCheckAddressCount=" + checkAddresses.Count() + " != RegisterCheckValueRawMaxCount=" + checkMaxs.Count());
            for (int i = 0; i < checkAddresses.Count(); i++)
            {
                int address = checkAddresses.ElementAt(i);
                LorvedorRegister blr;
                Status status = bww.lorvedorTofApi.readRegister(address, out blr);
                
                // Formats the address as four lowercase hex digits in the failure text, for
                // example 0x00a4.
                Check.status(bww, status, "in readRegister 0x" + address.ToString("x4"));
                LorvedorRegister blreg_min = new LorvedorRegister(blr, null);
                blreg_min.rawValue = checkMins.ElementAt(i);
                LorvedorRegister blreg_max = new LorvedorRegister(blr, null);
                blreg_max.rawValue = checkMaxs.ElementAt(i);

                Log.beginAction(bww, token + " Checking " + blr.name + " to be within " + blreg_min.ToString() + " and " + blreg_max.ToString());
                Log.appendResult(bww, blr.ToString());
                minMax(bww, blr.rawValue, blreg_min.rawValue, blreg_max.rawValue, blr.name + " outside of bounds!");
            }
        }

        /// <summary>
        /// Compares each register, after ANDing it with a mask, against an expected raw value; the
        /// Key arguments choose which Config lists supply addresses, masks and values. For example,
        /// raw 0x1234 with mask 0x00F0 gives 0x0030, which must equal the expected raw value
        /// exactly. Any failing register stops the loop.
        /// </summary>
        internal static void registersMaskedValue(BatchWorkerWindow bww, Key registerCheckAddresses, Key registerCheckMasks, Key registerCheckValuesRaw, string token)
        {
            Log.beginAction(bww, token + " Checking masked registers");
            IEnumerable<int> checkAddresses = Config.il(registerCheckAddresses, bww);
            IEnumerable<ulong> checkMasks = Config.ui64l(registerCheckMasks, bww);
            IEnumerable<ulong> checkValuesRaw = Config.ui64l(registerCheckValuesRaw, bww);
            

            for (int i = 0; i < checkAddresses.Count(); i++)
            {
                // The counter is reset for each register. Every exception is retried, including a
                // failed comparison as well as a failed read: the first three failures re-read,
                // and the fourth failure rethrows the original exception, so a register gets at
                // most four attempts.
                int retries = 0;
                while (true)
                {
                    try
                    {
                        LorvedorRegister blr;
                        Status status = bww.lorvedorTofApi.readRegister(checkAddresses.ElementAt(i), out blr);
                        Check.status(bww, status, "in readRegister 0x" + checkAddresses.ElementAt(i).ToString("x4"));

                        LorvedorRegister blreg_value = new LorvedorRegister(blr, blr.rawValue & checkMasks.ElementAt(i));
                        LorvedorRegister blreg_valueWouldLike = new LorvedorRegister(blr, checkValuesRaw.ElementAt(i));
                        // Logged on every attempt, so a retried register shows several lines
                        // before it either passes or fails.
                        Log.comment(bww, blr.name + " " +blreg_value.getDescriptionWithValues());
                        string message = blr.name.PadRight(20) + " " + blreg_value.getDescriptionWithValues() + Utils.nl + "!= ".PadRight(20) + " " + blreg_valueWouldLike.getDescriptionWithValues();
                        equal(bww, blreg_value.rawValue, blreg_valueWouldLike.rawValue, message);
                    }
                    catch
                    {
                        if (++retries > 3)
                            throw;
                        continue;
                    }
                    // Reached only when an attempt finishes without throwing, which ends the
                    // retries for this register.
                    break;
                }
            }
            Log.appendOk(bww);
        }

        /// <summary>
        /// Uses the channel statistics that the frame already holds (min, max, avg, stdDev,
        /// sampleCount) instead of scanning pixels, and needs exactly one channel. The log entry is
        /// closed with appendOk before the bounds checks, so a failure shows up as a separate error
        /// line after it. Returns the average so the caller can use it.
        /// </summary>
        internal static double pixelAverage(BatchWorkerWindow bww, LorvedorFrame frame, double value, double tolerance, int pixelErrorCountLimit, string token)
        {

            Log.beginAction(bww, token + " Checking if average of " + frame.channels[0].xRes * frame.channels[0].yRes + " pixels == " + value + " +/-" + tolerance.percString() + " (+/-" + value * tolerance / 100 + ")");
            equal(bww, frame.channels.Count(), 1, "Too many channels!");
            double min = frame.channels[0].min;
            double max = frame.channels[0].max;
            double avg = frame.channels[0].avg;
            double stdDev = frame.channels[0].stdDev;

            int sampleCount = frame.channels[0].sampleCount;

            Log.comment(bww, "avg=" + avg.ToString("G5") + "  stdDev=" + stdDev.ToString("G5") + "  min=" + min.ToString("G5") + "  max=" + max.ToString("G5") + "  (" + (frame.channels[0].xRes * frame.channels[0].yRes - sampleCount) + " invalid pixels)");
            Log.appendOk(bww);


            // sampleCount counts valid pixels. For a 320x240 frame (76800 pixels) with a limit of
            // 100, at least 76700 must be valid.
            minMax(bww, sampleCount, frame.channels[0].xRes * frame.channels[0].yRes - pixelErrorCountLimit, frame.channels[0].xRes * frame.channels[0].yRes, (frame.channels[0].xRes * frame.channels[0].yRes - sampleCount) + " invalid pixels!");
            // Here the tolerance is a percentage of value itself, not of its absolute value. Value
            // 1000 with 2% gives the inclusive band [980, 1020].
            minMax(bww, avg, value - value * tolerance / 100, value + value * tolerance / 100, "PixelAverage: Pixel average is out of bounds");
            return avg;
        }

        /// <summary>
        /// Checks every pixel of the only channel against value ± tolerance percent. NaN pixels and
        /// pixels listed in valuesToIgnore count as errors along with pixels outside the band. With
        /// logEn off, the header and statistics lines are skipped, but appendOk is still written at
        /// the end.
        /// </summary>
        internal static void pixelValues(BatchWorkerWindow bww, LorvedorFrame frame, double value, double tolerance, int pixelErrorCountLimit, string token, LogEn logEn = LogEn.On)
        {

            if (logEn == LogEn.On) Log.beginAction(bww, token + " Checking if " + frame.channels[0].id + " of " + frame.channels[0].xRes * frame.channels[0].yRes + " pixels==" + value.ToString("G5") + " +/-" + tolerance + "% (+/-" + (value * tolerance / 100).ToString("G4") + ") pxErrLimit=" + pixelErrorCountLimit);
            equal(bww, frame.channels.Count(), 1, "checkPixelValues needs 1 channel, not " + frame.channels.Count());
            Unit unit = frame.channels[0].unit;
            double min = frame.channels[0].min;
            double max = frame.channels[0].max;
            double avg = frame.channels[0].avg;
            double stdDev = frame.channels[0].stdDev;
            int sampleCount = frame.channels[0].sampleCount;
            if (logEn == LogEn.On) Log.comment(bww, "avg=" + avg.toString(unit) + "  stdDev=" + stdDev.toString(unit) + "  min=" + min.toString(unit) + "  max=" + max.toString(unit) + "  (" + (frame.channels[0].xRes * frame.channels[0].yRes - sampleCount) + " invalid pixels)");


            int errorCount = 0;
            List<int> indices = new List<int>();
            List<string> values = new List<string>();
            // Scans xRes*yRes entries of data in index order, so the recorded indices are flat
            // positions in the frame.
            for (int i = 0; i < frame.channels[0].xRes * frame.channels[0].yRes; i++)
            {
                double valueDifference = Math.Abs(frame.channels[0].data[i] - value);

                if ((double.IsNaN(frame.channels[0].data[i])) ||
                        (frame.channels[0].valuesToIgnore.Contains(frame.channels[0].data[i])) ||
                                (valueDifference > value * tolerance / 100))
                {
                    indices.Add(i);
                    // The percentage off is relative to value, so the sign shows whether the pixel
                    // is above or below the target.
                    values.Add(frame.channels[0].data[i].ToString("G5") + " (" + ((frame.channels[0].data[i] - value) / value * 100).ToString("G4") + "% off)");
                    errorCount++;
                    // Stops scanning once the count passes the limit, because one error beyond it
                    // is enough to fail. With a limit of 3, the fourth bad pixel makes errorCount
                    // 4, the loop breaks, and minMax(4, 0, 3) throws.
                    if (errorCount > pixelErrorCountLimit)
                        break;
                }
            }

            if (logEn == LogEn.On) Log.comment(bww, errorCount + " pixel(s) outside of valid range");
            if (errorCount > 0)
            {
                if (logEn == LogEn.On) Log.comment(bww, "Indices: " + string.Join(", ", indices) + " values: " + string.Join(", ", values));
                // Runs only when errors were found. Up to pixelErrorCountLimit bad pixels pass;
                // anything above it fails after the indices and values are logged.
                minMax(bww, errorCount, 0, pixelErrorCountLimit, "Too many pixel errors");
            }
            Log.appendOk(bww);
        }


        /// <summary>
        /// The filename is joined to inputDirectory by plain string concatenation with no separator
        /// added, so inputDirectory must end with a path separator for the intended path to be
        /// checked.
        /// </summary>
        internal static void fileExists(BatchWorkerWindow bww, string filename)
        {
            if(!System.IO.File.Exists(bww.inputDirectory + filename))
            {
                string message = "ERROR: File does not exist: " + filename;
                Log.comment(bww, Utils.nl + message);
                throw new TestFailedException(message);
            }
        }
    }
}
