/*
 * Writes register values from a text file to the device on a worker thread started by the
 * constructor, while the dialog shows the current line and counts. Each line is an address and a
 * value, and anything after '#' is ignored, so files from the device-to-file dialog load back. The
 * address is hex with a 0x prefix, otherwise decimal; the value is always hex. A parse error, or a
 * write status other than Ok or IllegalOperation, ends the run at that line with earlier lines
 * already written; otherwise a summary is shown. Closing the window aborts the thread.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using JalveTia;

namespace CyveTro
{
    /// <summary>
    /// Interaction logic for RegistersFromFileToDeviceDialog.xaml
    /// </summary>
    public partial class RegistersFromFileToDeviceDialog : Window
    {
        private JalveTia jalveTia_;
        private string filename_;
        private Thread thread_;
  
        public RegistersFromFileToDeviceDialog(JalveTia jalveTia, string filename)
        {
            InitializeComponent();
            lbCaption.Text = "";
            pbProgress.Value = 0.0;
            jalveTia_ = jalveTia;
            filename_ = filename;
            thread_ = new Thread(runFunction);
            thread_.Start();
        }

        private void runFunction()
        {
            string[] lines;
            try
            {
                // The whole file is read first so progress can use the line count; if reading
                // fails, nothing reaches the device.
                lines = File.ReadAllLines(filename_);
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show("Can't read from file" + Environment.NewLine + filename_, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }));
                return;
            }

            int skippedCount = 0;
            int illegalOperationErrorCount = 0;
            int successfulCount = 0;

            for (int line = 0; line < lines.Length; )
            {
                string entry = lines[line].Trim();
                // Incrementing first makes line the 1-based number used in messages and progress:
                // with 4 lines, the first gives 100*1/4 = 25. Blank and comment lines still
                // advance the bar.
                line++;
                Dispatcher.Invoke(new Action(() => {
                    pbProgress.Value = 100 * line / lines.Length;
                }));


                // strip comment
                if (entry.Contains("#")) entry = entry.Substring(0, entry.IndexOf("#"));
                // Example: "0x0010     0x000000ff     #   255" becomes "0x0010     0x000000ff"; a
                // comment-only line becomes empty and is skipped.
                entry = entry.Trim();
                if (entry == "") continue;

                // make white sinlge space string
                while (entry.Contains("  ")) entry = entry.Replace("  ", " ");

                // get tag and value
                if (!entry.Contains(" "))
                {
                    // Only space characters separate the fields, so a tab between address and
                    // value also ends the run here.
                    Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show("Parse error: no whitespace to seperate tag and value, line " + line, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    }));
                    return;
                }
                uint value;
                int tag;

                string tagStr = entry.Substring(0, entry.IndexOf(" "));
                // Convert.ToInt32 with base 16 accepts the 0x prefix, so "0x0010" gives 16; "16"
                // without a prefix is parsed as decimal and names the same register.
                if (tagStr.StartsWith("0x"))
                {
                    try
                    {
                        tag = Convert.ToInt32(tagStr, 16);
                    }
                    catch
                    {
                        Dispatcher.Invoke(new Action(() => {
                            MessageBox.Show("Parse error: not a hexadecimal literal (address), line " + line, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            Close();
                        }));
                        return;
                    }
                }
                else
                {
                    bool success = Int32.TryParse(tagStr, out tag);
                    if (!success)
                    {
                        Dispatcher.Invoke(new Action(() => {
                            MessageBox.Show("Parse error: not a decimal literal (address), line " + line, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            Close();
                        }));
                        return;
                    }
                }

                try
                {
                    // The value is everything after the first space, as hex with or without 0x:
                    // "0x000000ff" and "ff" both give 255. A third field makes the text invalid
                    // and stops the run.
                    value = Convert.ToUInt32(entry.Substring(entry.IndexOf(" ")+1), 16);
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show("Parse error: not a hexadecimal literal (value), line " + line, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                    }));
                    return;
                }

                LorvedorTofRegister register = jalveTia_.registerAddressToLorvedorTofRegister(tag);
                // Unknown addresses are counted and not written.
                if (register == null)
                {
                    skippedCount++;
                    continue;
                }
                register.rawValue = value;
                Dispatcher.Invoke(new Action(() => {
                    string str = "Line " + line;
                    str += Environment.NewLine + "Register 0x" + register.getRegisterAddress().ToString("x4");
                    if (register.getRegisterName() != LorvedorTofRegisterName.UNDEFINED) str += " " + register.getRegisterName();
                    str += ": 0x" + value.ToString("x8");
                    lbCaption.Text = str;
                    // The counts shown are from before this line's write.
                    lbCaption2.Text = "Skipped: " + skippedCount + ". Not able to write: " + illegalOperationErrorCount;
                }));
                Status status = jalveTia_.writeRegister(register);
                // After Ok or IllegalOperation the loop pauses 250 ms and goes on;
                // IllegalOperation lines are counted as not written and reported as assumed write
                // protected. Any other status is shown and closes the dialog without a summary.
                if (status == Status.Ok)
                {
                    Thread.Sleep(250);
                    successfulCount++;
                    continue;
                }
                else if (status == Status.IllegalOperation)
                {
                    illegalOperationErrorCount++;
                    Thread.Sleep(250);
                    continue;
                }
                else
                {
                    Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(status + " error. Register " + register.getRegisterName() + " couldn't be written with value 0x" + value.ToString("x8"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                    }));
                    return;
                }
            }

            Dispatcher.Invoke(new Action(() => {
                string str = "Finished successfully.";
                str += Environment.NewLine + successfulCount + " register values written from file to device.";
                if (skippedCount > 0) str += Environment.NewLine + skippedCount + " registers were skipped.";
                if (illegalOperationErrorCount > 0) str += Environment.NewLine + illegalOperationErrorCount + " registers have not been written and it is assumed that they are write protected. Please check the log.";
                MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            thread_.Abort();
        }
    }
}
