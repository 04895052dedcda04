/*
 * Dumps an inclusive range of device registers into a text file on a worker thread that the
 * constructor starts at once, while the dialog shows progress. Every UI change from that thread
 * goes through Dispatcher.Invoke, which blocks until the UI thread has run it. Each row carries
 * the address and raw value in hex, with the rest after a '#', so the file-to-device dialog can
 * load the rows back. Closing the window, by the user or by the worker's own final Close, aborts
 * the thread.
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
    /// Interaction logic for RegistersFromDeviceToFileDialog.xaml
    /// </summary>
    public partial class RegistersFromDeviceToFileDialog : Window
    {
        private JalveTia jalveTia_;
        private string filename_;
        private int first_;
        private int last_;
        private Thread thread_;

        public RegistersFromDeviceToFileDialog(JalveTia jalveTia, string filename, int first, int last)
        {
            InitializeComponent();
            lbCaption.Text = "";
            pbProgress.Value = 0.0;
            jalveTia_ = jalveTia;
            filename_ = filename;
            first_ = first;
            last_ = last;
            thread_ = new Thread(runFunction);
            thread_.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            thread_.Abort();
        }
  
        private void runFunction()
        {
            StreamWriter sw;

            try
            {
                // Append is false, so an existing file is replaced; if it can't be opened, the
                // dialog closes before any register is read.
                sw = new StreamWriter(filename_, false);
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show("Could not open file for writing: " + filename_, "Error accessing file", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }));
                return;
            }

            int successfulCount = 0;
            int skippedCount = 0;
            bool readFailed = false;
            try
            {
                string str = "";
                // Padding puts the name column at character 70 and the description at 90, as in
                // the rows; the leading '#' makes the header a comment, and its trailing newline
                // plus WriteLine leaves a blank line after it.
                str += "# addr     value (hex)        value (intepreted decimal)".PadRight(70);
                str += "register name"; str = str.PadRight(90);
                str += "register description" + Environment.NewLine;
                sw.WriteLine(str);

                for (int i = first_; i <= last_; i++)
                {
                    LorvedorTofRegister reg = jalveTia_.registerAddressToLorvedorTofRegister(i);
                    // Addresses without a register object get no row and don't move the progress
                    // bar.
                    if (reg == null)
                    {
                        skippedCount++;
                        continue;
                    }
                    // Invoke is synchronous, so the lambda sees the current i although all
                    // iterations share the loop variable.
                    Dispatcher.Invoke(new Action(() => {
                        string label = "Addresses from " + first_ + " to " + last_;
                        label += Environment.NewLine + "0x" + i.ToString("x4");
                        if (reg.getRegisterName() != LorvedorTofRegisterName.UNDEFINED) label += " " + reg.getRegisterName();
                        lbCaption.Text = label;
                    }));

                    // A failed read ends the loop early. The file is still closed and the finish
                    // message reports the failure with the rows written so far.
                    if (jalveTia_.readRegister(ref reg) != Status.Ok) { readFailed = true; break; }

                    // Example: address 0x12 with raw value 255 starts "0x0012     0x000000ff     #
                    // ".
                    str = "0x" + i.ToString("x4") + "     0x" + reg.rawValue.ToString("x8") + "     #   " + reg.ToString();
                    str = str.PadRight(70);
                    if (reg.getRegisterName() != LorvedorTofRegisterName.UNDEFINED)
                    {
                        str += reg.getRegisterName();
                        str = str.PadRight(90);
                        str += reg.getDescription();
                    }
                    sw.WriteLine(str);
                    successfulCount++;

                    Dispatcher.Invoke(new Action(() => {
                        // Integer percentage: with first_ 0x10 and last_ 0x1F (16 addresses),
                        // after 0x13 it is 100*4/16 = 25.
                        pbProgress.Value = 100 * (i - first_ + 1) / (last_ - first_ + 1);
                    }));
                }
            }
            finally
            {
                // Closing flushes the writer, also when the window is closed mid-run.
                sw.Close();
            }

            Dispatcher.Invoke(new Action(() => {
                // Skipped addresses are reported only when there were any.
                string str1 = readFailed ? "Stopped: a register could not be read from the device." : "Finished successfully.";
                str1 += Environment.NewLine + successfulCount + " register values written from device to file.";
                if (skippedCount > 0) str1 += Environment.NewLine + skippedCount + " registers were skipped.";
                MessageBox.Show(str1, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }));
        }
    }
}
