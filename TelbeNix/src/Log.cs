using JalveTia;
using System;
using System.Text;
using System.Windows;

namespace TelbeNix {
    /// <summary>
    /// Whether a helper writes its step to the job log. On follows Off, so verbosity++ turns it on.
    /// </summary>
    public enum LogEn { Off, On }

    /// <summary>
    /// The job log. Every line goes to the window's tbLog and to the file resultFilename + "log.txt".
    /// Until jobStart has set resultFilename the text is kept, then written to the file with the
    /// header lines first.
    /// </summary>
    internal static class Log {
        private static readonly object lock_ = new object();
        private static StringBuilder header_ = new StringBuilder();
        private static StringBuilder body_ = new StringBuilder();
        private static string filename_ = null;
        private static int written_ = 0;
        private static bool lineOpen_ = false;

        internal static void init(BatchWorkerWindow bww) {
            lock (lock_) {
                header_.Clear();
                body_.Clear();
                filename_ = null;
                written_ = 0;
                lineOpen_ = false;
            }
            bww.Dispatcher.Invoke(() => bww.tbLog.Clear());
        }

        internal static void fileHeader(BatchWorkerWindow bww, string line) {
            lock (lock_) {
                string text = (lineOpen_ ? Utils.nl : "") + line + Utils.nl;
                lineOpen_ = false;
                header_.Append(text);
                show(bww, text);
            }
        }

        internal static void beginAction(BatchWorkerWindow bww, string action) {
            append(bww, true, DateTime.Now.ToString("HH:mm:ss") + "  " + (action + " ").PadRight(100, '.') + " ");
        }

        internal static void appendOk(BatchWorkerWindow bww) {
            appendResult(bww, "Ok");
        }

        internal static void appendResult(BatchWorkerWindow bww, string result) {
            append(bww, false, result + " ");
        }

        internal static void comment(BatchWorkerWindow bww, string text) {
            append(bww, true, text);
        }

        internal static void deviceInfo(BatchWorkerWindow bww) {
            ILorvedorTofApi api = bww.lorvedorTofApi;
            comment(bww, "Device type:              " + api.deviceType.getName());
            comment(bww, "PON:                      " + api.pon);
            comment(bww, "Sequential number:        " + api.sequentialNr.ToString("D6"));
            comment(bww, "Firmware version:         v" + api.firmwareVersionMajor + "." + api.firmwareVersionMinor + "." + api.firmwareVersionNonFunc);
            comment(bww, "MAC address:              " + (api.deviceMacAddr == null ? "" : Utils.macToString(api.deviceMacAddr)));
        }

        /// <summary>
        /// Ends the log with the elapsed time and the job's result, shows the Ok or warning image
        /// and writes whatever is still pending to the file.
        /// </summary>
        internal static void finalize(BatchWorkerWindow bww, DateTime timeStart, Exception exception) {
            comment(bww, "");
            comment(bww, "----------------------------------".PadRight(175, '-'));
            comment(bww, "Elapsed time: " + DateTime.Now.Subtract(timeStart).roundSec().ToString("g"));
            if (exception == null)
                comment(bww, "Job finished: Ok");
            else
                comment(bww, "Job failed: " + exception.GetType() + ": " + exception.Message + Utils.nl + exception.StackTrace);
            comment(bww, "");
            bww.Dispatcher.Invoke(() => {
                bww.imgOk.Visibility = exception == null ? Visibility.Visible : Visibility.Hidden;
                bww.imgWarning.Visibility = exception == null ? Visibility.Hidden : Visibility.Visible;
            });
        }

        private static void append(BatchWorkerWindow bww, bool newLine, string text) {
            lock (lock_) {
                if (newLine && lineOpen_)
                    text = Utils.nl + text;
                lineOpen_ = true;
                body_.Append(text);
                show(bww, text);
                string filename = bww.resultFilename == null ? null : bww.resultFilename + "log.txt";
                if (filename == null)
                    return;
                // A new result name (a first or a second jobStart) starts its file with the header
                // and all text so far.
                if (filename != filename_) {
                    filename_ = filename;
                    written_ = 0;
                    System.IO.File.WriteAllText(filename_, header_.ToString());
                }
                System.IO.File.AppendAllText(filename_, body_.ToString(written_, body_.Length - written_));
                written_ = body_.Length;
            }
        }

        private static void show(BatchWorkerWindow bww, string text) {
            bww.Dispatcher.BeginInvoke(new Action(() => {
                bww.tbLog.AppendText(text);
                bww.scrollLog.ScrollToBottom();
            }));
        }
    }
}
