/*
 * Provides test steps that each take the BatchWorkerWindow, which carries the device API, the
 * input directory and the log target. Most steps frame their work with Log.beginAction followed by
 * appendOk or appendResult, and signal failure by throwing TestFailedException. The value
 * turnOffVideoMode returns fits the flag parameter of restoreVideoMode, so the two bracket work
 * that needs the stream stopped. The other steps start or stop external processes, measure stream
 * throughput, guide a manual focus adjustment and wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using JalveTia;
using System.Timers;

namespace TelbeNix
{
    static class Operations
    {
        // returns currentFlagVideoMode
        internal static double turnOffVideoMode(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
        {
            // logEn controls only the framing log lines; the register reads, writes and frame
            // grabs inside always run with logging off.
            if (logEn == LogEn.On) Log.beginAction(bww, "Turning off video mode");
            // Only device types listed in deviceTypesEth are handled; any other type reaches the
            // else branch and throws.
            if (LorvedorTofApiHelper.deviceTypesEth.Contains(bww.lorvedorTofApi.deviceType))
            {
                // The whole Cfg register is read and only its VideoMode field is changed, so its
                // other fields are written back as they were.
                LorvedorRegister cfgReg = Bta.readRegister(bww, LorvedorRegisterName.Cfg, LogEn.Off);
                // The old flag is kept before being overwritten so it can be returned; 0 means
                // video mode was already off.
                double flagVideoMode = cfgReg["VideoMode"];
                cfgReg["VideoMode"] = 0;
                Bta.writeRegister(bww, cfgReg, true, LogEn.Off);

                // video mode turns off only after next frame started
                DateTime timeout = DateTime.Now.Add(TimeSpan.FromSeconds(3));
                // The loop ends when getFrame throws once frames stop arriving; a stream that
                // still runs after 3 s fails.
                while (true)
                {
                    try
                    {
                        // A frame that still arrives means the stream is running, so the loop
                        // keeps draining and checks the deadline only after each successful frame.
                        Bta.getFrame(bww, 500, null, LogEn.Off);
                    }
                    catch { break; }
                    // If frames keep coming, this check fires on the first frame received after
                    // the 3 s deadline.
                    if (DateTime.Now > timeout)
                        throw new TestFailedException("Timeout: Video mode off, but stream doesn't cease");
                }

                // Both branches return the old flag; only the log text differs.
                if (flagVideoMode == 0) { if (logEn == LogEn.On) Log.appendResult(bww, "was already off"); }
                else { if (logEn == LogEn.On) Log.appendOk(bww); }

                return flagVideoMode;
            }
            else
                throw new TestFailedException("opTurnOffVideoMode not supported for " + bww.lorvedorTofApi.deviceType);
        }

        // if flagVideoMode==0 nothing is done
        internal static void restoreVideoMode(BatchWorkerWindow bww, double flagVideoMode, LogEn logEn = LogEn.On)
        {
            // A zero flag means turnOffVideoMode found video mode already off, so there is nothing
            // to restore and nothing is logged.
            if (flagVideoMode == 0) return;

            if (logEn == LogEn.On) Log.beginAction(bww, "Turning video mode back on");

            if (LorvedorTofApiHelper.deviceTypesEth.Contains(bww.lorvedorTofApi.deviceType))
            {
                // VideoMode is set to 1 whatever nonzero value was saved; the saved flag only
                // decides whether to write at all.
                Bta.writeRegister(bww, "Mode0", "VideoMode", 1.0, true, LogEn.Off);
                if (logEn == LogEn.On) Log.appendOk(bww);
            }
            else
                throw new TestFailedException("opRestoreVideoMode not supported for " + bww.lorvedorTofApi.deviceType);

        }

        /// <summary>
        /// Temporarily reconfigures the colour stream, reads the rate at which the API receives
        /// frames, converts it to megabits per second and restores the settings; only Hrt1 and Hrt5
        /// are supported.
        /// </summary>
        internal static double measureThroughput(BatchWorkerWindow bww)
        {
            Log.beginAction(bww, "Measuring data interface throughput");

            switch (bww.lorvedorTofApi.deviceType)
            {
                case DeviceType.Hrt1:
                case DeviceType.Hrt5:
                    LorvedorRegister streamParams = Bta.readRegister(bww, "ColorStreamParams", LogEn.Off);
                    // The copy is taken before any field changes so the original stream settings
                    // can be written back at the end.
                    LorvedorRegister streamParamsBackup = new LorvedorRegister(streamParams);
                    // All three fields are changed locally and sent in one write; framePixels
                    // below is a fixed number, not read from these settings.
                    streamParams["JpegEnable"] = 0;
                    streamParams["Resolution"] = 7;
                    streamParams["FrameRate"] = 1;
                    Bta.writeRegister(bww, streamParams, true, LogEn.Off);
                    // The later setBasics call restores fixed values (10, BwClockMask_SoftTrigger,
                    // 1000), not values read before this call.
                    Bta.setBasics(bww, 30, FrameMode.RawSoftband, null, 100, null, LogEn.Off); 

                    // wait for the receiving buffer
                    Thread.Sleep(4000);

                    int framePixels = 2112 * 2000;  // the data we're sending

                    // The rate is sampled once, after the 4 s sleep, with no averaging.
                    double measuredFps = bww.lorvedorTofApi.receivedFrameRate;

                    // set back and exit
                    Bta.setBasics(bww, 10, FrameMode.BwClockMask_SoftTrigger, null, 1000, null, LogEn.Off);
                    Bta.writeRegister(bww, streamParamsBackup, true, LogEn.Off);

                    // One byte per pixel is assumed: framePixels is 4,224,000, so at 2.5 fps the
                    // result is 4,224,000 * 8 * 2.5 / 1,000,000 = 84.48, logged as "84.48Mbps".
                    double throughputMbps = framePixels * 8 * measuredFps / 1000000;
                    Log.appendResult(bww, throughputMbps.ToString("G4") + "Mbps");
                    return throughputMbps;
                default:
                    throw new TestFailedException("opMeasureThroughput not supported for " + bww.lorvedorTofApi.deviceType);
            }
        }

        // params: filenameExe - relative to inputDirectory; windowStyle - "Normal"= windowstate from the exe's properties
        internal static Process startProcess(BatchWorkerWindow bww, string filenameExe, ProcessWindowStyle windowStyle = ProcessWindowStyle.Maximized)
        {
            // Plain concatenation, so inputDirectory must end with a path separator for the path
            // to resolve.
            filenameExe = bww.inputDirectory + filenameExe;

            Log.beginAction(bww, "Starting process " + filenameExe);

            Process startedProcess = new Process();
            startedProcess.StartInfo.FileName = filenameExe;
            startedProcess.StartInfo.WindowStyle = windowStyle;
            // Start returns false when no new process resource is started; that result goes to
            // Check.equal.
            bool processStarted = startedProcess.Start();

            Check.equal(bww, processStarted, true, "in startProcess(" + filenameExe + ")");
            Log.appendResult(bww, "process " + startedProcess.ProcessName + " started");
            return startedProcess;
        }

        /// <summary>
        /// Runs a program with no window and redirected streams, collects its non-blank output and
        /// error lines, and waits up to secondsTimeout for it to exit.
        /// </summary>
        internal static void startProcess(BatchWorkerWindow bww, string jobName, string filenameExe, string argument, int secondsTimeout, out List<string> output, out int exitCode)
        {
            Log.beginAction(bww, jobName);

            // Starting at 0 with a maximum of 1, the semaphore blocks WaitOne until the Exited
            // handler releases it once.
            Semaphore sem = new Semaphore(0, 1);
            List<string> outputTemp = new List<string>();
            // int.MinValue stays as the exit code if the process does not exit before the timeout.
            int exitCodeTemp = int.MinValue;
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = filenameExe,
                    Arguments = argument,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };
            // The handler records the exit code, then sleeps 500 ms so output lines still being
            // read asynchronously can arrive before the waiting thread resumes.
            process.Exited += (sender, args) =>
            {
                exitCodeTemp = (sender as Process).ExitCode;
                Thread.Sleep(500);
                sem.Release();
            };
            // Without this, Exited is not raised and the wait would always run into the timeout.
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += (sender, args) =>
            {
                // Blank lines are dropped; stdout and stderr lines go into one list in arrival
                // order, with error lines marked by a prefix.
                if (!string.IsNullOrWhiteSpace(args.Data))
                {
                    Log.comment(bww, "' " + args.Data);
                    outputTemp.Add(args.Data);
                }
            };
            process.ErrorDataReceived += (sender, args) =>
            {
                if (!string.IsNullOrWhiteSpace(args.Data))
                {
                    Log.comment(bww, "' ERR " + args.Data);
                    outputTemp.Add("-!- ERROR: " + args.Data);
                }
            };
            // BeginOutputReadLine and BeginErrorReadLine may only be called after Start, so this
            // order is required.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The timeout is given in seconds; for example, 30 waits up to 30,000 ms.
            bool ret = sem.WaitOne(secondsTimeout * 1000);

            // The out values are set before the timeout check, so the caller's variables hold the
            // lines collected so far even when the timeout exception follows.
            output = outputTemp;
            exitCode = exitCodeTemp;

            if (!ret)
            {
                process.Kill();
                throw new TestFailedException("Timeout waiting for external process to finish");
            }
            Log.appendOk(bww);
        }

        internal static void killProcess(BatchWorkerWindow bww, Process process, LogEn logEn = LogEn.On)
        {
            string processName = null;
            // ProcessName throws once the process has exited or is no longer available; a null
            // name marks that case for the fallbacks below.
            try { processName = process.ProcessName; }
            catch { }
            if (logEn == LogEn.On) Log.beginAction(bww, "Stopping process " + (processName ?? "<???>"));
            try
            {
                // CloseMainWindow only asks the window to close, and Kill follows immediately
                // without waiting for it.
                process.CloseMainWindow();
                // Exceptions from either call lead to the kill fallback.
                process.Kill();
                if (logEn == LogEn.On) Log.appendOk(bww);
            }
            catch
            {
                // The retry through the same Process object is attempted only if its name could be
                // read.
                if (processName != null)
                {
                    if (logEn == LogEn.On) Log.appendResult(bww, "Failed, killing process " + (processName ?? "<???>"));
                    try
                    {
                        process.Kill();
                        if (logEn == LogEn.On) Log.appendOk(bww);
                    }
                    catch { Log.appendResult(bww, "Failed"); }
                }
                // try see if there are processes witht he found name and close them
                Process[] procs = Process.GetProcessesByName(processName);
                // The sweep by name runs after the retry whether or not the retry succeeded,
                // killing every process found under that name.
                if (procs.Length > 0)
                {
                    if (logEn == LogEn.On) Log.appendResult(bww, "Failed, killing " + procs.Length + " by that name");
                    foreach (Process proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                            // Each process killed by name logs its own OK.
                            if (logEn == LogEn.On) Log.appendOk(bww);
                        }
                        catch { Log.appendResult(bww, "Failed"); }
                    }
                }
                else
                {
                    if (logEn == LogEn.On) Log.appendResult(bww, "Failed, and no process found under the name " + (processName ?? "<???>"));
                }
            }
        }

        /// <summary>
        /// The operator turns the lens while the status line shows the live focus value of the
        /// chosen channel (mean absolute Laplacian of the image), and presses the trigger when it
        /// is best. The frame rate and integration time are set first where their keys are given
        /// (a key that is not in the inputs is left out). The focus must then reach the share
        /// keyFactor of keyTarget; the value is logged with csvTag.
        /// </summary>
        internal static void adjustFocus(BatchWorkerWindow bww, ChannelId channelId, Extras.Key keyFrameRate, Extras.Key keyIntegrationTime,
            Extras.Key keyTarget, Extras.Key keyFactor, string csvTag)
        {
            float? frameRate = keyFrameRate.exists(bww) ? Config.f(keyFrameRate, bww) : (float?)null;
            uint? integrationTime = keyIntegrationTime.exists(bww) ? Config.ui(keyIntegrationTime, bww) : (uint?)null;
            double target = Config.d(keyTarget, bww);
            double factor = Config.d(keyFactor, bww);
            Bta.setBasics(bww, frameRate, null, null, integrationTime);

            // The trigger is registered before the loop, and the loop polls Gui.triggerPressed
            // once per frame, so focus holds the value from the last frame before the press.
            Gui.addTrigger(bww, "Focus ok", System.Windows.Input.Key.Space, Extras.Key.FocusAdjusted);
            double focus = 0;
            while (Gui.triggerPressed != Extras.Key.FocusAdjusted)
            {
                LorvedorChannel channel = Frame.retain(bww, Bta.getFrame(bww), channelId, LogEn.Off).channels[0];
                focus = channel.laplace().abs().avg;
                // For example, focus 180 with target 200 shows "(90 % of 200)".
                Gui.setStatus(bww, "Turn the lens to the best focus, then press Focus ok" + Utils.nl +
                    "Focus " + focus.ToString("G4") + " (" + (focus / target * 100).ToString("F0") + " % of " + target + ")", LogEn.Off);
            }
            // The trigger is removed and its pressed state cleared, so a later wait on the same
            // key does not see it as already pressed.
            Gui.removeTrigger(bww, Extras.Key.FocusAdjusted);
            Gui.clearTriggerPressed(bww);
            Gui.setStatus(bww);

            Log.beginAction(bww, csvTag + " Focus " + channelId);
            // The allowed range runs from target * factor upward with no real upper limit; with
            // target 200 and factor 0.8, the minimum is 160 and a focus of 180 passes.
            Check.minMax(bww, focus, target * factor, double.MaxValue, "Focus " + focus.ToString("G4") + " is below " + factor + " of " + target);
            Log.appendResult(bww, focus.ToString("G4"));
        }

        internal static void wait(BatchWorkerWindow bww, TimeSpan timeSpan, LogEn logEn = LogEn.On)
        {
            // A zero span returns at once without logging; a negative span skips the loop but
            // still logs.
            if (timeSpan == TimeSpan.Zero)
                return;
            if (logEn == LogEn.On) Log.beginAction(bww, "Waiting for " + timeSpan.ToString("g"));
            DateTime until = DateTime.Now.Add(timeSpan);
            // Polling every 100 ms can overshoot the requested span by up to about one interval.
            while (DateTime.Now < until)
                Thread.Sleep(100);
            if (logEn == LogEn.On) Log.appendOk(bww);
        }
    }
}
