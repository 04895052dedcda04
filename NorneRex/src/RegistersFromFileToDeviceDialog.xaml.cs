/*
 * Writes register values parsed from a file to the device on a background thread while a modal
 * window shows progress. start() launches the worker and then blocks in ShowDialog; the worker
 * closes the window through the dispatcher on every path except an abort, and start() returns
 * result_. Each register is written with up to five attempts one second apart, except that
 * IllegalOperation is counted as write-protected and skipped at once. A 100 ms pause follows each
 * register. Closing the window sets abort_ and waits for the worker thread to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;

using JalveTia;

namespace NorneRex
{
    /// <summary>
    /// Interaction logic for RegistersFromFileToDeviceDialog.xaml
    /// </summary>
    public partial class RegistersFromFileToDeviceDialog : Window
    {
        private ILorvedorTofApi jalveTia_;
        private string     filename_;
        private bool       disableFeedbackMsg_;
        /// <summary>
        /// An abort leaves this at UnDefinedError, which start() then returns.
        /// </summary>
        private Status     result_ = Status.UnDefinedError;

        /// <summary>
        /// Checked before each register and before each write attempt, so a cancel takes effect
        /// within one write plus its pause.
        /// </summary>
        private bool abort_ = false;

        private Thread thread_;


        public RegistersFromFileToDeviceDialog(ILorvedorTofApi jalveTia, string filename, bool disableFeedbackMsg = false)
        {
            InitializeComponent();

            lbCaption.Text                  = "";
            lbCaption2.Text                 = "";
            pbProgress.Value                = 0;
            jalveTia_       = jalveTia;
            filename_           = filename;
            disableFeedbackMsg_ = disableFeedbackMsg;
        }


        public Status start()
        {
            thread_ = new Thread(runFunction);
            thread_.Start();

            if (disableFeedbackMsg_) {
                this.Topmost = true;
            }
            ShowDialog();

            return result_;
        }


        /// <summary>
        /// Spins until the worker thread has exited so no write continues after the window closes.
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
            // Device types ordered below DefTofTBx count as generic and are rejected before the
            // file is parsed.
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

            List<LorvedorRegister> registers;
            try {
                // Any exception from parsing is shown with its own message and the run ends with
                // OutOfRange.
                registers = jalveTia_.parseBltregFile(filename_);
            }
            catch (Exception e) {
                result_ = Status.OutOfRange;
                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    if (!disableFeedbackMsg_) {
                        MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    Close();
                }));
                return;
            }

            int successfulCount             = 0;
            int illegalOperationErrorCount  = 0;
            // Comma-separated list of write-protected addresses for the second caption line, kept
            // short by the length check below.
            string illegalOperationAddresses = "";

            // One-based index of the current register, used for both the percentage and the
            // caption.
            int progress = 0;
            foreach (LorvedorRegister register in registers)
            {
                ++progress;


                // ensure abort is possible
                if (abort_) {
                    return;
                }

                this.Dispatcher.BeginInvoke( new Action(() =>
                {
                    // Example: register 3 of 12 gives 100 * 3 / 12 = 25.
                    pbProgress.Value = 100 * progress / registers.Count;
                    string caption = "Register " + progress + " / " + registers.Count;
                    caption       += Environment.NewLine + "Register 0x" + register.address.ToString("x4");
                    if (register.name != "") {
                        caption += " (" + register.name + ")";
                    }
                    caption       += ": 0x" + register.rawValue.ToString("x8");
                    lbCaption.Text = caption;

                    if (illegalOperationErrorCount > 0) {
                        lbCaption2.Text = "Not able to write: " + illegalOperationErrorCount + " (" + illegalOperationAddresses + ")";
                    }
                }));


                // cnt counts failed attempts for this register; IllegalOperation and success leave
                // the loop without touching it.
                for (int cnt = 0; ; )
                {
                    // ensure abort is possible
                    if (abort_) {
                        return;
                    }

                    Status status = jalveTia_.writeRegister(register);
                    if (status == Status.Ok) {
                        ++successfulCount;
                        break;
                    }

                    // Write-protected registers are not retried; the run continues with the next
                    // register.
                    if (status == Status.IllegalOperation)
                    {
                        ++illegalOperationErrorCount;
                        // Each entry adds six characters plus a separator, so the seventh address
                        // brings the length to 54, ", ..." is appended and later addresses are
                        // only counted.
                        if (illegalOperationAddresses.Length < 50)
                        {
                            if (illegalOperationAddresses.Length != 0) {
                                illegalOperationAddresses += ", ";
                            }
                            illegalOperationAddresses += "0x" + register.address.ToString("x4");
                            if (illegalOperationAddresses.Length >= 50) {
                                illegalOperationAddresses += ", ...";
                            }
                        }
                        break;
                    }

                    Thread.Sleep(1000); // make sure there is no device internal flooding

                    // The fifth failure on one register ends the whole run with that status.
                    if (++cnt < 5) {    // as the device may bee to "slow" we try again
                        continue;
                    }

                    result_ = status;
                    this.Dispatcher.BeginInvoke( new Action(() =>
                    {
                        string text = "Finished with error!.";
                        text += "Error on line " + progress + ": Can't write (" + status + ") !!!" + Environment.NewLine;
                        text += "Register " + register.name + " couldn't be written with value 0x" + register.rawValue.ToString("x8");
                        text += Environment.NewLine;
                        text += Environment.NewLine + successfulCount + " register values written from file to device.";
                        if (illegalOperationErrorCount > 0) {
                            text += Environment.NewLine + illegalOperationErrorCount + " registers have not been written because they are write protected. Please check the log.";
                        }
                        text += Environment.NewLine + Environment.NewLine + "Please be aware that the register map has to be stored in flash manually";
                        if (!disableFeedbackMsg_) {
                            MessageBox.Show(text, "Result", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        Close();
                    }));
                    return;
                }
                // Pause between registers so writes are not sent back to back.
                Thread.Sleep(100); // make sure there is no device internal flooding
            }

            // Ok is reported even when some registers were skipped as write-protected; the message
            // lists their count.
            result_ = Status.Ok;
            this.Dispatcher.BeginInvoke( new Action(() =>
            {
                Close();
                string text = "Finished successfully.";
                text += Environment.NewLine + successfulCount + " register values written from file to device.";
                if (illegalOperationErrorCount > 0) {
                    text += Environment.NewLine + illegalOperationErrorCount + " registers have not been written and it is assumed that they are write protected. Please check the log.";
                }
                text += Environment.NewLine + Environment.NewLine + "Please be aware that the register map has to be stored in flash manually";
                if (!disableFeedbackMsg_) {
                    MessageBox.Show(text, "Result", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }));
        }
    }
}
