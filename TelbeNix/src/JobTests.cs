/*
 * Provides two developer buttons. One only blocks its job for 20 seconds. The other lets the user
 * pick a geometry-model .bin file, reads ToF and RGB intrinsics and extrinsics from it, and shows
 * them as JSON in a message box.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using JalveTia;

namespace TelbeNix
{
    static class JobTests
    {
        internal static void showGuiTests(BatchWorkerWindow bww)
        {
            Gui.addExecutor(bww, "Tests", Key.None, executeTests);
            Gui.addExecutor(bww, "Read GeomModel file", Key.None, readGeomModelFile);
        }

        private static void executeTests(BatchWorkerWindow bww)
        {
            // Blocks the job thread for 20 000 ms and does nothing else.
            Thread.Sleep(20 * 1000);
        }

        private static void readGeomModelFile(BatchWorkerWindow bww)
        {
            // A whitespace-only input directory counts as none; any other value stops the reader
            // before the dialog opens.
            if (!String.IsNullOrWhiteSpace(bww.inputDirectory)) { throw new Exception("Please don't use an input directory"); }

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Geom Model (*.bin)|*.bin";
            // With CheckFileExists set, the dialog refuses names of files that do not exist.
            dialog.CheckFileExists = true;
            // The dialog is shown on the window's thread: the job thread is no STA thread. Closing
            // the dialog, or anything else that does not return true, aborts the job with an exception.
            if (bww.Dispatcher.Invoke(() => dialog.ShowDialog()) != true) { throw new Exception("Canceled"); }

            IntrinsicData geomModelIntrinsicsTof;
            IntrinsicData geomModelIntrinsicsRgb;
            ExtrinsicData geomModelExtrinsicsTof;
            ExtrinsicData geomModelExtrinsicsRgb;
            // One call fills all four out values: ToF and RGB for both intrinsics and extrinsics.
            File.readGeomModel(bww, dialog.FileName, out geomModelIntrinsicsTof, out geomModelIntrinsicsRgb, out geomModelExtrinsicsTof, out geomModelExtrinsicsRgb);

            // Json.NET serialises each block with default settings, so the message shows one
            // unindented JSON string per block.
            string geomModelIntrinsicsTofStr = JsonConvert.SerializeObject(geomModelIntrinsicsTof);
            string geomModelIntrinsicsRgbStr = JsonConvert.SerializeObject(geomModelIntrinsicsRgb);
            string geomModelExtrinsicsTofStr = JsonConvert.SerializeObject(geomModelExtrinsicsTof);
            string geomModelExtrinsicsRgbStr = JsonConvert.SerializeObject(geomModelExtrinsicsRgb);

            MessageBox.Show(
                "intrinsic ToF:" + Utils.nl + geomModelIntrinsicsTofStr + Utils.nl + Utils.nl +
                "intrinsic RGB:" + Utils.nl + geomModelIntrinsicsRgbStr + Utils.nl + Utils.nl +
                "extrinsic ToF:" + Utils.nl + geomModelExtrinsicsTofStr + Utils.nl + Utils.nl +
                "extrinsic RGB:" + Utils.nl + geomModelExtrinsicsRgbStr + Utils.nl + Utils.nl
            );
        }

    }
}
