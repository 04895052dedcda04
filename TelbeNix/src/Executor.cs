/*
 * Runs one batch job per button or hotkey press and reports its outcome. The constructor binds the
 * hotkey to onClick on the window. onClick checks that a result directory is set, calls
 * beforeExecute and starts a one-second elapsed-time display. It then runs the job on its own
 * thread: job.cfg parameters are merged with GUI overrides, execute runs, and every parameter must
 * have been used. A thread-pool watcher waits for that thread, runs cleanup, finalizes the log and
 * calls afterExecute. The two jobStart overloads pick the result directory and filename prefix and
 * write the log header.
 */
using JalveTia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TelbeNix {
    class Executor {
        private BatchWorkerWindow bww_;
        private Button bttn_;
        /// <summary>
        /// The job body; it runs on the dedicated job thread, not the UI thread.
        /// </summary>
        internal readonly Action<BatchWorkerWindow> execute;
        /// <summary>
        /// Gets the job's exception, or null when execute finished normally.
        /// </summary>
        internal readonly Action<BatchWorkerWindow, Exception> cleanup;
        internal readonly string text;
        internal readonly Key hotkey;
        /// <summary>
        /// Set by onClick and reset to null by the watcher after Join, so cancel acts only while a
        /// job is running.
        /// </summary>
        private Thread thread_ = null;
        private RoutedCommand routedCommand_;
        private CommandBinding commandBinding_;

        public Executor(BatchWorkerWindow bww, Button bttn, Action<BatchWorkerWindow> execute, Action<BatchWorkerWindow, Exception> cleanup, string text, Key hotkey) {
            this.bww_ = bww;
            this.bttn_ = bttn;
            this.execute = execute;
            this.cleanup = cleanup;
            this.text = text;
            this.hotkey = hotkey;

            // The key gesture raises this command, and the binding below turns it into onClick, so
            // the hotkey and the button share one code path.
            routedCommand_ = new RoutedCommand();
            routedCommand_.InputGestures.Add(new KeyGesture(hotkey));

            commandBinding_ = new CommandBinding(routedCommand_, (sender, e) => {
                onClick();
            });

            bww_.CommandBindings.Add(commandBinding_);
        }

        /// <summary>
        /// Undoes both halves of the constructor's setup, the window binding and the gesture.
        /// </summary>
        internal void removeHotkey() {
            bww_.CommandBindings.Remove(commandBinding_);
            routedCommand_.InputGestures.Clear();
        }

        /// <summary>
        /// The abort surfaces in the job thread as a ThreadAbortException. It is stored as
        /// jobException, so cleanup still runs, but no error box is shown for it.
        /// </summary>
        internal void cancel() {
            if(thread_ != null) {
                thread_.Abort();
            }
        }

        /// <summary>
        /// Locks this instance only while the job is being set up; the method returns once the
        /// threads are started, so it does not serialize whole jobs.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void onClick() {
            // Returns before beforeExecute, so no timer, thread or log is started.
            if(string.IsNullOrWhiteSpace(bww_.resultDirectoryGeneral_)) {
                MessageBox.Show("Please enter a directory where you want to store the results and log",
                    "Result directory needed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            bww_.beforeExecute();
            DateTime timeStart = DateTime.Now;

            // The timer ticks on the dispatcher of the creating thread, which lets Tick update
            // lbElapsed directly.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (a, b) => {
                TimeSpan elapsed = DateTime.Now.Subtract(timeStart);
                bww_.lbElapsed.Content = elapsed.roundSec().ToString("g");
            };
            timer.Start();

            // Written by the job thread and read by the watcher only after Join, which orders the
            // two.
            bool jobStarted = false;
            Exception jobException = null;
            thread_ = new Thread(() => {
                try {
                    Log.init(bww_);

                    bww_.extrasInputUsed_ = new Extras(); // nothing read in an earlier run counts
                    // With no input directory, the job gets only the GUI inputs.
                    bww_.extrasInput_ = bww_.inputDirectory != "" ? Extras.parseConfigFile(Path.Combine(bww_.inputDirectory, "job.cfg")) : new Extras();

                    // GUI values win. If job.cfg and the GUI both give a key, a message is shown
                    // and the GUI value replaces the file's.
                    foreach(string key in bww_.extrasInputGui_.Keys) {
                        if(bww_.extrasInput_.containsKey(key)) {
                            MessageBox.Show("Input parameter " + key + " from the config file is overridden by GUI input");
                        }
                        bww_.extrasInput_.set(key, bww_.extrasInputGui_.get<string>(key));
                    }

                    // Set only after logging and inputs are ready, so a failure in Log.init or in
                    // parsing job.cfg skips cleanup.
                    jobStarted = true;
                    execute?.Invoke(bww_);

                    // Expects execute to have taken every key out of extrasInput_; any that are
                    // left are listed one per line, and the check's failure becomes jobException.
                    Check.isTrue(bww_, bww_.extrasInput_.isEmpty(),
                        "There are unused parameters given as input: " + Utils.nl +
                        string.Join(Utils.nl, bww_.extrasInput_.Keys) + Utils.nl +
                        "Config files can be commented with '#'.");
                } catch(Exception e) {
                    // Every exception, aborts included, is kept for the watcher instead of
                    // escaping the thread.
                    jobException = e;
                }
            });
            thread_.Name = "BatchWorker doJob";
            thread_.Start();

            // The waiting happens on a pool thread so the UI thread stays free to show the timer
            // and handle cancel.
            ThreadPool.QueueUserWorkItem((C) => {
                thread_.Join();
                thread_ = null;
                timer.Stop();

                // With a debugger attached the error box appears before cleanup; otherwise it
                // appears only after afterExecute.
                if(Debugger.IsAttached) {
                    // debugging ThreadAbortExceptions is annoying because the debugger
                    // always stops on them no matter what
                    if(jobException != null && !(jobException is ThreadAbortException)) {
                        Utils.play(Properties.Resources.ding);
                        MessageBox.Show(jobException.Message + Environment.NewLine + Environment.NewLine +
                            jobException.StackTrace,
                            jobException.GetType().ToString(),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }

                if(jobStarted) { // do not try to cleanup if the job didn't even start
                    try {
                        Log.comment(bww_, "");
                        Log.comment(bww_, "----------------------------------".PadRight(175, '-'));
                        Log.beginAction(bww_, "Cleanup");
                        // A cleanup failure is only reported; log finalization and afterExecute
                        // still run.
                        cleanup?.Invoke(bww_, jobException);
                        Log.appendOk(bww_);
                    } catch(Exception e2) {
                        MessageBox.Show(e2.Message,
                            "Cleanup failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }

                // Runs whether the job succeeded, failed, was aborted or never started.
                Log.finalize(bww_, timeStart, jobException);
                bww_.afterExecute();

                if(!Debugger.IsAttached) {
                    if(jobException != null && !(jobException is ThreadAbortException)) {
                        Utils.play(Properties.Resources.ding);
                        MessageBox.Show(jobException.Message + Utils.nl + Utils.nl + Utils.nl + Utils.nl +
                            jobException.StackTrace,
                            jobException.GetType().ToString(),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }
            });
        }

        /// <summary>
        /// Uses a caller-given directory and name. CreateDirectory is harmless if the folder
        /// exists. resultFilename is a prefix that results extend, as the "*.*" header line shows.
        /// The facility line is written only for a non-empty facilityVersion.
        /// </summary>
        public static void jobStart(BatchWorkerWindow bww, string resultDirectoryOverride, string resultFilenameOverride,
                string facilityVersion = null) {
            // Ensures a trailing separator, so that the override is a directory path. Callers
            // already put resultDirectoryGeneral_ in front of it.
            if(!resultDirectoryOverride.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                resultDirectoryOverride += Path.DirectorySeparatorChar;
            }

            bww.resultDirectory = resultDirectoryOverride;
            Directory.CreateDirectory(bww.resultDirectory);
            bww.resultFilename = Path.Combine(
                bww.resultDirectory,
                resultFilenameOverride);

            Log.fileHeader(bww, "Job " + bww.job);
            Log.fileHeader(bww, "----------------------------------".PadRight(175, '-'));
            Log.fileHeader(bww, "CyveTro:                      " + Assembly.GetEntryAssembly().Location);
            Log.fileHeader(bww, "Working directory:                " + System.IO.Directory.GetCurrentDirectory());
            Log.fileHeader(bww, "CyveTro version:              " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            Log.fileHeader(bww, "Build time:                       " + global::JalveTia.JalveTia.retrieveLinkerTimestamp().ToString());
            if(!string.IsNullOrEmpty(facilityVersion)) {
                Log.fileHeader(bww, "Facility version:                 " + facilityVersion);
            }
            Log.fileHeader(bww, "");
            Log.fileHeader(bww, "");
            Log.fileHeader(bww, "Input directory:                  " + bww.inputDirectory);
            Log.fileHeader(bww, "Result directory override:        " + resultDirectoryOverride);
            Log.fileHeader(bww, "Result filename override:         " + resultFilenameOverride);
            Log.fileHeader(bww, "General result directory:         " + bww.resultDirectoryGeneral_);
            Log.fileHeader(bww, "Results are saved as:             " + bww.resultFilename + "*.*");
            Log.fileHeader(bww, "----------------------------------".PadRight(175, '-') + Utils.nl);

            Log.beginAction(bww, "Print header to this logfile");
            Log.appendOk(bww);
        }

        /// <summary>
        /// Derives the paths from the PON and sequential number. For example,
        /// resultDirectoryGeneral_ "R\", pon "A7", number 42 and product "Cam" give the folder
        /// "R\A7_Cam\A7-000042\" and the prefix
        /// "&lt;yyyy-MM-dd_HHmmss&gt;_A7-000042_Cam_&lt;jobShort&gt;_". resultDirectoryGeneral_ is
        /// joined by plain concatenation, so it needs a trailing separator to act as a parent
        /// folder.
        /// </summary>
        public static void jobStart(BatchWorkerWindow bww, string pon, int sequentialNr, string jobShort,
                int sequentialNrMin = 1, int sequentialNrMax = 999999) {
            // Both bounds are inclusive; the default maximum 999999 is the largest value that fits
            // the six-digit D6 format.
            if(sequentialNr < sequentialNrMin || sequentialNr > sequentialNrMax) {
                throw new TestFailedException("The sequential number must be >= " + sequentialNrMin + " and <= " + sequentialNrMax, null);
            }

            // resultDirectory becomes the per-product folder, while this run's files go into the
            // per-number subfolder beneath it.
            bww.resultDirectory = bww.resultDirectoryGeneral_ +
                pon + "_" + Config.s(Extras.Key.prodConf_productName, bww) + Path.DirectorySeparatorChar;

            string resultDirectoryOverride = bww.resultDirectory +
                pon + "-" + sequentialNr.ToString("D6") + Path.DirectorySeparatorChar;

            // Also creates the product folder above, since CreateDirectory builds missing parents.
            Directory.CreateDirectory(resultDirectoryOverride);
            // The timestamp keeps prefixes of runs with the same number apart, at one-second
            // resolution.
            bww.resultFilename = Path.Combine(resultDirectoryOverride, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_" +
                pon + "-" +
                sequentialNr.ToString("D6") + "_" +
                Config.s(Extras.Key.prodConf_productName, bww) + "_" +
                jobShort + "_");

            Log.fileHeader(bww, "Job " + bww.job);
            Log.fileHeader(bww, "----------------------------------".PadRight(175, '-'));
            Log.fileHeader(bww, "CyveTro:                      " + Assembly.GetEntryAssembly().Location);
            Log.fileHeader(bww, "Working directory:                " + System.IO.Directory.GetCurrentDirectory());
            Log.fileHeader(bww, "CyveTro version:              " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            Log.fileHeader(bww, "Build time:                       " + global::JalveTia.JalveTia.retrieveLinkerTimestamp().ToString());
            // Unlike the other overload, the facility version comes from configuration and is
            // always written.
            Log.fileHeader(bww, "Facility version:                 " + Config.s(Extras.Key.db2_facilityVersion, bww));
            Log.fileHeader(bww, "");
            Log.fileHeader(bww, "");
            Log.fileHeader(bww, "Input directory:                  " + bww.inputDirectory);
            Log.fileHeader(bww, "General result directory:         " + bww.resultDirectoryGeneral_);
            Log.fileHeader(bww, "Results are saved as:             " + bww.resultFilename + "*.*");
            Log.fileHeader(bww, "PON:                              " + pon);
            Log.fileHeader(bww, "Sequential number:                " + sequentialNr);
            Log.fileHeader(bww, "Product name:                     " + Config.s(Extras.Key.prodConf_productName, bww));
            Log.fileHeader(bww, "----------------------------------".PadRight(175, '-') + Utils.nl);

            // Records the header step as a logged action with an OK result, the same as the other
            // overload.
            Log.beginAction(bww, "Print header to this logfile");
            Log.appendOk(bww);
        }
    }
}
