/*
 * Reads and changes sensor timing settings held in two register frame tables, and bit 0 of
 * adc_delay_ft marks which one is active. Getters read the active table directly. Each setter
 * first copies the active table's register block over the inactive one with copyActiveFrameTable,
 * edits that copy, and then flips bit 0 with switchTable so the edited copy becomes active. That
 * order matters, because the copy overwrites the whole destination block. The internal helpers
 * show errors in a WPF message box and return null, zero or false, which the public methods turn
 * into a non-Ok Status, while resetTofCc stands apart by writing two control registers and polling
 * a check register.
 */
using System;
using System.Collections.Generic;
using JalveTia;
using System.Windows;

namespace DrateNo {
    public static class ZalrorelHelper {

        /// <summary>
        /// Maps bit 0 of adc_delay_ft to a table number string. With active true, bit 0 set gives
        /// "2" and clear gives "1"; with active false the answers swap, so the result names the
        /// other table. On a failed read it shows an error box and returns null, which every caller
        /// here treats as failure.
        /// </summary>
        internal static string getFrameTableInd(ILorvedorTofApi lorvedorTofApi, bool active) {
            var status = lorvedorTofApi.readRegister("adc_delay_ft", out var regAdcDelayFt);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            if ((regAdcDelayFt.rawValue & (uint)0x0001) > 0 == active) {
                return "2";
            }
            else {
                return "1";
            }

        }

