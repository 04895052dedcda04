using System.IO;
using Label_Printer;
using JalveTia;
using System.Windows.Controls;
using System.Windows;


namespace TelbeNix
{
    static class Printer
    {
        internal static void printCameraLabel(BatchWorkerWindow bww, string jalrovikSnr, string pon, int sequentialNr, string macAddress)
        {
            // The label file name is taken relative to inputDirectory, which is taken relative to
            // the current directory unless it is absolute.
            string labelFile = Path.Combine(Directory.GetCurrentDirectory(), bww.inputDirectory, Config.s(Extras.Key.FilenameLabel, bww));
            LabelPrinter.printCameraLabel(labelFile, Config.s(Extras.Key.PrinterName, bww), jalrovikSnr, pon, sequentialNr, macAddress,
                Config.s(Extras.Key.ProductName, bww), Config.s(Extras.Key.DeviceRevision, bww),
                Config.s(Extras.Key.PowerSupply1, bww), Config.s(Extras.Key.PowerSupply2, bww));
        }

        /// <summary>
        /// Module labels use the same printer and label file as camera labels, but carry only
        /// the device revision.
        /// </summary>
        internal static void printModuleLabel(BatchWorkerWindow bww, string pon, int sequentialNr)
        {
            string labelFile = Path.Combine(Directory.GetCurrentDirectory(), bww.inputDirectory, Config.s(Extras.Key.FilenameLabel, bww));
            LabelPrinter.printModuleLabel(labelFile, Config.s(Extras.Key.PrinterName, bww), pon, sequentialNr,
                Config.s(Extras.Key.DeviceRevision, bww));
        }
    }
}
