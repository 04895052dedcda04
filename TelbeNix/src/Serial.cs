/*
 * Drives a device's debug UART from a test bench: it finds and opens the serial port, recognises
 * which prompt the device is sitting at (U-Boot, Linux login or a root shell), and scripts U-Boot
 * and Linux commands through those prompts. Every exchange is built from three primitives:
 * readLine pulls characters until a line feed or a read timeout, readUntilPrompt loops over
 * readLine until a line matches a regex, and write/writeLine send text. Callers pass the prompt
 * string they last received into reset, updateUBoot, initEmmc or initFilesystem, which check it
 * and return the next one, so those calls must follow the prompt the device is actually at. Each
 * non-empty received line is also appended with a timestamp to a per-run text file next to the
 * result file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Newtonsoft.Json.Linq;

using JalveTia;

namespace TelbeNix
{
    static class Serial
    {
        // prompt when stopped in u-boot
        internal const string promptUboot = @"\w+ U-Boot ?>";
        // prompt waiting for login credentials
        const string promptLinuxLogin = @"\w+ login: ";
        /// <summary>
        /// Matched as a regex against whole received lines, like the other prompt patterns;
        /// promptAutoboot is kept alongside them.
        /// </summary>
        const string promptLinuxPassword = @"Password:";
        // prompt running as root
        const string promptBash = @"root@[\w-]+:.+#";
        // message telling that u-boot will autoload via tftp, can be canceled with ctrl-c       
        const string promptAutoboot = @"Hit any key to stop autoboot:";

        // timeout waiting while reading serial, each line, if not received the whole line during this time, readLine returns with 0-length string
        const int timeoutReadLine = 333;
        
        // open the serial port
        internal static SerialPort open(BatchWorkerWindow bww, string portname, int baudRate)
        {
            try
            {
                // Fixed 8N1 framing; only the port name and baud rate vary per call, and any
                // failure to open is rethrown as a TestFailedException carrying the port name.
                var serialPort = new SerialPort();
                serialPort.PortName = portname;
                serialPort.BaudRate = baudRate;
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Parity = Parity.None;
                serialPort.ReadTimeout = 1500;  // timeout to detect silence on the serial port
                serialPort.WriteTimeout = 1500;
                serialPort.Open();

                return serialPort;
            }
            catch (Exception e)
            {
                throw new TestFailedException("Unable to open serial port " + portname + " (" + e.Message + ")", null);
            }
        }
                        
        // scan the given serial ports to find one with teh serialPort prompt after we hit ctrl-c
        internal static SerialPort open(BatchWorkerWindow bww, List<string> portnamesToTry, out string prompt)
        {
            // Ports that failed two attempts end up here and are skipped by later scans of the
            // system port list.
            var portnamesToExclude = new List<string>();
            var serialPort = new SerialPort();
            serialPort.BaudRate = 115200;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.ReadTimeout = 1500;  // timeout to detect silence on the serial port
            serialPort.WriteTimeout = 1500;

            // Shared counter: while no port is selected it counts scans of the port list (three
            // empty scans, one second apart, raise the cable error); once a port is chosen it is
            // reset to 3 and counts attempts on that port.
            int remainingRetries = 3;
            string portname = null;
            for(;;)
            {
                // get a new portname
                if (portname == null)
                {
                    var portnames = SerialPort.GetPortNames();

                    portname = null;
                    foreach (var n in portnames)
                    {
                        // Picks the first system port that the caller allows and that is not yet
                        // excluded; the order follows SerialPort.GetPortNames.
                        if (portnamesToTry.Contains(n) && !portnamesToExclude.Contains(n))
                        {
                            portname = n;
                            break;
                        }
                    }
                    if(portname == null)
                    {
                        if ((--remainingRetries == 0))
                            throw new TestFailedException("Please check the micro USB cable to the camera (no debug UART found)", null);
                        Thread.Sleep(1000);
                        continue;
                    }
                    remainingRetries = 3;
                }


                // Trace: after selection the counter is 3, so the first attempt runs at 2, the
                // second at 1, and the third pass reaches 0 and excludes the port, giving each
                // port two open or prompt attempts.
                if ((--remainingRetries == 0))
                {
                    // we spent 3 tries on this portname, mark it as excluded and retry with another

                    portnamesToExclude.Add(portname);
                    remainingRetries = 3;
                    portname = null;
                    continue;
                }

                

                // hit ctrl-c once

                Log.beginAction(bww, "Trying serial port " + portname);
                serialPort.PortName = portname;
                try 
                { 
                    serialPort.Open(); 
                }
                catch(Exception e)
                { 
                    Log.appendResult(bww, "Unable to open port (" + e.Message + ")");
                    Thread.Sleep(1000);
                    // The port stays selected, so this failure also consumes one of its attempts.
                    continue; 
                }
                Log.appendOk(bww);


                try 
                {
                    // The pattern is the alternation of promptUboot, promptLinuxLogin and
                    // promptBash, so whichever prompt appears within 15 s (with ctrl-C being sent)
                    // is returned through the out parameter and tells the caller which state the
                    // device is in.
                    prompt = readUntilPrompt(bww, serialPort, 15, @"(\w+ U-Boot ?>|\w+ login: |root@[\w-]+:.+#)", true, logEn:LogEn.On); 
                }
                catch(TestFailedException e)
                { 
                    Log.appendResult(bww, e.Message);
                    // Closed before retrying so the same SerialPort object can be reopened on this
                    // or the next port name.
                    serialPort.Close();
                    Thread.Sleep(1000);
                    continue; 
                }

                return serialPort;
            }
        }
        
        #region UART base primitives: open/close, reset, read until prompt, read line, write

        // close the serial port
        internal static void close(BatchWorkerWindow bww, SerialPort serialPort)
        {
            Log.beginAction(bww, "Closing port " + serialPort.PortName);
            serialPort.Close();
            Log.appendOk(bww);
        }

        // wait for prompt, log all until then, return it, timeout in s (not ms like for readLine)
        // optionally hit ctrl-C every 150 ms while waiting for prompt, and stop when prompt returned
        internal static string readUntilPrompt(BatchWorkerWindow bww, SerialPort serialPort, int secondsTimeout, string promptExpected, bool hitCtrlC=false, LogEn logEn = LogEn.On)
        {
            List<string> lines;
            // Convenience overload that discards the collected lines.
            return readUntilPrompt(bww, serialPort, secondsTimeout, promptExpected, out lines, hitCtrlC, logEn);
        }
        /// <summary>
        /// Collects every non-empty line received before the prompt into lines; the prompt line
        /// itself is removed from that list and returned. On timeout it throws with all collected
        /// lines in the message.
        /// </summary>
        internal static string readUntilPrompt(BatchWorkerWindow bww, SerialPort serialPort, int secondsTimeout, string promptExpected, out List<string>lines, bool hitCtrlC=false, LogEn logEn = LogEn.On)
        {
            if(logEn == LogEn.On)
                Log.beginAction(bww, "Listening for prompt " + promptExpected + " on UART");

            // stop hitting ctrl-c when prompt is reached
            bool hitCtrlStopped = true;
            if (hitCtrlC)
            {
                hitCtrlStopped = false;
                write(bww, serialPort, "\x03", LogEn.Off);
                // The lambda captures hitCtrlC and hitCtrlStopped by reference, so both threads
                // see the same variables; writes on the port from the worker and reads in this
                // loop run concurrently.
                ThreadPool.QueueUserWorkItem((object c) =>
                {
                    try
                    {
                        while (hitCtrlC)
                        {
                            write(bww, serialPort, "\x03", LogEn.Off);
                            Thread.Sleep(150);
                        }
                    }
                    catch (Exception)
                    {
                        // the port is gone; the reading side reports the failure
                    }
                    hitCtrlStopped = true;
                });
            }

            lines = new List<string>();
            // Example with secondsTimeout 15: at 15 s the one-time ctrl-C branch below fires, and
            // the loop ends at 16.5 s unless a prompt was returned.
            var endAttempt = DateTime.Now.Add(TimeSpan.FromSeconds(secondsTimeout + 1.5));
            var hitCtrlTime = DateTime.Now.Add(TimeSpan.FromSeconds(secondsTimeout)); 
            while (DateTime.Now<endAttempt)
            {
                // hit ctrl-C once more in case we get Hit any key to stop autoboot
                if(DateTime.Now > hitCtrlTime)
                {
                    hitCtrlTime = DateTime.MaxValue;
                    // The text of promptBash is used as the input and promptExpected as the
                    // pattern; only when that matches is one more ctrl-C sent and the remaining
                    // 1.5 s used, otherwise the loop ends here and the timeout exception follows.
                    if (Regex.IsMatch(promptBash, promptExpected))
                    {
                        Log.beginAction(bww, "hitting ctrl-c once more");
                        write(bww, serialPort, "\x03", LogEn.Off);
                        Log.appendOk(bww);
                    }
                    else
                    {
                        break;
                    }
                }

                bool endReached;
                string line;
                try
                {
                    // Each readLine call waits at most 333 ms per character, so the loop rechecks
                    // its deadlines several times a second even on a silent port.
                    line = readLine(bww, serialPort, timeoutReadLine, out endReached);
                }
                catch (Exception)
                {
                    hitCtrlC = false;
                    // The worker must have stopped writing before the exception leaves, so no
                    // background thread keeps using the port after the failure.
                    while (hitCtrlStopped == false)
                        Thread.Sleep(50);
                    throw;
                }
                // Empty results come from silence or bare line ends and are neither stored nor
                // matched.
                if (line == "")
                    continue;

                lines.Add(line);
             
                // loop until Autoboot message it found or ctrl-C got a prompt
                // we need ctrl-c to be hit evry 150 ms while going through last output of u-boot to get to stop at autoboot
                if(hitCtrlC)
                {
                    // Hit any key to stop autoboot:
                    if (Regex.IsMatch(lines.Last(), promptExpected))
                    {
                        hitCtrlC = false;
                        // Pauses 250 ms, longer than the worker's 150 ms cycle, after clearing the
                        // flag and before returning.
                        Thread.Sleep(250);
                        var lastLine = lines.Last();
                        lines.RemoveAt(lines.Count - 1);
                        if (logEn == LogEn.On)
                            Log.appendResult(bww, "got '" + lastLine + "'");
                        return lastLine;
                    }
                }

                if (!hitCtrlC)
                {
                    // Without ctrl-C a match only counts when readLine ended on silence rather
                    // than on a line feed, i.e. on the unterminated last line the device printed,
                    // which is where a prompt sits.
                    if (endReached)
                    {
                        if (Regex.IsMatch(lines.Last(), promptExpected))
                        {
                            var lastLine = lines.Last();
                            lines.RemoveAt(lines.Count - 1);
                            if (logEn == LogEn.On)
                                Log.appendResult(bww, "got '" + lastLine + "'");
                            return lastLine;
                        }
                    }
                }
            }

            if(hitCtrlC)
            {
                hitCtrlC = false;
                while (hitCtrlStopped == false)
                    Thread.Sleep(50);
            }

            throw new TestFailedException("serialReadUntilPrompt: timeout waiting for " + promptExpected + Utils.nl + String.Join(Utils.nl, lines));
        }
        
        // read a line on the serial port
        // detect "end reached" i.e. no more characters, and "line terminated" i.e. LF was received
        // on end reached: return the text, maybe empty
        // on line terminated: return the text without the LF and not the terminator
        internal static string readLine(BatchWorkerWindow bww, SerialPort serialPort, int millisecondsTimeout, out bool endReached)
        {
            // The log file name is derived from the worker window's result file name; the file is
            // opened in append mode for each logged line.
            string logPath = bww.resultFilename + "_serial_log.txt";

            string line = "";
            // Sets the port's ReadTimeout, which stays in effect for later reads until another
            // call changes it; this timeout applies per character, not per line.
            serialPort.ReadTimeout = millisecondsTimeout;
            // Hard cap: a port that keeps sending characters without a line feed for 60 s makes
            // this throw with the text read so far.
            var endAttempt = DateTime.Now.Add(TimeSpan.FromSeconds(60));
            for (;;)
            {
                if (DateTime.Now > endAttempt)
                    throw new TestFailedException("Serial: readLine: timeout!" + Environment.NewLine + "read: " + line);

                try
                {
                    char[] one = new char[1];
                    serialPort.Read(one, 0, 1);
                    // Carriage returns are dropped, so CRLF and LF line ends give the same text.
                    if (one[0] == '\r')
                        continue;
                    if (one[0] == '\n')
                    {
                        endReached = false;
                        if(line != "")
                        {
                            using (var file = new System.IO.StreamWriter(logPath, true))
                            {
                                file.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   " + line);
                            }
                        }
                        return line;
                    }
                    line += one[0].ToString();
                }
                catch (System.TimeoutException)
                {
                    // A character-read timeout means silence, so the partial line (possibly empty)
                    // is returned with endReached set.
                    endReached = true;
                    if (line != "")
                    {
                        using (var file = new System.IO.StreamWriter(logPath, true))
                        {
                            file.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   " + line);
                        }
                    }
                    return line;
                }
            }
        }

        // write something on the serial port
        internal static void write(BatchWorkerWindow bww, SerialPort serialPort, string msg, LogEn logEn = LogEn.Off)
        {
            if(logEn == LogEn.On)
                Log.beginAction(bww, serialPort.PortName + ": " + msg.Replace(Utils.nl, " <br>"));
            // Sends the text as is, without a line terminator; used with a single 0x03 character
            // to send ctrl-C.
            serialPort.Write(msg);
        }

        // write on the serial port
        internal static void writeLine(BatchWorkerWindow bww, SerialPort serialPort, string line, LogEn logEn = LogEn.Off)
        {
            if(logEn == LogEn.On)
                Log.beginAction(bww, serialPort.PortName + ": " + line.Replace(Utils.nl, " <br>"));
            // SerialPort.WriteLine appends the port's NewLine string, which is a line feed unless
            // changed.
            serialPort.WriteLine(line);
            if(logEn == LogEn.On)
                Log.appendOk(bww);
        }

        // reset, return the current prompt string
        internal static string reset(BatchWorkerWindow bww, SerialPort serialPort, string currentPrompt, bool stopAtProductionMode = false)
        {
            // The current prompt decides how the reboot is triggered; any prompt other than
            // U-Boot, Linux login or root shell is rejected.
            if (Regex.IsMatch(currentPrompt, promptUboot))
            {
                Log.beginAction(bww, "Resetting Device via UART from U-Boot");
                writeLine(bww, serialPort, "reset", LogEn.Off);
            }
            else if (Regex.IsMatch(currentPrompt, promptLinuxLogin) || Regex.IsMatch(currentPrompt, promptBash))
            {
                Log.beginAction(bww, "Resetting Device via UART from Linux");
                if (Regex.IsMatch(currentPrompt, promptLinuxLogin))
                {
                    // Waits for 1 s of quiet (within 5 s) before typing, then sends the user name
                    // and, 200 ms later, the password, and expects the root shell within 5 s.
                    waitForSilence(bww, serialPort, 1000, 5);
                    writeLine(bww, serialPort, "root", LogEn.On);
                    Thread.Sleep(200);
                    writeLine(bww, serialPort, "root", LogEn.On);
                    readUntilPrompt(bww, serialPort, 5, promptBash, hitCtrlC:false, logEn: LogEn.On);
                }
                writeLine(bww, serialPort, "reboot", LogEn.Off);
                var endAttempt = DateTime.Now.Add(TimeSpan.FromSeconds(5));
                // Each readLine here waits up to 1.5 s per character; the dot in the pattern
                // matches any character, so the restart message is found anywhere in a line.
                while (DateTime.Now < endAttempt) 
                {
                    bool endReached;
                    string line = readLine(bww, serialPort, 1500, out endReached);
                    if (Regex.IsMatch(line, "Restarting system."))
                        break;
                }
                // Reached either by break or by the deadline passing; only the latter is treated
                // as failure.
                if (DateTime.Now >= endAttempt)
                    throw new TestFailedException("serialReset: timeout restarting");
            } 
            else
            {
                throw new TestFailedException("serialReset: unexpected prompt: " + currentPrompt + Environment.NewLine);
            }

            // Two ways back: catching U-Boot by sending ctrl-C for up to 20 s, or letting Linux
            // boot, waiting for 3 s of quiet within 60 s and then waiting up to 30 s for the login
            // prompt.
            if (stopAtProductionMode)
            {
                var newPrompt = readUntilPrompt(bww, serialPort, 20, promptUboot, hitCtrlC:true, logEn:LogEn.On);
                return newPrompt;
            }
            else
            {
                waitForSilence(bww, serialPort, 3000, 60);
                var newPrompt = readUntilPrompt(bww, serialPort, 30, promptLinuxLogin, hitCtrlC:true, logEn: LogEn.On);
                return newPrompt;
            }
        }

        // wait silence on UART, in ms
        internal static void waitForSilence(BatchWorkerWindow bww, SerialPort serialPort, int millisecondsWidth, int secondsTimeout)
        {
            // Silence width is the per-character read timeout passed to readLine, so endReached
            // means no character arrived for millisecondsWidth ms. Example: width 3000 with 60 s
            // timeout reads lines until a 3 s gap occurs, failing after 60 s of continuous output.
            Log.beginAction(bww, "Waiting for " + millisecondsWidth + "ms silence on UART");
            var endAttempt = DateTime.Now.Add(TimeSpan.FromSeconds(secondsTimeout));
            while (DateTime.Now < endAttempt)
            {
                bool endReached;
                readLine(bww, serialPort, millisecondsWidth, out endReached);
                if(endReached)
                {
                    Log.appendOk(bww);
                    // A marker line is written to the same serial log so the gap is visible
                    // between received lines.
                    var logPath = bww.resultFilename + "_serial_log.txt";
                    using (StreamWriter file = new StreamWriter(logPath, true))
                        file.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   -------------- "+ millisecondsWidth + "ms silence detected --------------");
                    return;
                }
            }
            throw new TestFailedException("serialWaitForSilence: timeout");
        }

        // we are at u-boot prompt
        internal static void updateUBoot(BatchWorkerWindow bww, SerialPort serialPort, string currentPrompt)
        {
            Log.beginAction(bww, "Downloading U-Boot via UART");
            // Must be called at the U-Boot prompt; the prompt string is checked before any command
            // is sent.
            Check.regex(bww, currentPrompt, promptUboot, "serialUpdateUBoot: unexpected currentPrompt");
            writeLine(bww, serialPort, @"set serverip 192.168.0.1; set ipaddr 192.168.0.10", LogEn.On);
            readUntilPrompt(bww, serialPort, 5, promptUboot, hitCtrlC:false, logEn: LogEn.On);
            // The last output line before the prompt is expected to be exactly "done".
            writeLine(bww, serialPort, @"destroyenv", LogEn.On);
            readUntilPrompt(bww, serialPort, 5, promptUboot, out List<string> lines, hitCtrlC:false, logEn: LogEn.On);
            Check.minMax(bww, lines.Count, 1, int.MaxValue, "serialUpdateUBoot, destroyenv, no output");
            Check.equal(bww, lines.Last(), "done", "error in serialUpdateUBoot, destroyenv");

            // loadaddr and uboot are U-Boot environment variables expanded on the device; the
            // transfer also sets filesize, which the erase and write commands below depend on, so
            // this step must come first.
            writeLine(bww, serialPort, @"tftp ${loadaddr} ${uboot}", LogEn.On);
            readUntilPrompt(bww, serialPort, 45, promptUboot, out lines, hitCtrlC:false, logEn: LogEn.On);
            // Compares the second-to-last line with "done", so the transfer output needs at least
            // two lines before the prompt; fewer makes the index fail.
            Check.equal(bww, lines[lines.Count - 2], "done", "error in serialUpdateUBoot, tftp u-boot.bin");

            Log.beginAction(bww, "Flashing U-Boot");
            writeLine(bww, serialPort, "sf probe 0", LogEn.On);
            readUntilPrompt(bww, serialPort, 5, promptUboot, out lines, hitCtrlC:false, logEn: LogEn.On);
            Check.minMax(bww, lines.Count, 1, int.MaxValue, @"serialUpdateUBoot, sf probe 0, no output");
            Check.regex(bww, lines.Last(), @"is now current device$", "error in serialUpdateUBoot, sf probe 0");

            // Erases filesize bytes from flash offset 0 and waits up to 20 s; its output is not
            // checked, only the prompt's return.
            writeLine(bww, serialPort, "sf erase 0 ${filesize}", LogEn.On);
            readUntilPrompt(bww, serialPort, 20, promptUboot, hitCtrlC:false, logEn: LogEn.On);

            writeLine(bww, serialPort,  "sf write ${loadaddr} 0 ${filesize}", LogEn.On);
            readUntilPrompt(bww, serialPort, 30, promptUboot, out lines, hitCtrlC:false, logEn: LogEn.On);
            Check.minMax(bww, lines.Count, 1, Int32.MaxValue, @"serialUpdateUBoot, sf write, no output");
            // Success is recognised by the final line ending in one or more dots followed by
            // SUCCESS.
            Check.regex(bww, lines.Last(), @"\.+SUCCESS$", "error in serialUpdateUBoot, sf write");
            }
        

        /// <summary>
        /// Runs a U-Boot script from the U-Boot prompt and waits up to 90 s for the prompt to
        /// return; the command's output is not inspected.
        /// </summary>
        internal static void initEmmc(BatchWorkerWindow bww, SerialPort serialPort, string currentPrompt)
        {
            Check.regex(bww, currentPrompt, promptUboot, "serialInitEmmc: unexpected currentPrompt");

            Log.beginAction(bww, "Initializing EMMC via UART");
            writeLine(bww, serialPort, "run initemmc_fast;", LogEn.On);
            readUntilPrompt(bww, serialPort, 90, promptUboot, hitCtrlC:false, logEn: LogEn.On);
            Log.appendOk(bww);
        }

        // returns "root@BLTTOF3D-4407n210y31:~#"
        internal static string initFilesystem(BatchWorkerWindow bww, SerialPort serialPort, string currentPrompt)
        {
            // Must start at the Linux login prompt; logs in as root, formats three eMMC partitions
            // as ext4 and returns the root shell prompt.
            Check.regex(bww, currentPrompt, promptLinuxLogin, "serialInitFilesystem: unexpected currentPrompt");
            
            Log.beginAction(bww, "Login to Linux via UART");
            // Five login attempts: each failure to see the password prompt within 5 s decrements
            // the counter, and the fifth failure rethrows the timeout.
            int remainingRetries = 5;
            for(;;)
            {
                writeLine(bww, serialPort, "root", LogEn.On);
                try 
                { 
                    readUntilPrompt(bww, serialPort, 5, promptLinuxPassword, hitCtrlC:false, logEn:LogEn.On);
                }
                catch(TestFailedException) 
                {
                    // this device doesnt require login:pasword,
                    // we redo the previous step and it should be login
                    if((--remainingRetries) == 0)
                        throw;
                    Log.appendResult(bww, "no password prompt, retry!");
                    // Ctrl-C then waiting up to 30 s for a fresh login prompt returns the device
                    // to a known state before the next attempt.
                    write(bww, serialPort, "\x03");   // especially important if it logs in automatically
                    readUntilPrompt(bww, serialPort, 30, promptLinuxLogin, hitCtrlC:false, logEn: LogEn.On);
                    continue; 
                }
                // The password is sent without logging, and the shell prompt must follow within 5
                // s.
                writeLine(bww, serialPort, "root", LogEn.Off);
                readUntilPrompt(bww, serialPort, 5, promptBash, hitCtrlC:false, logEn: LogEn.Off);
                Log.appendOk(bww);
                break;
            }
	
            Log.beginAction(bww, "Making file systems");
	        // Each mkfs waits for the shell prompt again before the next command; the last
	        // partition gets 20 s instead of 10 s.
	        writeLine(bww, serialPort, "mkfs.ext4 /dev/mmcblk0p3", LogEn.On);
            readUntilPrompt(bww, serialPort, 10, promptBash, hitCtrlC:false, logEn: LogEn.On);
	        writeLine(bww, serialPort, "mkfs.ext4 /dev/mmcblk0p5", LogEn.On);
            readUntilPrompt(bww, serialPort, 10, promptBash, hitCtrlC:false, logEn: LogEn.On);
	        writeLine(bww, serialPort, "mkfs.ext4 /dev/mmcblk0p6", LogEn.On);
            readUntilPrompt(bww, serialPort, 20, promptBash, hitCtrlC:false, logEn: LogEn.On);

            writeLine(bww, serialPort, "sync", LogEn.On);
            readUntilPrompt(bww, serialPort, 5, promptBash, hitCtrlC:false, logEn: LogEn.On);
            writeLine(bww, serialPort, "sync", LogEn.On);
            // The prompt returned by the second sync becomes the return value, giving callers the
            // exact shell prompt text.
            currentPrompt = readUntilPrompt(bww, serialPort, 5, promptBash, hitCtrlC:false, logEn: LogEn.On);

            Log.appendOk(bww);

            return currentPrompt;
        }
        #endregion
    }
}