        /// <summary>
        /// Copies the register block of the active table to the inactive one and returns the
        /// inactive table number ("1" or "2"), or null after showing an error box. Because it
        /// overwrites the whole destination block, setters call it before editing that table.
        /// </summary>
        internal static string copyActiveFrameTable(ILorvedorTofApi lorvedorTofApi) {
            var status = lorvedorTofApi.readRegister("adc_delay_ft", out var regAdcDelayFt);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            // Bit 0 picks the source: 0 copies the block at 4114 to 4244, and 1 copies the block
            // at 4244 to 4114, so the two blocks start 130 addresses apart.
            int activeTable = (int)(regAdcDelayFt.rawValue & 0x0001);
            int inactiveTable = 1 - activeTable;
            int srcTable = 4114 + activeTable * 130;
            int dstTable = 4114 + inactiveTable * 130;

            // The phase count comes from the active table, numbered as getFrameTableInd numbers it
            // (bit 0 plus one); zero means the settings read failed.
            int phasesCount = getPhaseCount(lorvedorTofApi, (activeTable + 1).ToString());
            if (phasesCount == 0) {
                return null;
            }

            // Block length is (9 + 7 * phases) * 2 - 1 registers: 4 phases give 37 * 2 - 1 = 73,
            // and the maximum of 8 phases gives 129, which stays below the 130 spacing of the
            // tables.
            int registersLength = 9 + 7 * phasesCount;

            registersLength *= 2;
            registersLength--;
            status = lorvedorTofApi.readRegisters(srcTable, registersLength, out var registers);

            if (status != Status.Ok) {
                MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            // New register objects are created at dstTable + i, so each copied value lands at the
            // same offset in the destination block as it had in the source block.
            var inactiveRegisters = new LorvedorRegister[registers.Length];
            for (int i = 0; i < registers.Length; i++) {
                inactiveRegisters[i] = lorvedorTofApi.newLorvedorRegister(dstTable + i);
                inactiveRegisters[i].rawValue = registers[i].rawValue;
            }

            status = lorvedorTofApi.writeRegisters(inactiveRegisters);
            if(status != Status.Ok) {
                MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            return (inactiveTable + 1).ToString();
        }

        /// <summary>
        /// Flips bit 0 of adc_delay_ft with a read-modify-write that keeps its other bits, so the
        /// table that was inactive becomes the one getFrameTableInd reports as active. Returns
        /// false after showing an error box if the read or write fails.
        /// </summary>
        internal static bool switchTable(ILorvedorTofApi lorvedorTofApi) {
            var status = lorvedorTofApi.readRegister("adc_delay_ft", out var regAdcDelayFt);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if ((regAdcDelayFt.rawValue & (uint)0x0001) > 0) {
                regAdcDelayFt.rawValue &= ~(ulong)0x0001;
            }
            else {
                regAdcDelayFt.rawValue |= (ulong)0x0001;
            }

            status = lorvedorTofApi.writeRegister(regAdcDelayFt);
            if (status != Status.Ok) {
                MessageBox.Show(status + " writing registers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// One candidate setting. rDiv and nDiv hold the 3-bit field values written to the mode
        /// register, that is the divider minus 3, not the dividers themselves.
        /// </summary>
        public struct ModFreq {
            public uint modulationFrequency;
            public int rDiv;
            public int nDiv;
        }
        /// <summary>
        /// Lists the frequencies reachable by changing only nDiv. The R divider stays at the active
        /// table's current value (bits 9-11 plus 3), and nDiv runs from 3 to 10, so at most eight
        /// entries come back, sorted ascending. Returns null after a failed read.
        /// </summary>
        internal static List<ModFreq> getAllPossibleModulationFrequencies(ILorvedorTofApi lorvedorTofApi) {
            var status = lorvedorTofApi.readRegister("TimClockCurrent", out var regTimClockCurrent);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            var tableInd = getFrameTableInd(lorvedorTofApi, true);
            if (tableInd == null) {
                return null;
            }
            status = lorvedorTofApi.readRegister("t" + tableInd + "_mode", out var regTmode);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            var rMin = (int)((regTmode.rawValue & 0b111000000000) >> 9) + 3;
            List<ModFreq> res = new List<ModFreq>();
            for (int nDiv = 3; nDiv <= 10; nDiv++) {
                ModFreq mf;
                mf = default;
                // Frequency is 1e6 * clock value / 2 * nDiv / rDiv, truncated to uint. For a clock
                // value of 80 and rDiv 5, nDiv 3 gives 24,000,000 and nDiv 10 gives 80,000,000.
                mf.modulationFrequency = (uint)(1000000.0 * regTimClockCurrent.value / 2d * nDiv / rMin);
                // An nDiv whose truncated frequency equals one already listed is skipped, so the
                // lower nDiv is the one kept for that frequency.
                if (res.Exists(x => x.modulationFrequency == mf.modulationFrequency)) {
                    continue;
                }
                mf.rDiv = rMin - 3;
                mf.nDiv = nDiv - 3;
                res.Add(mf);
            }

            res.Sort((s1, s2) => s1.modulationFrequency.CompareTo(s2.modulationFrequency));

            return res;
        }

        /// <summary>
        /// Reads the dividers and frequency of the given table, or of the active table when
        /// tableInd is null. rDiv comes from bits 9-11 and nDiv from bits 6-8 of tN_mode, each plus
        /// 3, so both out values are real dividers from 3 to 10. Every failure returns Unknown with
        /// all outputs zero.
        /// </summary>
        public static Status getModulationFrequency(ILorvedorTofApi lorvedorTofApi, out uint modulationFrequency, out int rDiv, out int nDiv, string tableInd = null) {
            modulationFrequency = 0;
            if (tableInd == null) {
                tableInd = getFrameTableInd(lorvedorTofApi, true);
                if(tableInd == null) {
                    rDiv = nDiv = 0;
                    return Status.Unknown;
                }
            }
            Status ss = Status.Ok;
            // Status values are combined with OR, so any failing read makes the result differ from
            // Ok.
            ss |= lorvedorTofApi.readRegister("TimClockCurrent", out var regTimClockCurrent);
            ss |= lorvedorTofApi.readRegister("t" + tableInd + "_mode", out var regTmode);
            if (ss != Status.Ok) {
                rDiv = nDiv = 0;
                return Status.Unknown;
            }
            rDiv = (int)((regTmode.rawValue & 0b111000000000) >> 9) + 3;
            nDiv = (int)((regTmode.rawValue & 0b111000000) >> 6) + 3;

            // Uses the same formula as the candidate list: clock value 80 with field values 2 and
            // 1 gives rDiv 5, nDiv 4 and 1e6 * 80 / 2 * 4 / 5 = 32,000,000.
            modulationFrequency = (uint)(1000000.0 * regTimClockCurrent.value / 2d * nDiv / rDiv);

            return Status.Ok;
        }

        /// <summary>
        /// Picks the candidate closest to the request, writes its dividers into a copy of the
        /// active table and switches to that copy. On success rDiv and nDiv hold real dividers
        /// (field value plus 3); on any failure they are zero and a non-Ok status is returned.
        /// </summary>
        public static Status setModulationFrequency(ILorvedorTofApi lorvedorTofApi, uint modulationFrequency, out int rDiv, out int nDiv) {
            var mfs = getAllPossibleModulationFrequencies(lorvedorTofApi);
            if (mfs == null) {
                nDiv = rDiv = 0;
                return Status.Unknown;
            }
            int minDiff = int.MaxValue;
            int minInd = -1;
            // Ties keep the earlier entry because the test is strict. Since the list is sorted
            // ascending, a request midway between two candidates gets the lower one.
            for (int i = 0; i< mfs.Count; i++) {
                int diff;
                if (mfs[i].modulationFrequency > modulationFrequency) {
                    diff = (int)(mfs[i].modulationFrequency - modulationFrequency);
                }
                else {
                    diff = (int)(modulationFrequency - mfs[i].modulationFrequency);
                }
                if (diff < minDiff) {
                    minDiff = diff;
                    minInd = i;
                }
            }
            if(minInd == -1) {
                nDiv = rDiv = 0;
                return Status.Unknown;
            }

            // The copy must happen first, because it overwrites the whole inactive block and would
            // erase any edit made before it.
            var tableNumStr = copyActiveFrameTable(lorvedorTofApi);
            if(tableNumStr == null) {
                nDiv = rDiv = 0;
                return Status.Unknown;
            }
            // 1 - (n - 1) + 1 equals 3 - n, so this is the active table: "2" gives 1 and "1" gives
            // 2. Its mode register is the base for the new value.
            int tableInd = 1 - (int.Parse(tableNumStr) - 1) + 1;
            var tableIndStr = tableInd.ToString();
            var status = lorvedorTofApi.readRegister("t" + tableIndStr + "_mode", out var regTmode);
            if (status != Status.Ok) {
                nDiv = rDiv = 0;
                return status;
            }

            var regTmodeInact = lorvedorTofApi.newLorvedorRegister("t" + tableNumStr + "_mode");
            if (regTmodeInact == null) {
                nDiv = rDiv = 0;
                return Status.Unknown;
            }
            // Bits 6-11 are cleared and refilled with the chosen field values. All other bits of
            // the mode register, including mode bits 0-1, are carried over.
            regTmodeInact.rawValue = regTmode.rawValue & ~(ulong)0b111111000000;
            regTmodeInact.rawValue |= (uint)(mfs[minInd].rDiv << 9);
            regTmodeInact.rawValue |= (uint)(mfs[minInd].nDiv << 6);

            status = lorvedorTofApi.writeRegister(regTmodeInact);
            if (status != Status.Ok) {
                nDiv = rDiv = 0;
                return status;
            }

            // The table is switched only after the write succeeds, so a failed write leaves the
            // active table unwritten.
            if (!switchTable(lorvedorTofApi)) {
                nDiv = rDiv = 0;
                return Status.Unknown;
            }

            rDiv = mfs[minInd].rDiv + 3;
            nDiv = mfs[minInd].nDiv + 3;

            return Status.Ok;
        }

        /// <summary>
        /// Phase count is bits 0-2 of tN_settings plus one, so 1 to 8. Zero is returned only for a
        /// null index or a failed read (with an error box), and callers use it as the failure
        /// signal.
        /// </summary>
        private static int getPhaseCount(ILorvedorTofApi lorvedorTofApi, string tableInd) {

            if (tableInd == null) {
                return 0;
            }
            var status = lorvedorTofApi.readRegister("t" + tableInd + "_settings", out var regTsettings);
            if (status != Status.Ok) {
                MessageBox.Show(status + " reading register", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 0;
            }

            return (int)(regTsettings.rawValue & 0b111) + 1;
        }


        /// <summary>
        /// Returns one integration time per phase of the active table, computed from that phase's
        /// cycle count and the table's modulation frequency.
        /// </summary>
        public static Status getIntegrationTimes(ILorvedorTofApi lorvedorTofApi, out uint[] integrationTimes) {
            integrationTimes = null;

            var inds = getFrameTableInd(lorvedorTofApi, true);
            if (inds == null) {
                return Status.Unknown;
            }

            var ss = getModulationFrequency(lorvedorTofApi, out uint modulationFrequency, out _, out _, inds);
            if (ss != Status.Ok) {
                return ss;
            }

            var phasesCount = getPhaseCount(lorvedorTofApi, inds);
            if (phasesCount == 0) {
                return Status.Unknown;
            }


            integrationTimes = new uint[phasesCount];
            for (int p = 0; p < phasesCount; p++) {
                ss = Status.Ok;
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_int0", out var regTpInt0);
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_int1", out var regTpInt1);
                if (ss != Status.Ok) {
                    return ss;
                }
                // int1 holds the upper 16 bits of the cycle count and int0 the lower 16. The
                // result is cycles * 1e6 / frequency, rounded; for example, 60,000 cycles at
                // 30,000,000 give 2,000.
                integrationTimes[p] = (uint)Math.Round((regTpInt1.rawValue << 16 | regTpInt0.rawValue) * 1000000.0 / modulationFrequency);
            }

            return Status.Ok;
        }

        /// <summary>
        /// Sets every phase of a copied table to the same integration time and then switches to it.
        /// The frequency and phase count are read from the table the copy was taken from, which
        /// holds the same values right after the copy.
        /// </summary>
        public static Status setIntegrationTime(ILorvedorTofApi lorvedorTofApi, uint integrationTime) {

            var copyTable = copyActiveFrameTable(lorvedorTofApi);
            if (copyTable == null) {
                return Status.Unknown;
            }

            // This is 3 - n again, which is the active table despite the variable name.
            var inactiveTable = (1 - (int.Parse(copyTable) - 1) + 1).ToString();

            var ss = getModulationFrequency(lorvedorTofApi, out uint mf, out _, out _, inactiveTable);
            if(ss != Status.Ok) {
                return ss;
            }
            var phasesCount = getPhaseCount(lorvedorTofApi, inactiveTable);
            if (phasesCount == 0) {
                return Status.Unknown;
            }

            // Inverse of getIntegrationTimes: 2,000 at 30,000,000 gives 60,000 cycles, written as
            // low word 0xEA60 and high word 0.
            ulong integrationCycles = (ulong)integrationTime * mf / 1000000;
            ulong iIntLow = integrationCycles & 0xFFFF;
            ulong iIntHigh = integrationCycles >> 16;

            for (int p = 0; p < phasesCount; p++) {
                ss = Status.Ok;
                // If a later phase fails, the earlier phases keep their new values in the inactive
                // table and no switch happens.
                ss |= lorvedorTofApi.writeRegister("t" + copyTable + "_p" + p + "_int0", iIntLow);
                ss |= lorvedorTofApi.writeRegister("t" + copyTable + "_p" + p + "_int1", iIntHigh);
                if (ss != Status.Ok) {
                    return ss;
                }
            }
            if (!switchTable(lorvedorTofApi)) {
                return Status.Unknown;
            }

            return Status.Ok;
        }

        /// <summary>
        /// Decodes bits 0-1 of the active table's mode register. 00 means continuous and 01 means
        /// not continuous, while 10 or 11 return Unknown with continuousMode left false.
        /// </summary>
        public static Status getContinuousMode(ILorvedorTofApi lorvedorTofApi, out bool continuousMode) {

            continuousMode = false;

            var inds = getFrameTableInd(lorvedorTofApi, true);
            if (inds == null) {
                return Status.Unknown;
            }
            var ss = lorvedorTofApi.readRegister("t" + inds + "_mode", out var regTmode);
            if (ss != Status.Ok) {
                return Status.Unknown;
            }

            if ((regTmode.rawValue & 0b11)  == 0) {
                continuousMode = true;
            }
            else if ((regTmode.rawValue & 0b11) == 0b01) {
                continuousMode = false;
            }
            else {
                return Status.Unknown;
            }
            return Status.Ok;
        }

        /// <summary>
        /// Writes the mode bits into a copy of the active table and switches to it; any failure
        /// returns Unknown.
        /// </summary>
        public static Status setContinuousMode(ILorvedorTofApi lorvedorTofApi, bool continuousMode) {

            var copyInd = copyActiveFrameTable(lorvedorTofApi);
            if (copyInd == null) {
                return Status.Unknown;
            }
            var inactiveTable = (1 - (int.Parse(copyInd) - 1) + 1).ToString();

            var regTmodeInactive = lorvedorTofApi.newLorvedorRegister("t" + copyInd + "_mode");
            if (regTmodeInactive == null) {
                return Status.Unknown;
            }

            var ss = lorvedorTofApi.readRegister("t" + inactiveTable + "_mode", out var regTmode);
            if (ss != Status.Ok) {
                return Status.Unknown;
            }

            if (continuousMode) {
                // Continuous clears bits 0-1 to 00. Otherwise bit 1 is cleared and bit 0 set,
                // giving 01, so only the two values getContinuousMode accepts are ever written.
                regTmodeInactive.rawValue = regTmode.rawValue & ~(ulong)3;
            }
            else {
                regTmodeInactive.rawValue = regTmode.rawValue & ~(ulong)2;
                regTmodeInactive.rawValue |= 1;
            }

            if (lorvedorTofApi.writeRegister(regTmodeInactive) != Status.Ok) {
                return Status.Unknown;
            }
            if (!switchTable(lorvedorTofApi)) {
                return Status.Unknown;
            }
            return Status.Ok;
        }


        /// <summary>
        /// Estimates the active table's frame rate from its timing registers. Modulation cycles are
        /// converted to time with the modulation frequency and ADC cycles with the clock, a fixed
        /// 10200 is added per phase, and the rate is 1e9 over the total. On failure frameRate stays
        /// NaN.
        /// </summary>
        public static Status getFrameRate(ILorvedorTofApi lorvedorTofApi, out float frameRate) {

            frameRate = float.NaN;
            var inds = getFrameTableInd(lorvedorTofApi, true);
            if (inds == null) {
                return Status.Unknown;
            }
            
            var ss = getModulationFrequency(lorvedorTofApi, out var mf, out _, out _, inds);
            if(ss != Status.Ok) {
                return ss;
            }
            var phasesCount = getPhaseCount(lorvedorTofApi, inds);
            if (phasesCount == 0) {
                return Status.Unknown;
            }

            ss = Status.Ok;
            ss |= lorvedorTofApi.readRegister("TimClockCurrent", out var regTimClockCurrent);
            ss |= lorvedorTofApi.readRegister("t" + inds + "_settings", out var regTsettings);
            ss |= lorvedorTofApi.readRegister("t" + inds + "_idletime0", out var regTIdleTime0);
            ss |= lorvedorTofApi.readRegister("t" + inds + "_idletime1", out var regTIdleTime1);
            ss |= lorvedorTofApi.readRegister("t" + inds + "_roi_size", out var regRoiSize);

            if (ss != Status.Ok) {
                return ss;
            }

            // roi_size packs two bytes: the low byte times 16 gives adcFreq, the cycles per row,
            // and the high byte is the row count. For example, 0x0A05 gives adcFreq 80 and 10
            // rows.
            ulong adcFreq = (regRoiSize.rawValue & 0xFF) * 16;
            ulong adcCount = (regRoiSize.rawValue & 0xFF00) >> 8;
            // The frame idle time is a 32-bit count split over idletime1 (upper 16 bits) and
            // idletime0 (lower 16 bits), plus 6.
            ulong modCycles = ((regTIdleTime1.rawValue) << 16 | regTIdleTime0.rawValue) + 6;
            ulong adcCycles = 0;
            ulong modCycles2 = 0;

            for (int p = 0; p< phasesCount; p++) {
                ss = Status.Ok;
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_int0", out var regTpInt0);
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_int1", out var regTpInt1);
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_idle", out var regTpIdle);
                ss |= lorvedorTofApi.readRegister("t" + inds + "_p" + p + "_setup", out var regTpSetup);

                if (ss != Status.Ok) {
                    return ss;
                }
                
                modCycles += (ulong)((regTpInt1.rawValue) << 16 | regTpInt0.rawValue);
                adcCycles += adcFreq * adcCount;//ROW

                // Each enabled metadata row costs one more adcFreq. When the settings register has
                // the 1ST_/2ND_METADATA_ON field it is used, otherwise EN_META1/EN_META2. A test
                // row adds adcFreq and the ADC test adds 8 * adcFreq.
                if (regTsettings.hasValue("1ST_METADATA_ON")) {
                    if (regTsettings["1ST_METADATA_ON"] > 0) {
                        adcCycles += adcFreq;
                    }
                }
                else if (regTsettings["EN_META1"] > 0) {
                    adcCycles += adcFreq;
                }
                if (regTsettings.hasValue("2ND_METADATA_ON")) {
                    if (regTsettings["2ND_METADATA_ON"] > 0) {
                        adcCycles += adcFreq;
                    }
                }
                else if (regTsettings["EN_META2"] > 0) {
                    adcCycles += adcFreq;
                }
                if (regTsettings["EN_TEST_ROW"] > 0) {
                    adcCycles += adcFreq;
                }
                if(regTsettings["EN_TEST_ADC"] > 0) {
                    adcCycles += 8 * adcFreq;
                }
                modCycles += (regTpIdle.rawValue + 6);
                modCycles += (regTpSetup.rawValue + 1);
                modCycles2 += 10200; //Delay for switching the phase
            }
            // Both parts are scaled by 1e9 over their rates; with a frequency of 20,000,000,
            // 400,000 modulation cycles add 20,000,000 to the total.
            modCycles2 += (ulong)(1000000000.0 * (double)modCycles / mf);
            modCycles2 += (ulong)(1000000000.0 * (double)adcCycles / (1000000.0 * regTimClockCurrent.value));

            // A total of 25,000,000 gives a frame rate of 40.
            frameRate = 1000000000f / modCycles2;

            return Status.Ok;
        }

        /// <summary>
        /// Computes the same per-phase time as getFrameRate but without the frame idle term. It
        /// then writes the idle time that fills the rest of 1e9 / frameRate into a copy of the
        /// active table and switches to it.
        /// </summary>
        public static Status setFrameRate(ILorvedorTofApi lorvedorTofApi, float frameRate) {




            var copyInd = copyActiveFrameTable(lorvedorTofApi);
            if (copyInd == null) {
                return Status.Unknown;
            }

            // This is 3 - n, the active table, whose registers match the fresh copy.
            var inactiveTable = (1 - (int.Parse(copyInd) - 1) + 1).ToString();
            var ss = getModulationFrequency(lorvedorTofApi, out var mf, out _, out _, inactiveTable);
            if (ss != Status.Ok) {
                return ss;
            }
            var phasesCount = getPhaseCount(lorvedorTofApi, inactiveTable);
            if (phasesCount == 0) {
                return Status.Unknown;
            }

            ss = Status.Ok;
            ss |= lorvedorTofApi.readRegister("TimClockCurrent", out var regTimClockCurrent);
            ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_settings", out var regTsettings);
            ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_roi_size", out var regRoiSize);

            if (ss != Status.Ok) {
                return ss;
            }

            ulong adcFreq = (regRoiSize.rawValue & 0xFF) * 16;
            ulong adcCount = (regRoiSize.rawValue & 0xFF00) >> 8;
            // Starts at zero rather than at the idle time, because the idle time is the value
            // being solved for.
            ulong modCycles = 0;
            ulong adcCycles = 0;
            ulong modCycles2 = 0;
            for (int p = 0; p < phasesCount; p++) {
                ss = Status.Ok;
                ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_p" + p + "_int0", out var regTpInt0);
                ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_p" + p + "_int1", out var regTpInt1);
                ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_p" + p + "_idle", out var regTpIdle);
                ss |= lorvedorTofApi.readRegister("t" + inactiveTable + "_p" + p + "_setup", out var regTpSetup);

                if (ss != Status.Ok) {
                    return ss;
                }

                modCycles += (ulong)((regTpInt1.rawValue) << 16 | regTpInt0.rawValue);
                adcCycles += adcFreq * adcCount;//ROW

                if (regTsettings.hasValue("1ST_METADATA_ON")) {
                    if (regTsettings["1ST_METADATA_ON"] > 0) {
                        adcCycles += adcFreq;
                    }
                }
                else if (regTsettings["EN_META1"] > 0) {
                    adcCycles += adcFreq;
                }
                if (regTsettings.hasValue("2ND_METADATA_ON")) {
                    if (regTsettings["2ND_METADATA_ON"] > 0) {
                        adcCycles += adcFreq;
                    }
                }
                else if (regTsettings["EN_META2"] > 0) {
                    adcCycles += adcFreq;
                }
                if (regTsettings["EN_TEST_ROW"] > 0) {
                    adcCycles += adcFreq;
                }
                if (regTsettings["EN_TEST_ADC"] > 0) {
                    adcCycles += 8 * adcFreq;
                }
                modCycles += (regTpIdle.rawValue + 6);
                modCycles += (regTpSetup.rawValue + 1);
                modCycles2 += 10200; //Delay for switching the phase
            }
            modCycles2 += (ulong)(1000000000.0 * (double)modCycles / mf);
            modCycles2 += (ulong)(1000000000.0 * (double)adcCycles / (1000000.0 * regTimClockCurrent.value));

            // A requested rate slower than the fixed time allows clamps the idle time to zero.
            // Example: frameRate 25 gives 40,000,000; with 30,000,000 of fixed time and a
            // frequency of 20,000,000, idle is 10,000,000, and 10,000,000 * 20,000,000 / 1e9 =
            // 200,000 cycles.
            var idleTime = (ulong)Math.Max(0, 1_000_000_000.0 / frameRate - modCycles2);
            var iIdleCycles = (ulong)Math.Max(0, idleTime * mf / 1000000000);
            var regTIdle0 = lorvedorTofApi.newLorvedorRegister("t" + copyInd + "_idletime0");
            var regTIdle1 = lorvedorTofApi.newLorvedorRegister("t" + copyInd + "_idletime1");
            if (regTIdle0 == null || regTIdle1 == null) {
                return Status.Unknown;
            }
            // 200,000 cycles split into idletime0 0x0D40 and idletime1 3; only the low 32 bits of
            // the count are kept.
            regTIdle0.rawValue = iIdleCycles & 0xFFFF;
            regTIdle1.rawValue = (iIdleCycles >> 16) & 0xFFFF;

            // ss is Ok here because of the check after the reads.
            ss |= lorvedorTofApi.writeRegister(regTIdle0);
            ss |= lorvedorTofApi.writeRegister(regTIdle1);

            if (ss != Status.Ok) {
                return ss;
            }


            if (!switchTable(lorvedorTofApi)) {
                return Status.Unknown;
            }

            return Status.Ok;
        }

        /// <summary>
        /// Writes two fixed values to patch_curr_ptr and patch_ctrl, then polls patch_check_reg
        /// once a second until a read succeeds with a non-zero value. A value of 1 means Ok and any
        /// other non-zero value is Unknown, and the calling thread blocks for up to about 15
        /// seconds before returning Timeout.
        /// </summary>
        public static Status resetTofCc(ILorvedorTofApi lorvedorTofApi) {

            var status = lorvedorTofApi.writeRegister(LorvedorRegisterName.patch_curr_ptr, 0x1E5E);
            if (status != Status.Ok) {
                return status;
            }
            status = lorvedorTofApi.writeRegister(LorvedorRegisterName.patch_ctrl, 0xE5E1);
            if (status != Status.Ok) {
                return status;
            }

            // timeout-- is checked before each sleep, so at most 15 reads are made and the 16th
            // pass returns Timeout.
            int timeout = 15;
            LorvedorRegister reg;
            // A failed read is retried like a zero value rather than returned, so only the timeout
            // ends a run of failing reads.
            do {
                if (timeout-- <= 0) {
                    return Status.Timeout;
                }
                System.Threading.Thread.Sleep(1000);
                status = lorvedorTofApi.readRegister(LorvedorRegisterName.patch_check_reg.ToString(), out reg);
            } while (status != Status.Ok || reg.rawValue == 0);

            if(reg.rawValue != 1) {
                return Status.Unknown;
            }

            return Status.Ok;
        }
    }
}
