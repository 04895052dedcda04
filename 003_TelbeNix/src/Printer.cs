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
            // The path is built as current directory + "\" + inputDirectory + configured file
            // name. inputDirectory must therefore end with a separator or be empty.
            string batFile = Directory.GetCurrentDirectory() + "\\" + bww.inputDirectory + Config.s(Extras.Key.PcBatchPrinter, bww);
            LabelPrinter.printCameraLabel(batFile, Config.s(Extras.Key.PdfLabelTemplate, bww), jalrovikSnr, pon, sequentialNr, macAddress,
                Config.s(Extras.Key.PrinterManufacturerInfo, bww), Config.s(Extras.Key.PrinterVersionInfo, bww),
                Config.s(Extras.Key.PrinterFccInfo, bww), Config.s(Extras.Key.PrinterTelecInfo, bww));
        }

        /// <summary>
        /// Module labels use the same batch printer and template as camera labels, but carry only
        /// the version info.
        /// </summary>
        internal static void printModuleLabel(BatchWorkerWindow bww, string pon, int sequentialNr)
        {
            string batFile = Directory.GetCurrentDirectory() + "\\" + bww.inputDirectory + Config.s(Extras.Key.PcBatchPrinter, bww);
            LabelPrinter.printModuleLabel(batFile, Config.s(Extras.Key.PdfLabelTemplate, bww), pon, sequentialNr,
                Config.s(Extras.Key.PrinterVersionInfo, bww));
        }
    }
}
