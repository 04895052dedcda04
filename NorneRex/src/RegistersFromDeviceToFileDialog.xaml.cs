/*
 * Reads a range of device registers on a background thread and writes them as a text table to a
 * file while a modal window shows progress. start() launches the worker thread and then blocks in
 * ShowDialog; the worker ends every path by closing the window through the dispatcher, and start()
 * returns the result_ the worker left behind. The worker writes a header block and then one
 * fixed-column row per register read, moving to the next address only after a successful read. A
 * read that fails for reasons other than OutOfRange is repeated on the same address up to five
 * failures in a row, one second apart. Closing the window sets abort_ and waits for the worker to
 * stop.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using JalveTia;

namespace NorneRex
{
    /// <summary>
    /// Interaction logic for RegistersFromDeviceToFileDialog.xaml
    /// </summary>
    public partial class RegistersFromDeviceToFileDialog : Window
    {
        /// <summary>
        /// Device API used for the device description in the header, for register objects and for
        /// the reads themselves.
        /// </summary>
        private ILorvedorTofApi jalveTia_;
        private string     filename_;
        private int        first_;
        private int        last_;
        private bool       disableFeedbackMsg_;
        /// <summary>
        /// Stays UnDefinedError if the worker returns through the abort path, so a cancelled run
        /// reports that value from start().
        /// </summary>
        private Status     result_ = Status.UnDefinedError;

        /// <summary>
        /// Set by Window_Closing and checked by the worker once per loop pass, before each read
        /// attempt.
        /// </summary>
        private bool abort_ = false;

        private Thread thread_;


        public RegistersFromDeviceToFileDialog(ILorvedorTofApi jalveTia, string filename, int first, int last, bool disableFeedbackMsg = false)
        {
            InitializeComponent();
            jalveTia_       = jalveTia;
            filename_           = filename;
            // Only the end of the name is checked: "regs" becomes "regs.bltreg", while
            // "regs.bltreg" is kept as given.
            if (!filename_.EndsWith("bltreg")) {
                filename_ += ".bltreg";
            }
            first_              = first;
            last_               = last;
            disableFeedbackMsg_ = disableFeedbackMsg;
        }


        public Status start()
        {
            lbCaption.Text           = "";
            pbProgress.Value         = 0;
            // Int32.MaxValue marks an open-ended range; the worker then reads until the device
            // answers OutOfRange, so no percentage can be computed.
            if (last_ == Int32.MaxValue) {
                // no specified end address
                pbProgress.IsIndeterminate = true;
            }

            // The thread must start before ShowDialog, because ShowDialog blocks until the worker
            // closes the window.
            thread_ = new Thread(runFunction);
            thread_.Start();

            if (disableFeedbackMsg_) {
                this.Topmost = true;
            }
            ShowDialog();

            return result_;
        }


        /// <summary>
        /// Runs for both the cancel button and the worker's own Close; it spins until the worker
        /// thread has exited so no read or file write continues after the window is gone.
        /// </summary>
        private void Window_Closing( object sender, CancelEventArgs e)
        {
            abort_ = true;
            do {}
            while (thread_.IsAlive);
        }


        private void bttnCancel_Click( object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void runFunction()
        {
            // Device types ordered below DefTofTBx are treated as generic and rejected before the
            // file is created.
            if (jalveTia_.deviceType < DeviceType.DefTofTBx) {
                result_ = Status.DeviceTypeNotAllowed;
                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    if (!disableFeedbackMsg_) {
                        MessageBox.Show("The device type is generic, which is not allowed", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    Close();
                }));
                return;
            }

            StreamWriter file;
            try {
                // The false argument overwrites any existing file; any exception while opening is
                // reported as OutOfRange.
                file = new StreamWriter(filename_, false);
            }
            catch {
                result_ = Status.OutOfRange;
                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    if (!disableFeedbackMsg_) {
                        MessageBox.Show("Could not open file for writing: " + filename_, "Error accessing file", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    Close();
                }));
                return;
            }

            file.WriteLine("# " + DateTime.Now.ToString());
            file.WriteLine("# S/N:           " + jalveTia_.pon + "-" + jalveTia_.sequentialNr.ToString("D6"));
            file.WriteLine("# Device type:   " + jalveTia_.deviceType.getNameAndHex());
            file.WriteLine("# Firmware       v" + jalveTia_.firmwareVersionMajor + "." + jalveTia_.firmwareVersionMinor + "." + jalveTia_.firmwareVersionNonFunc);
            file.WriteLine();

            // Column starts are fixed by the padding: address at 0, hex value at 11, decimal value
            // at 28, name at 76 and described value at 101, matching the data rows built below.
            string headLine = "# addr";
            headLine  = headLine.PadRight(10) + " value (hex)";
            headLine  = headLine.PadRight(27) + " #    value (intepreted decimal)";
            headLine  = headLine.PadRight(75) + " register name";
            headLine  = headLine.PadRight(100) + " value (intepreted decimal with description)";
            file.WriteLine(headLine);

            int successfulCount = 0;
            int errorCnt        = 0;
            // addr is advanced only after a successful read, so a failed read is retried on the
            // same address.
            for (int addr = first_; addr <= last_; )
            {
                if (abort_) {
                    file.Close();
                    return;
                }

                // A null register object means the address is unknown for this device; the run
                // stops with DeviceTypeNotAllowed.
                LorvedorRegister reg = jalveTia_.newLorvedorRegister(addr);
                if (reg is null) {
                    file.Close();
                    result_ = Status.DeviceTypeNotAllowed;
                    this.Dispatcher.BeginInvoke( new Action(() =>
                    {
                        if (!disableFeedbackMsg_) {
                            MessageBox.Show("Register address 0x" + addr.ToString("x4") + " is not valid for the current device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        Close();
                    }));
                    return;
                }

                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    if (last_ != Int32.MaxValue) {
                        // Example: first 0 and last 99 give 100 addresses, so at address 50 the
                        // bar shows 50 * 100 / 100 = 50.
                        pbProgress.Value = (addr - first_) * 100 / (last_ - first_ + 1);
                    }
                    string text = "0x" + addr.ToString("x4");
                    if (reg.name != "") {
                        text += " (" + reg.name + ")";
                    }
                    lbCaption.Text       = text;
                }));

                // The out parameter replaces reg with the register holding the value just read.
                Status status = jalveTia_.readRegister(addr, out reg);
                if (status == Status.Ok)
                {
                    this.Dispatcher.BeginInvoke( new Action(() =>
                    {
                        lbCaption.Text += ": " + reg.toString("x");
                    }));

                    // Only consecutive failures count, so each address gets its own five attempts.
                    errorCnt = 0;   // after an error we try it another 5 times

                    string line = "0x" + addr.ToString("x4");
                    line  = line.PadRight(10) + " " + reg.toString("x");
                    line  = line.PadRight(27) + " #    " + reg.ToString();
                    // The name and description columns are written only for registers that have a
                    // name.
                    if (reg.name != "") {
                        line  = line.PadRight(75) + " " + reg.name;

                        string desc = reg.getDescriptionWithValues();
                        if (desc != null) {
                            line  = line.PadRight(100) + " " + desc;
                        }
                    }
                    file.WriteLine(line);
                    ++successfulCount;
                    ++addr;
                    continue;
                }

                // OutOfRange means the read went past the device's last register; this is the
                // normal end of an open-ended range and yields Ok.
                if (status == Status.OutOfRange)
                {
                    file.Close();
                    result_ = Status.Ok;    // expected error!
                    this.Dispatcher.BeginInvoke( new Action(() =>
                    {
                        string text = "Finished successfully.";
                        text += Environment.NewLine + successfulCount + " register values written from device to file.";
                        if (!disableFeedbackMsg_) {
                            MessageBox.Show(text, "Result", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        Close();
                    }));
                    return;
                }

                // Any other failure waits one second before the next attempt on the same address.
                Thread.Sleep(1000); // make sure there is no device internal flooding

                errorCnt++;
                if (errorCnt < 5)   // as the device may bee to "slow" we try again
                {
                    continue;
                }

                file.Close();
                result_ = status;
                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    string text = "Finished with error!";
                    text += Environment.NewLine + successfulCount + " register values written from device to file.";
                    text += Environment.NewLine + "Error occurred: " + status;
                    if (!disableFeedbackMsg_) {
                        MessageBox.Show(text, "Result", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    this.Close();
                }));
                return;
            }

            // Reached only after last_ itself has been read successfully.
            file.Close();
            result_ = Status.Ok;
            this.Dispatcher.BeginInvoke( new Action(() =>
            {
                string text = "Finished successfully.";
                text += Environment.NewLine + successfulCount + " register values written from device to file.";
                if (!disableFeedbackMsg_) {
                    MessageBox.Show(text, "Result", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Close();
            }));
        }
    }
}
