/*
 * A WPF window polls one device register on a thread-pool timer and shows its raw value in one of
 * three ways: a percentage bar tinted from green to red, one of three coloured rectangles, or hex
 * text and formatted text. Window_Loaded restores the window geometry and the control texts, then
 * calls each change handler by hand so the fields match what is shown. Each handler writes its
 * value back to the user settings. Ticks run off the UI thread, read registerNameOrAddress_,
 * displayStyle_ and the colour-map bounds, and draw through Dispatcher.Invoke. Closing saves the
 * geometry, unsubscribes from the connection event and disposes the timer.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalveTia;


namespace NorneRex
{
    // ------------------------------------------------------------------------

    public partial class ObserverWindow : Window, WindowInterface
    {
        // ........................................................................

        private enum DisplayStyle
        {
            /// <summary>
            /// The order matters: the combo box is filled from Enum.GetNames in declaration order,
            /// its SelectedIndex is cast back to this enum, and that index is what obsDisplayStyle
            /// saves, so reordering changes what stored settings mean.
            /// </summary>
            ColorGradient,
            Number,
            GreenOrangeRed
        }

        // ........................................................................

        private ILorvedorTofApi jalveTia_;
        /// <summary>
        /// Source of the stored window geometry read at load; also handed out by getExtras.
        /// </summary>
        private Extras extras_;
        /// <summary>
        /// Set only when the combo text parses as a register, so it stays empty until then; the
        /// timer thread reads it on every tick.
        /// </summary>
        private string registerNameOrAddress_ = "";
        private DisplayStyle displayStyle_;
        /// <summary>
        /// Bounds that map a raw register value onto 0..1; they may be given in either order, and
        /// both colour modes share them.
        /// </summary>
        private double colorMapMin_;
        private double colorMapMax_;
        /// <summary>
        /// Thread-pool timer that drives polling; it is replaced whenever the read interval
        /// changes.
        /// </summary>
        private Timer timer_;

        // ........................................................................

        public ObserverWindow (ILorvedorTofApi jalveTia,
                               Extras extras)
        {
            InitializeComponent ();

            Title += " V" + System.Reflection.Assembly.GetExecutingAssembly
                        ().GetName ().Version.ToString (3);


            jalveTia_ = jalveTia;
            extras_ = extras;

            // The handler marshals its work onto the UI thread itself, so the event may be raised
            // from any thread.
            jalveTia_.connectionModeChangedEvent +=
                connectionModeChanged;
        }

        // ........................................................................

        private void Window_Loaded (object sender,
                                    RoutedEventArgs e)
        {
            // Any exception while reading or applying the stored geometry is swallowed, and values
            // assigned before the failing one stay in effect.
            try
            {
                WindowState = (WindowState)extras_.get<int> (Extras.Key.obsWindowState, Properties.Settings.Default.obsWindowState);
                Left = extras_.get (Extras.Key.obsPosX,
                                    Properties.Settings.Default.obsPosX);
                Top = extras_.get (Extras.Key.obsPosY,
                                   Properties.Settings.Default.obsPosY);
                Width = extras_.get (Extras.Key.obsWidth,
                                     Properties.Settings.Default.obsWidth);
                Height = extras_.get (Extras.Key.obsHeight,
                                      Properties.Settings.Default.obsHeight);
            }
            catch
            {
            }

            comboRegisterAddress.Text =
                Properties.Settings.Default.obsRegisterAddress;
            // Called directly so registerNameOrAddress_ and the text colour follow the restored
            // text, whether or not the assignment raised the event.
            comboRegisterAddress_TextChanged (comboRegisterAddress, null);

            // Both pairs of bound boxes load from the same colorMapStart and colorMapEnd settings;
            // their handlers are attached only after the texts are set.
            tbColorGradientMin.Text =
                Properties.Settings.Default.colorMapStart;

            tbColorGradientMax.Text =
                Properties.Settings.Default.colorMapEnd;

            tbColorGradientMin.TextChanged += tbColorMap_TextChanged;

            tbColorGradientMax.TextChanged += tbColorMap_TextChanged;


            tbColorMapMin.Text =
                Properties.Settings.Default.colorMapStart;

            tbColorMapMax.Text =
                Properties.Settings.Default.colorMapEnd;

            tbColorMapMin.TextChanged += tbColorMap_TextChanged;

            tbColorMapMax.TextChanged += tbColorMap_TextChanged;


            tbReadInterval.Text =
                Properties.Settings.Default.obsReadInterval;

            // The handler ignores its sender and reads tbReadInterval itself; this call is what
            // starts polling.
            tbReadInterval_TextChanged (null, null);


            comboDisplayStyle.Items.Clear ();

            foreach (var name in Enum.GetNames (typeof (DisplayStyle)))
            {
                comboDisplayStyle.Items.Add (name);
            }

            comboDisplayStyle.SelectedIndex =
                Properties.Settings.Default.obsDisplayStyle;

            // Called directly so the matching panel is shown and the bounds are parsed from that
            // style's boxes.
            comboDisplayStyle_SelectionChanged (null, null);


            // Fills the register list for the device type in use at load.
            connectionModeChanged ();
        }

        // ........................................................................

        public void setProgramMode (ProgramMode programMode)
        {}

        // ........................................................................

        public Extras getExtras ()
            {return extras_;}

        // ........................................................................

        private void timer_Tick (Object state)
        {
            // While disconnected, ticks do nothing and the display keeps its last value.
            if (jalveTia_.isConnected)
            {
                LorvedorRegister register;

                // Only a successful read is shown: a failed one leaves register null (no valid
                // register entered yet) or unread.
                if (jalveTia_.readRegister (registerNameOrAddress_,
                                            out register) == Status.Ok)
                {
                    // Runs on the timer thread; displayValue moves every control access onto the
                    // dispatcher.
                    displayValue (register);
                }
            }
        }

        // ........................................................................

        private void connectionModeChanged ()
        {
            // BeginInvoke returns at once, and the rebuild runs later on the UI thread.
            Dispatcher.BeginInvoke ((Action)(() =>
            {
                // The text is saved before Items.Clear and put back afterwards, so an entered
                // register survives the list rebuild.
                string txt = comboRegisterAddress.Text;
                comboRegisterAddress.Items.Clear ();

                foreach (var name in LorvedorTofApiHelper.getRegisterNames (jalveTia_.deviceType))
                {
                    comboRegisterAddress.Items.Add (name);
                }

                comboRegisterAddress.Text = txt;

                // Validates the text again against the connection that is now current and updates
                // its colour.
                comboRegisterAddress_TextChanged (comboRegisterAddress, null);
            }));
        }

        // ........................................................................

        private void displayValue (LorvedorRegister register)
        {
            double valueScaled;

            switch (displayStyle_)
            {
            case DisplayStyle.ColorGradient:
                double value = register.rawValue;

                // With min 0 and max 3000, a value of 750 gives 0.25; with min 3000 and max 0, the
                // other branch gives 1 - 750/3000 = 0.75, so min always maps to 0 and max to 1.
                if (colorMapMin_ < colorMapMax_)
                {
                    valueScaled = (value - colorMapMin_) / (colorMapMax_ - colorMapMin_);
                }
                else
                {
                    valueScaled = 1 - (value - colorMapMax_) / (colorMapMin_ - colorMapMax_);
                }

                // Clamping keeps the bar within 0..100 and keeps the colour bytes below in the
                // 0..255 range.
                if (valueScaled < 0) valueScaled = 0;

                if (valueScaled > 1) valueScaled = 1;

                // Invoke blocks the timer thread until the UI has been updated.
                Dispatcher.Invoke (new Action (() =>
                {
                    lbRegisterValue.Content = register.ToString ();
                    groupColorGradient.Header = (valueScaled * 100).ToString ("F0") + "%";
                    progressColorGradient.Value = valueScaled * 100;

                    SolidColorBrush brush = new SolidColorBrush ();

                    // 0 = gruen,  50% = orange (255, 150), 100% rot

                    if (valueScaled < 0.5)
                    {
                        // Below half, red rises while green stays at 150: 0.25 gives (127, 150,
                        // 0). Above half, green falls from 150: 0.75 gives (255, 75, 0).
                        double r = valueScaled * 2;
                        brush.Color = Color.FromRgb ((Byte)(255 * r), 150, 0);
                    }
                    else
                    {
                        double g = 1 - (valueScaled - 0.5) * 2;
                        brush.Color = Color.FromRgb (255, (Byte)(150 * g), 0);
                    }

                    progressColorGradient.Foreground = brush;
                }));
                break;

            // This style scales the same way but does not clamp, so the header can read, say,
            // "-20%" or "130%", while the rectangle thresholds below still choose green or red.
            case DisplayStyle.GreenOrangeRed:
                value = register.rawValue;

                if (colorMapMin_ < colorMapMax_)
                {
                    valueScaled = (value - colorMapMin_) / (colorMapMax_ - colorMapMin_);
                }
                else
                {
                    valueScaled = 1 - (value - colorMapMax_) / (colorMapMin_ - colorMapMax_);
                }

                Dispatcher.Invoke (new Action (() =>
                {
                    lbRegisterValue.Content = register.ToString ();
                    groupGreenYellowRed.Header = (valueScaled * 100).ToString ("F0") + "%";

                    // All three are hidden first so that exactly one is visible after each update.
                    rectangleGreen.Visibility = Visibility.Hidden;
                    rectangleOrange.Visibility = Visibility.Hidden;
                    rectangleRed.Visibility = Visibility.Hidden;

                    // Split into thirds: 0.25 shows green, 0.5 orange and 0.9 red.
                    if (valueScaled < 1.0 / 3)
                    {
                        rectangleGreen.Visibility = Visibility.Visible;
                    }
                    else if (valueScaled < 2.0 / 3)
                    {
                        rectangleOrange.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        rectangleRed.Visibility = Visibility.Visible;
                    }


                }));
                break;

            case DisplayStyle.Number:
                Dispatcher.Invoke (new Action (() =>
                {
                    // Lowercase hex without padding, so 255 shows as "0xff".
                    lbRegisterValue.Content = "0x" + register.rawValue.ToString ("x");
                    lbNumber.Content = register.ToString ();
                }));
                break;

            default:
                break;
            }

        }

        // ........................................................................

        private void comboRegisterAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both the XAML event and the direct calls pass comboRegisterAddress as sender.
            ComboBox combo = (ComboBox)sender;

            var register = jalveTia_.newLorvedorRegister (combo.Text);

            // A null result means the text is not a usable register; registerNameOrAddress_ then
            // keeps the last good text, polling continues on it, and the box turns orange.
            if (register != null)
            {
                registerNameOrAddress_ = combo.Text;

                Properties.Settings.Default.obsRegisterAddress =
                    registerNameOrAddress_;

                Properties.Settings.Default.Save ();

                combo.Foreground = Brushes.Black;
            }
            else
            {
                combo.Foreground = Brushes.Orange;
            }
        }

        // ........................................................................

        private void tbColorMap_TextChanged(object sender,
                                            TextChangedEventArgs e)
        {
            TextBox tbStart = null;
            TextBox tbEnd = null;

            // The sender picks the pair of boxes to read, and any other sender leaves both null so
            // nothing happens.
            if (Object.Equals (sender, tbColorGradientMin) ||
                Object.Equals (sender, tbColorGradientMax))
            {
                tbStart = tbColorGradientMin;
                tbEnd = tbColorGradientMax;
            }

            if (Object.Equals (sender, tbColorMapMin) ||
                Object.Equals (sender, tbColorMapMax))
            {
                tbStart = tbColorMapMin;
                tbEnd = tbColorMapMax;
            }

            if (tbStart != null &&
                tbEnd != null)
            {
                // The raw text is saved even when it is not a number, so invalid text is restored
                // on the next load.
                Properties.Settings.Default.colorMapStart = tbStart.Text;
                Properties.Settings.Default.Save ();

                try
                {
                    colorMapMin_ = Convert.ToDouble(tbStart.Text);
                    tbStart.Foreground = Brushes.Black;
                }
                catch (Exception)
                {
                    colorMapMin_ = 0;
                    tbStart.Foreground = Brushes.Red;
                }

                // A start at or above Int32.MaxValue is reset to 0, with black text.
                if (colorMapMin_ >= Int32.MaxValue)
                {
                    colorMapMin_ = 0;
                    tbStart.Foreground = Brushes.Black;
                }

                Properties.Settings.Default.colorMapEnd = tbEnd.Text;
                Properties.Settings.Default.Save ();

                try
                {
                    colorMapMax_ = Convert.ToDouble(tbEnd.Text);
                    tbEnd.Foreground = Brushes.Black;
                }
                catch (Exception)
                {
                    // An unparsable end falls back to 3000 and turns red.
                    colorMapMax_ = 3000;
                    tbEnd.Foreground = Brushes.Red;
                }

                // An end at or below Int32.MinValue is reset to 3000, with black text.
                if (colorMapMax_ <= Int32.MinValue)
                {
                    colorMapMax_ = 3000;
                    tbEnd.Foreground = Brushes.Black;
                }
            }
        }

        // ........................................................................

        private void tbReadInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stays 0 when parsing fails, and "0" parses to 0, so both leave polling stopped.
            int interval = 0;

            try
            {
                // Convert.ToUInt32 rejects negative text. The text is saved only when it parses.
                interval = (int)Convert.ToUInt32 (tbReadInterval.Text);
                Properties.Settings.Default.obsReadInterval = tbReadInterval.Text;
                Properties.Settings.Default.Save ();
                tbReadInterval.Foreground = Brushes.Black;
            }
            catch
            {
                tbReadInterval.Foreground = Brushes.Red;
            }

            // The old timer is disposed before a new one is made, so only one timer schedules
            // reads; a tick already running may still finish.
            if (timer_ != null)
            {
                timer_.Dispose ();
                timer_ = null;
            }

            if (interval != 0)
            {
                // The due time and the period are both the interval in milliseconds, so the first
                // read comes one interval after the change.
                timer_ = new Timer (timer_Tick, null, interval, interval);
            }
        }

        // ........................................................................

        private void Window_Closing (object sender,
                                     System.ComponentModel.CancelEventArgs e)
        {
            // Geometry goes to the user settings, while Window_Loaded reads it through extras_
            // with these settings only as fallbacks.
            Properties.Settings.Default.obsWindowState = (int)WindowState;
            Properties.Settings.Default.obsPosX = Left;
            Properties.Settings.Default.obsPosY = Top;
            Properties.Settings.Default.obsWidth = Width;
            Properties.Settings.Default.obsHeight = Height;
            Properties.Settings.Default.Save ();

            if (jalveTia_ != null)
            {
                jalveTia_.connectionModeChangedEvent -= 
                    connectionModeChanged;
            }

            // The timer is disposed but the field is not cleared.
            if (timer_ != null)
            {
                timer_.Dispose ();
            }
        }

        // ........................................................................

        private void comboDisplayStyle_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 casts to a value outside the enum; the switches below then
            // fall to default, leaving the panels as they were and skipping display updates.
            displayStyle_ = (DisplayStyle)comboDisplayStyle.SelectedIndex;

            Properties.Settings.Default.obsDisplayStyle =
                comboDisplayStyle.SelectedIndex;

            Properties.Settings.Default.Save ();

            switch (displayStyle_)
            {
            case DisplayStyle.ColorGradient:
                groupColorGradient.Visibility = Visibility.Visible;
                groupNumber.Visibility = Visibility.Hidden;
                groupGreenYellowRed.Visibility = Visibility.Hidden;
                // The bounds are parsed again from this style's own boxes, because both styles
                // share colorMapMin_ and colorMapMax_ and would otherwise keep the other pair's
                // values.
                tbColorMap_TextChanged (tbColorGradientMin, null);
                break;

            case DisplayStyle.Number:
                groupColorGradient.Visibility = Visibility.Hidden;
                groupNumber.Visibility = Visibility.Visible;
                groupGreenYellowRed.Visibility = Visibility.Hidden;
                break;

            case DisplayStyle.GreenOrangeRed:
                groupColorGradient.Visibility = Visibility.Hidden;
                groupNumber.Visibility = Visibility.Hidden;
                groupGreenYellowRed.Visibility = Visibility.Visible;
                tbColorMap_TextChanged (tbColorMapMin, null);
                break;

            default:
                break;
            }
        }

        // ........................................................................

    }

    // ------------------------------------------------------------------------

}
