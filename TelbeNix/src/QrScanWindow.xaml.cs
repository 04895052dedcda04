/*
 * A modal WPF dialog that gathers the keystrokes typed into it into a string and accepts that
 * string only when the caller's comparator approves it. start shows the dialog and returns the
 * gathered code on acceptance, or null otherwise. Return runs the check; a rejected code is shown
 * above the description and the buffer restarts. While no result is set, losing activation
 * schedules a delayed attempt to bring the window back to the front, and closing without a result
 * counts as cancelling.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Threading;

namespace TelbeNix {
    /// <summary>
    /// Interaction logic for QrScanWindow.xaml
    /// </summary>
    public partial class QrScanWindow : Window {
        private string error_;
        private string description_;
        private Func<string, bool> comparator_;
        /// <summary>
        /// Built up key by key in OnKeyDown and cleared after each rejected Return.
        /// </summary>
        public string qrCode = "";

        public QrScanWindow(string description, Func<string, bool> comparator) {
            InitializeComponent();
            description_ = description;
            comparator_ = comparator;
            lbDescription.Text = description_;
        }

        public String start() {
            Topmost = true;
            ShowDialog();
            // Window_Closing guarantees DialogResult has a value by now, so reading Value here
            // does not throw.
            if(DialogResult.Value)
            {
                return qrCode;
            }
            return null;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing from the title bar leaves DialogResult unset; setting false here makes start
            // return null.
            if (!DialogResult.HasValue)
            {
                DialogResult = false;
            }
        }

        /// <summary>
        /// Wired on the window, grid, text and button; the first handler marks the keystroke
        /// handled, so it is taken once as it bubbles.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.D0:
                case Key.NumPad0:
                    qrCode += "0";
                    break;
                case Key.D1:
                case Key.NumPad1:
                    qrCode += "1";
                    break;
                case Key.D2:
                case Key.NumPad2:
                    qrCode += "2";
                    break;
                case Key.D3:
                case Key.NumPad3:
                    qrCode += "3";
                    break;
                case Key.D4:
                case Key.NumPad4:
                    qrCode += "4";
                    break;
                case Key.D5:
                case Key.NumPad5:
                    qrCode += "5";
                    break;
                case Key.D6:
                case Key.NumPad6:
                    qrCode += "6";
                    break;
                case Key.D7:
                case Key.NumPad7:
                    qrCode += "7";
                    break;
                case Key.D8:
                case Key.NumPad8:
                    qrCode += "8";
                    break;
                case Key.D9:
                case Key.NumPad9:
                    qrCode += "9";
                    break;
                case Key.OemMinus:
                    qrCode += "-";
                    break;
                case Key.Space:
                    qrCode += " ";
                    break;
                case Key.LeftShift:
                    break;
                case Key.Return:
                    if(comparator_(qrCode))
                    {
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        // The last rejected code stays in error_ and is prepended to the
                        // description until another rejection replaces it.
                        error_ = "Scanned: " + qrCode + Environment.NewLine;
                        lbDescription.Text = error_ + description_;
                        qrCode = "";
                    }
                    break;
                default:
                    // Other keys add their Key enum name, so letter A adds "A" whether or not
                    // Shift was held, since LeftShift is skipped above.
                    qrCode += e.Key.ToString();
                    break;
            }
            e.Handled = true;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (BatchWorkerWindow.IsActive(this))
            {
                // Replaces the focus prompt set on deactivation with the normal text, keeping any
                // last rejected code.
                lbDescription.Text = error_ + description_;
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Only while undecided, so deactivation after accepting or cancelling does not pull
            // the window back.
            if (!DialogResult.HasValue)
            {
                lbDescription.Text = "Click here to set the window focused";

                ThreadPool.QueueUserWorkItem((c) =>
                {
                    // The wait runs on a pool thread so the UI stays responsive; the window is
                    // then touched only through its Dispatcher.
                    Thread.Sleep(500);

                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        makeTheUserFocus();
                    }));
                });
            }
        }

        private void makeTheUserFocus()
        {
            try
            {
                if (!IsVisible)
                {
                    Show();
                }

                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                Activate();
                // Switching Topmost off and on again reapplies it so the window is raised above
                // others.
                Topmost = false;
                Topmost = true;
                Focus();
            }
            catch { }
        }

        private void bttbCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting false makes start return null.
            DialogResult = false;
            Close();
        }
    }
}
