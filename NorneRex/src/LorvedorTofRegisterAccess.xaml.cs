/*
 * Provides a WPF control for reading and writing a single device register, chosen by name or
 * address, through ILorvedorTofApi. The constructor restores the register text, auto-get interval
 * and hex flag from Extras. UserControl_Loaded then runs the change handlers so the fields match
 * the controls, subscribes to connection-mode changes and fills the register list. Get and Set run
 * the device call on a thread-pool thread, then return to the dispatcher to show the result and
 * flash the value border green or red. Outside live mode, a System.Threading.Timer polls the
 * register and reads the plain fields rather than the controls.
 */
using JalveTia;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorneRex
{
    /// <summary>
    /// Interaction logic for LorvedorTofRegisterAccess.xaml
    /// </summary>
    public partial class LorvedorTofRegisterAccess : UserControl, WindowInterface
    {
        ILorvedorTofApi lorvedorTofApi_;
        Extras extras_;
        ProgramMode programMode_;
        LorvedorTofVisualizerWindow parent_;

        /// <summary>
        /// Holds the last trimmed text that was empty or resolved to a register. An orange, invalid
        /// entry leaves the previous value here, and Get, Set and the timer all use this field.
        /// </summary>
        internal string registerNameOrAdress = "";
        /// <summary>
        /// Copy of the checkbox state, so the timer thread can choose the format without touching
        /// the control.
        /// </summary>
        internal bool hex;
        /// <summary>
        /// Poll period in seconds, where 0 means auto-get is off. It is multiplied by 1000 to give
        /// timer milliseconds.
        /// </summary>
        internal float autoGetInterval;
        Timer autoGetTimer_;
        /// <summary>
        /// Used only with Monitor.TryEnter, so a tick that arrives while an earlier read is still
        /// running is skipped rather than queued behind it.
        /// </summary>
        object autoGetTimerLock_ = new object();

        public LorvedorTofRegisterAccess(ILorvedorTofApi lorvedorTofApi, Extras extras)
        {
            InitializeComponent();

            lorvedorTofApi_ = lorvedorTofApi;
            extras_ = extras;
            comboRegisterAddress.Text = extras.get(Extras.Key.RegisterName, "");
            tbAutoGetInterval.Text = extras.get(Extras.Key.RegisterAutoGetInterval, "");
            cbHex.IsChecked = extras.get(Extras.Key.RegisterHex, false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow finds the host only once the control is in a window, so parent_ is
            // resolved here and not in the constructor. The cast throws if the host is another
            // window type.
            parent_ = (LorvedorTofVisualizerWindow)Window.GetWindow(this);
            lbErrorText.Visibility = Visibility.Hidden;
            // Calling the handlers directly brings the fields and colours in line with the
            // restored values, whether or not the change events already fired.
            comboRegisterAddress_TextChanged(comboRegisterAddress, null);
            tbAutoGet_TextChanged(tbAutoGetInterval, null);
            cbHex_Checked(cbHex, null);
            lorvedorTofApi_.connectionModeChangedEvent += connectionModeChanged;
            // Runs once now to fill the dropdown for the current device type.
            connectionModeChanged();
            comboRegisterAddress.Focus();
        }

        public void UserControl_Closing()
        {
            // Unsubscribing and disposing the timer stop both the api event and pending ticks from
            // reaching this control after it is closed.
            lorvedorTofApi_.connectionModeChangedEvent -= connectionModeChanged;
            if (autoGetTimer_ != null)
            {
                autoGetTimer_.Dispose();
            }
        }

        public void setProgramMode(ProgramMode programMode)
        {
            // In live mode the interval is cleared and the handler disposes any running timer.
            // programMode_ is then stored, and the handler runs again so that leaving live mode
            // with an interval already typed starts polling.
            if (programMode == ProgramMode.Live)
            {
                tbAutoGetInterval.Text = ""; // No auto-get stream for live opeation, it's read-only (will definitively cause stream issues)
                tbAutoGet_TextChanged(null, null);
            }
            programMode_ = programMode;
            tbAutoGet_TextChanged(null, null);
        }

        public Extras getExtras()
        {
            return extras_;
        }

        private void connectionModeChanged()
        {
            // BeginInvoke queues the refill on the UI thread, so the event may be raised from any
            // thread. The typed text is saved and restored around the refill so that clearing the
            // items does not lose it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                string cachedComboRegisterAddressText = comboRegisterAddress.Text;
                comboRegisterAddress.Items.Clear();
                foreach (string registerName in LorvedorTofApiHelper.getRegisterNames(lorvedorTofApi_.deviceType))
                {
                    comboRegisterAddress.Items.Add(registerName);
                }
                comboRegisterAddress.Text = cachedComboRegisterAddressText;
                comboRegisterAddress_TextChanged(comboRegisterAddress, null);
            }));
        }

        /// <summary>
        /// Enter in the register box triggers a read.
        /// </summary>
        private void comboRegisterAddress_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                bttnGet_Click(bttnGet, null);
            }
        }

        private void comboRegisterAddress_TextChanged(object sender, RoutedEventArgs e)
        {
            // The untrimmed text is checked first. If it is non-empty and resolves to no register,
            // the box turns orange and registerNameOrAdress keeps its old value. Whitespace-only
            // text falls through and clears the field to empty.
            if (comboRegisterAddress.Text.Trim() != "" && lorvedorTofApi_.newLorvedorRegister(comboRegisterAddress.Text) == null)
            {
                comboRegisterAddress.Foreground = System.Windows.Media.Brushes.Orange;
                return;
            }

            registerNameOrAdress = comboRegisterAddress.Text.Trim();
            comboRegisterAddress.Foreground = System.Windows.Media.Brushes.Black;
            tbRegisterValue.ToolTip = null;

            if (registerNameOrAdress == "")
            {
                return;
            }

            var register = lorvedorTofApi_.newLorvedorRegister(registerNameOrAdress);

            if (register == null)
            {
                return;
            }

            tbRegisterValue.ToolTip = register.getDescription();
            // The description may be null, in which case no hint is appended and no tooltip is
            // shown.
            if (tbRegisterValue.ToolTip != null)
            {
                tbRegisterValue.ToolTip += " (press 'Get' to show each value)";
            }
        }

        private void comboRegisterAddress_DropDownOpened(object sender, EventArgs e)
        {
            // The box is shown black while the list is open, and closing the list runs validation
            // again.
            comboRegisterAddress.Foreground = System.Windows.Media.Brushes.Black;
            comboRegisterAddress.InvalidateVisual();
        }

        private void comboRegisterAddress_DropDownClosed(object sender, EventArgs e)
        {
            comboRegisterAddress_TextChanged(comboRegisterAddress, null);
        }

        private void bttnGet_Click(object sender, RoutedEventArgs e)
        {
            // The old value is cleared at once, so a stale value is not shown while the read runs
            // off the UI thread.
            tbRegisterValue.Text = "";
            ThreadPool.QueueUserWorkItem((c) =>
            {
                LorvedorRegister register;
                Status status = lorvedorTofApi_.readRegister(registerNameOrAdress, out register);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (status != Status.Ok)
                    {
                        signalBad(status.ToString());
                        return;
                    }
                    // For a known device type, the box is rewritten with the register's
                    // addressNameString.
                    if (lorvedorTofApi_.deviceType != DeviceType.Unknown)
                    {
                        comboRegisterAddress.Text = register.addressNameString;
                    }
                    // "x" selects hex formatting and "" the default. This reads the checkbox
                    // directly because it already runs on the UI thread.
                    tbRegisterValue.Text = register.toString(cbHex.IsChecked.Value ? "x" : "");
                    tbRegisterValue.ToolTip = register.getDescriptionWithValues();
                    signalGood();
                    return;
                }));
            }, null);
        }

        private void cbHex_Checked(object sender, RoutedEventArgs e)
        {
            hex = cbHex.IsChecked.Value;
        }

        private void tbAutoGet_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Example: "0.5" gives a 500 ms due time and period, and "0.0001" is clamped to 0.001,
            // which gives 1 ms. "abc" fails to parse, turns orange and sets 0, while "-1" parses
            // but starts no timer. float.TryParse uses the current culture's decimal separator.
            if (tbAutoGetInterval.Text.Trim() == "")
            {
                tbAutoGetInterval.Foreground = System.Windows.Media.Brushes.Black;
                autoGetInterval = 0;
            }
            else if (!float.TryParse(tbAutoGetInterval.Text, out autoGetInterval))
            {
                autoGetInterval = 0;
                tbAutoGetInterval.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else
            {
                tbAutoGetInterval.Foreground = System.Windows.Media.Brushes.Black;
            }

            // The old timer is always disposed first, so at most one timer exists at a time.
            if (autoGetTimer_ != null)
            {
                autoGetTimer_.Dispose();
                autoGetTimer_ = null;
            }

            if (autoGetInterval > 0 && programMode_ != ProgramMode.Live)
            {
                if (autoGetInterval < 0.001f)
                {
                    autoGetInterval = 0.001f;
                }

                autoGetTimer_ = new Timer(autoGetTimerTick, null, (int)(1000.0f * autoGetInterval), (int)(1000.0f * autoGetInterval));
            }
        }

        private void autoGetTimerTick(Object state)
        {
            // Ticks run on pool threads. A failed read leaves the value and border unchanged, and
            // no error is shown. Formatting happens before Invoke so that only the assignments run
            // on the dispatcher. Invoke waits, so the lock is held until the display is updated.
            if (Monitor.TryEnter(autoGetTimerLock_))
            {
                LorvedorRegister register;
                Status status = lorvedorTofApi_.readRegister(registerNameOrAdress, out register);
                
                if (status == Status.Ok)
                {
                    var tbRegisterValueText = register.toString(hex ? "x" : "");
                    string tbRegisterValueToolTip = register.getDescriptionWithValues();
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        tbRegisterValue.Text = tbRegisterValueText;
                        tbRegisterValue.ToolTip = tbRegisterValueToolTip;
                        signalGood();
                    }));
                }

                Monitor.Exit(autoGetTimerLock_);
            }
        }

        private void bttnSet_Click(object sender, RoutedEventArgs e)
        {
            // Set first resolves the register, then writes its addressNameString back to the box
            // and parses the typed value. Any parse exception is shown to the user and nothing is
            // sent.
            var register = lorvedorTofApi_.newLorvedorRegister(registerNameOrAdress);
            if (register == null)
            {
                MessageBox.Show("Enter a valid register address or name, please.",
                                "Unknown value",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }
            comboRegisterAddress.Text = register.addressNameString;

            try
            {
                register.parse(tbRegisterValue.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Enter a valid register value, please." + Environment.NewLine + "(Message: " + ex.Message + ")",
                                "Parse error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            ThreadPool.QueueUserWorkItem((c) =>
            {
                Status status = lorvedorTofApi_.writeRegister(register);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (status != Status.Ok)
                    {
                        signalBad(status.ToString());
                        return;
                    }
                    signalGood();
                    // After a successful write, any value-annotated tooltip from an earlier Get is
                    // replaced by the plain description and hint.
                    tbRegisterValue.ToolTip = register.getDescription();
                    if (tbRegisterValue.ToolTip != null)
                    {
                        tbRegisterValue.ToolTip += " (press 'Get' to show each value)";
                    }
                }));
            }, null);
        }

        /// <summary>
        /// Enter in the value box triggers a write.
        /// </summary>
        private void tbRegisterValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                bttnSet_Click(bttnSet, null);
            }
        }

        /// <summary>
        /// Success fades the border from lime green to white over 2 seconds and hides the error
        /// label. A new brush is assigned each time so the animation runs on its own unshared
        /// brush.
        /// </summary>
        private void signalGood()
        {
            lbErrorText.Visibility = Visibility.Hidden;
            System.Windows.Media.Animation.ColorAnimation animation = new System.Windows.Media.Animation.ColorAnimation(System.Windows.Media.Colors.LimeGreen, System.Windows.Media.Colors.White, new Duration(TimeSpan.FromSeconds(2)));
            borderRegisterValue.BorderBrush = new System.Windows.Media.SolidColorBrush();
            borderRegisterValue.BorderBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, animation);
        }

        /// <summary>
        /// Failure fades the border from red to white over 3 seconds. An empty errorText leaves the
        /// label as it was.
        /// </summary>
        private void signalBad(string errorText = "")
        {
            if (errorText != "")
            {
                lbErrorText.Content = errorText;
                lbErrorText.Visibility = Visibility.Visible;
            }
            System.Windows.Media.Animation.ColorAnimation animation = new System.Windows.Media.Animation.ColorAnimation(System.Windows.Media.Colors.Red, System.Windows.Media.Colors.White, new Duration(TimeSpan.FromSeconds(3)));
            borderRegisterValue.BorderBrush = new System.Windows.Media.SolidColorBrush();
            borderRegisterValue.BorderBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, animation);
        }

        private void bttnRemoveControl_Click(object sender, RoutedEventArgs e)
        {
            parent_.removeControl(this);
        }

        private void bttnAddControl_Click(object sender, RoutedEventArgs e)
        {
            // The added control gets a new Extras object instead of this control's settings.
            parent_.addControl(this, new Extras());
        }

        private void comboRegisterAddress_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            // An editable ComboBox keeps its text box in the template part PART_EditableTextBox.
            // If that part is missing, the lookup gives null and nothing is selected.
            var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;

            if (textBox != null)
            {
                textBox.SelectAll();
            }
        }

        private void tb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox tb = sender as TextBox;
            tb.SelectAll();
        }

        private void lbErrorText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the error label dismisses it.
            lbErrorText.Visibility = Visibility.Hidden;
        }
    }
}
