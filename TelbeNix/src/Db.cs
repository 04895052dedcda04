/*
 * Links a test batch to two databases. The production storage db, reached through
 * ProductionStorage, issues a PON and a sequential number per JALROVIK S/N, and for some methods
 * also a MAC. The JALROVIK db, reached through Db2Interface, holds the slave entries recorded
 * under that S/N. The generate methods get or reuse the number in storage, check that the returned
 * PON matches the requested one, then read the JALROVIK slaves and write back only the serial or
 * MAC that is absent. The read methods fetch the stored values and cross-check both databases.
 */
using NorneRex;
using Db2_Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using JalveTia;
using static JalveTia.Extras;

namespace TelbeNix {
    public static class Db {
        /// <summary>
        /// Registers a PON with its sequential-number bounds in production storage. The storage
        /// connection is opened and closed inside the call.
        /// </summary>
        internal static void insertPonToPsDb(BatchWorkerWindow bww, string pon, int sequentialNrMin, int sequentialNrMax) {
            Log.beginAction(bww, "Inserting new PON in production storage db: " + pon);
            try {
                var ps = new ProductionStorage();
                ps.insertPon(pon, sequentialNrMin, sequentialNrMax);
                ps.close();
                Log.appendOk(bww);
            } catch (Exception ex) {
                // Any failure is rethrown as TestFailedException, keeping the message and the
                // original exception as the inner one. The other try blocks here wrap failures the
                // same way.
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true when production storage created a new entry and false when the S/N already
        /// had one. In both cases sequentialNr holds the stored number.
        /// </summary>
        internal static bool generateAndInsertSequentialNr(BatchWorkerWindow bww, string jalrovikSnr, string pon, out int sequentialNr) {
            Log.beginAction(bww, $"Generating sequential number in production storage db ({jalrovikSnr}, {pon})");
            try {
                // pon goes by ref below and may come back as the PON already stored for this S/N,
                // so the requested value is kept for the comparison.
                string ponIn = pon;
                ProductionStorage ps = new ProductionStorage();
                bool inserted = ps.generateSequentialNr(jalrovikSnr, ref pon, out sequentialNr);
                ps.close();
                // A camera stored earlier under another PON returns that PON here, and this check
                // reports the mismatch.
                Check.equal(bww, pon, ponIn,
                    "This camera is already in production storage db under a different PON!!");
                // The log shows whether the entry is new; a rerun for the same camera gives, for
                // example, "already found in db: P1-000042".
                Log.appendResult(bww, $"{(inserted ? "inserted: " : "already found in db: ")}{pon}-{sequentialNr.ToString("D6")}");

                Log.beginAction(bww, "Inserting S/N to JALROVIK db");
                List<string> slaveIsnr1, slaveIsnr2, jalrovikSnrs;
                getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out slaveIsnr1, out slaveIsnr2, out jalrovikSnrs);
                // The full serial is the PON, a dash and the number zero-padded to six digits, so
                // PON P1 with number 42 gives P1-000042.
                string newSnr = $"{pon}-{sequentialNr.ToString("D6")}";
                // Writing only when the serial is missing from the first slave list keeps repeated
                // runs from adding it twice.
                if (!slaveIsnr1.Contains(newSnr))
                    writeDataToJalrovikDb(bww, jalrovikSnr, bbtSnr: newSnr);
                Log.appendOk(bww);

                return inserted;
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same flow as generateAndInsertSequentialNr, but production storage also assigns the MAC.
        /// The MAC is returned both as a number and as text from Utils.macToString.
        /// </summary>
        internal static bool generateAndInsertSequentialNrAndMac(BatchWorkerWindow bww, string jalrovikSnr, string pon, out int sequentialNr, out string macAddress) {
            Log.beginAction(bww, $"Generating sequential number and MAC in production storage db ({jalrovikSnr}, {pon})");
            try {
                ulong macUint = 0;
                string ponIn = pon;
                ProductionStorage ps = new ProductionStorage();
                // pon receives the PON stored for this S/N, and macUint receives the MAC that
                // storage assigned now or held already.
                bool inserted = ps.generateSequentialNrAndMac(jalrovikSnr, ref pon, out sequentialNr, out macUint);
                ps.close();
                Check.equal(bww, pon, ponIn,
                    "This camera is already in BBT db under a different PON!!");
                macAddress = Utils.macToString(macUint);
                Log.appendResult(bww, $"{(inserted ? "inserted: " : "already found in db: ")}{pon}-{sequentialNr.ToString("D6")}, {macAddress}");

                Log.beginAction(bww, "Inserting S/N and MAC address to JALROVIK db");
                List<string> slaveIsnr1, slaveIsnr2, jalrovikSnrs;
                getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out slaveIsnr1, out slaveIsnr2, out jalrovikSnrs);
                string newSnr = $"{pon}-{sequentialNr.ToString("D6")}";
                // Each of the serial and the MAC is written only if absent, and both go in one
                // call when both are missing. If both are already there, nothing is written. MACs
                // are compared as parsed numbers, so different text forms of the same address
                // still match.
                if (!slaveIsnr1.Contains(newSnr) && !slaveIsnr2.Any(a => Utils.parseMac(a) == macUint))
                    writeDataToJalrovikDb(bww, jalrovikSnr, bbtSnr: newSnr, macAddress: macAddress);
                else if (!slaveIsnr1.Contains(newSnr))
                    writeDataToJalrovikDb(bww, jalrovikSnr, bbtSnr: newSnr);
                else if (!slaveIsnr2.Any(a => Utils.parseMac(a) == macUint))
                    writeDataToJalrovikDb(bww, jalrovikSnr, macAddress: macAddress);
                Log.appendOk(bww);

                return inserted;
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Here the caller supplies the MAC. It goes to storage by ref and comes back as any MAC
        /// already stored for this S/N. Comparing it with the parsed input therefore catches a
        /// camera registered under another address.
        /// </summary>
        internal static bool generateSequentialNrAndInsertMac(BatchWorkerWindow bww, string jalrovikSnr, string pon, out int sequentialNr, string macAddress) {
            Log.beginAction(bww, $"Generating sequential number, insert MAC in production storage db ({jalrovikSnr}, {pon})");
            try {
                string ponIn = pon;
                var macUint1 = Utils.parseMac(macAddress);
                // macUint1 keeps the parsed input, because macUint may be overwritten by the
                // storage call.
                ulong macUint = macUint1;
                ProductionStorage ps = new ProductionStorage();
                bool inserted = ps.generateSequentialNrAndInsertMac(jalrovikSnr, ref pon, out sequentialNr, ref macUint);
                ps.close();
                Check.equal(bww, pon, ponIn,
                    "This camera is already in BBT db under a different PON!!");
                Check.equal(bww, macUint, macUint1,
                    "This camera is already in BBT db under a different MAC address!!");
                Log.appendResult(bww, $"{(inserted ? "inserted: " : "already found in db: ")}{pon}-{sequentialNr.ToString("D6")}, {macAddress}");

                List<string> slaveIsnr1, slaveIsnr2, jalrovikSnrs;
                getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out slaveIsnr1, out slaveIsnr2, out jalrovikSnrs);
                // Unlike the sibling methods, the slaves are read before this action begins, and
                // each write branch logs what it added.
                Log.beginAction(bww, $"Inserting missing info into JALROVIK db?");
                string newSnr = $"{pon}-{sequentialNr.ToString("D6")}";
                if (!slaveIsnr1.Contains(newSnr) && !slaveIsnr2.Any(a => Utils.parseMac(a) == macUint)) {
                    writeDataToJalrovikDb(bww, jalrovikSnr, bbtSnr: newSnr, macAddress: macAddress);
                    Log.appendResult(bww, $"Inserted {newSnr}, {macAddress}");
                } else if (!slaveIsnr1.Contains(newSnr)) {
                    writeDataToJalrovikDb(bww, jalrovikSnr, bbtSnr: newSnr);
                    Log.appendResult(bww, $"Inserted {newSnr}");
                } else if (!slaveIsnr2.Any(a => Utils.parseMac(a) == macUint)) {
                    writeDataToJalrovikDb(bww, jalrovikSnr, macAddress: macAddress);
                    Log.appendResult(bww, $"Inserted {macAddress}");
                }
                Log.appendOk(bww);

                return inserted;
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the stored PON and number for the S/N and returns the serial found in the JALROVIK
        /// db after checking that it matches storage. A null pon on entry skips the PON check and
        /// simply receives the stored value.
        /// </summary>
        internal static string getSerialNr(BatchWorkerWindow bww, string jalrovikSnr, ref string pon, out int sequentialNr) {
            Log.beginAction(bww, $"Querying BBT Snr by JALROVIK Snr {jalrovikSnr}");
            try {
                string ponIn = pon;
                ProductionStorage ps = new ProductionStorage();
                ulong macUint;
                ps.getSysafenSnrAndMac(jalrovikSnr, out pon, out sequentialNr, out macUint);
                ps.close();
                if (ponIn != null)
                    Check.equal(bww, ponIn, pon,
                        "This camera is already in BBT db under a different PON!!");
                List<string> slaveIsnr1, slaveIsnr2, jalrovikSnrs;
                getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out slaveIsnr1, out slaveIsnr2, out jalrovikSnrs);
                // Exactly one serial is expected, so the [0] below picks the only entry.
                Check.equal(bww, slaveIsnr1.Count, 1, $"Db.getBbtSnr: got {slaveIsnr1.Count}, while expecting a unique one");
                string fullBbtSnr = slaveIsnr1[0];
                // The JALROVIK entry must equal the serial rebuilt from storage; for example, PON
                // P1 with number 7 must appear as P1-000007.
                Check.equal(bww, fullBbtSnr, pon + "-" + sequentialNr.ToString("D6"),
                    $"Db.getBbtSnr: JALROVIK db and BBT db are inconsistent!!");
                Log.appendOk(bww);
                return fullBbtSnr;
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Works like getSerialNr, and also returns the stored MAC as text and requires exactly one
        /// MAC entry in the JALROVIK db. That entry is counted here but not compared with the
        /// stored MAC.
        /// </summary>
        internal static string getSerialNrAndMac(BatchWorkerWindow bww, string jalrovikSnr, ref string pon, out int sequentialNr, out string macAddress) {
            Log.beginAction(bww, $"Querying BBT Snr by JALROVIK Snr {jalrovikSnr}");
            try {
                string ponIn = pon;
                ProductionStorage ps = new ProductionStorage();
                ulong macUint;
                ps.getSysafenSnrAndMac(jalrovikSnr, out pon, out sequentialNr, out macUint);
                ps.close();
                if (ponIn != null)
                    Check.equal(bww, ponIn, pon,
                        "This camera is already in BBT db under a different PON!!");
                macAddress = Utils.macToString(macUint);
                List<string> slaveIsnr1, slaveIsnr2, jalrovikSnrs;
                getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out slaveIsnr1, out slaveIsnr2, out jalrovikSnrs);
                Check.equal(bww, slaveIsnr1.Count, 1, $"Db.getBbtSnrAndMac: got {slaveIsnr1.Count} bbtSnrs, while expecting a unique one");
                Check.equal(bww, slaveIsnr2.Count, 1, $"Db.getBbtSnrAndMac: got {slaveIsnr2.Count} macs, while expecting a unique one");
                string fullBbtSnr = slaveIsnr1[0];
                Check.equal(bww, fullBbtSnr, pon + "-" + sequentialNr.ToString("D6"),
                    $"Db.getBbtSnr: JALROVIK db and BBT db are inconsistent!!");
                Log.appendOk(bww);
                return fullBbtSnr;
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Single-value overload. Each list may hold zero or one entry, and an empty list yields
        /// null, so callers get null for a camera that has no entry yet.
        /// </summary>
        internal static void getSlaveIsnrByMasterIsnr(BatchWorkerWindow bww, string jalrovikSnr, out string velbezaSnr, out string macAddress) {
            Log.beginAction(bww, "Reading Velbeza S/N and MAC address from Jalrovik db");
            List<string> velbezaSnrs, macAddresses, jalrovikSnrs;
            getSlaveIsnrByMasterIsnr(bww, jalrovikSnr, out velbezaSnrs, out macAddresses, out jalrovikSnrs);
            // The check allows 0 to 1 entries, which keeps the [0] reads below to the sole entry.
            Check.minMax(bww, velbezaSnrs.Count, 0, 1, $"Multiple Velbeza S/Ns in Jalrovik database!");
            Check.minMax(bww, macAddresses.Count, 0, 1, $"Multiple MAC addresses in Jalrovik database!");

            velbezaSnr = null;
            if (velbezaSnrs.Count > 0)
                velbezaSnr = velbezaSnrs[0];
            macAddress = null;
            if (macAddresses.Count > 0)
                macAddress = macAddresses[0];
            Log.appendOk(bww);
        }

        /// <summary>
        /// Returns three lists for the master S/N; the methods here treat the first as serial
        /// numbers and the second as MAC strings. The log line joins each list with commas and
        /// separates the lists with a wider gap.
        /// </summary>
        internal static void getSlaveIsnrByMasterIsnr(BatchWorkerWindow bww, string jalrovikSnr, out List<string> velbezaSnrs, out List<string> macAddresses, out List<string> jalrovikSnrs) {
            Log.beginAction(bww, "Reading slaves by master from Jalrovik db");
            try {
                Db2Interface db2 = new Db2Interface("\\\\fileserver.example\\tracedata\\edi\\PROD_In_Port\\");
                db2.getSlaveIsnrByMasterIsnr(jalrovikSnr, out velbezaSnrs, out macAddresses, out jalrovikSnrs);
                Log.appendResult(bww, string.Join(", ", velbezaSnrs) + ",   " + string.Join(", ", macAddresses) + ",   " + string.Join(", ", jalrovikSnrs));
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The Betrieb-Mandant passed in is taken from the configuration for this batch window.
        /// </summary>
        internal static string getPonAndDeviceRevision(BatchWorkerWindow bww, string gesamtArtikelnummer, out string deviceRevision) {
            // Returns the PON and gives the device revision for the article number, using the
            // BetriebMandant setting of this window. Unlike the other methods, it neither logs nor
            // wraps exceptions.
            Db2Interface db = new Db2Interface("\\\\fileserver.example\\tracedata\\edi\\PROD_In_Port\\");
            return db.getPonAndDeviceRevision(gesamtArtikelnummer, Config.s(Key.BetriebMandant, bww), out deviceRevision);

        }

        /// <summary>
        /// Values left null are left out of the log text but still passed to Db2Interface. The
        /// callers here pass only bbtSnr, only macAddress, or both.
        /// </summary>
        internal static void writeDataToJalrovikDb(BatchWorkerWindow bww, String jalrovikSnr, string bbtSnr = null, string macAddress = null, string[] slaveIsnr = null) {
            List<string> list = new List<string>();
            if (bbtSnr != null) list.Add(bbtSnr);
            if (macAddress != null) list.Add(macAddress);
            if (slaveIsnr != null)
                list.AddRange(slaveIsnr);
            Log.beginAction(bww, $"Adding to Jalrovik db: {string.Join(", ", list)}");
            try {
                Db2Interface db2 = new Db2Interface("\\\\fileserver.example\\tracedata\\edi\\PROD_In_Port\\");
                db2.writeDataToJalrovikDb(jalrovikSnr, bbtSnr, macAddress, slaveIsnr, 0);
                Log.appendOk(bww);
            } catch (Exception ex) {
                throw new TestFailedException(ex.Message, ex);
            }
        }

    }
}
