/*
 * A WPF window for a connected device, reached through an injected API object. It writes files or
 * one-time-programmable (OTP) data to flash, reads flash back to a file, starts the bootloader,
 * resets the device and shows firmware details. The constructor restores window geometry, using an
 * Extras object first and saved settings as the fallback, and subscribes to connection-mode
 * changes; Window_Closing unsubscribes and saves the geometry. Window_Loaded fills the combo boxes
 * from enum names and restores the field texts. Each input handler saves its value to the
 * application settings at once. Flash write and read check the form on the UI thread, disable the
 * window, run the device call on a thread-pool thread, and marshal progress and results back
 * through the Dispatcher.
 */
using JalveTia;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorneRex
{
    public partial class LorvedorTofDownloaderWindow : Window, WindowInterface
    {
        /// <summary>
        /// Value written to the CmdEnablePassword register before Mode0 may be changed to start the
        /// bootloader.
        /// </summary>
        const ushort CMD_ENABLE_PASSWD = 0x5E6B;

        /// <summary>
        /// Device API used for every operation; the flash write, flash read and firmware-info
        /// handlers call it from thread-pool threads as well as the UI thread.
        /// </summary>
        ILorvedorTofApi jalveTia_;
        /// <summary>
        /// Startup values that take precedence over the saved settings for geometry, target, file
        /// name and flash address; handed back unchanged by getExtras.
        /// </summary>
        Extras extras_;

        #region Constructor; Window Loaded/Closing 

        /// <summary>
        /// All setup sits in one try, so a failure anywhere only produces a message box and leaves
        /// the window partly initialised, possibly without the connection-mode subscription.
        /// </summary>
        public LorvedorTofDownloaderWindow(ILorvedorTofApi lorvedorTofApi, Extras extras)
        {
            try
            {
                InitializeComponent();
                Title = Title + " V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                //
                this.jalveTia_ = lorvedorTofApi;
                this.extras_ = extras;


                // A failure here is swallowed: properties already assigned keep their restored
                // values and the remaining ones keep their XAML defaults.
                try    // Window position
                {
                    // extras.get returns the Extras value for the key, or the saved setting when
                    // none is given; the stored int is cast back to the WindowState enum.
                    WindowState = (WindowState)extras.get(Extras.Key.dlWindowState, Properties.Settings.Default.dlWindowState);
                    Left = extras.get(Extras.Key.dlPosX, Properties.Settings.Default.dlPosX);
                    Top = extras.get(Extras.Key.dlPosY, Properties.Settings.Default.dlPosY);
                    this.Width = extras.get(Extras.Key.dlWidth, Properties.Settings.Default.dlWidth);
                    this.Height = extras.get(Extras.Key.dlHeight, Properties.Settings.Default.dlHeight);
                }
                catch { }

                // Paired with the removal in Window_Closing so the API object stops calling into
                // this window once it is closed.
                jalveTia_.connectionModeChangedEvent += connectionModeChangedEvent;

            }
            catch (Exception ex)
            {
                MessageBox.Show("LorvedorTofDownloaderWindow(): " + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Saves the geometry that the constructor restores next time; the target, file and OTP
        /// fields need no saving here because their handlers save them on every change.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            jalveTia_.connectionModeChangedEvent -= connectionModeChangedEvent;
            Properties.Settings.Default.dlWindowState = (int)WindowState;
            Properties.Settings.Default.dlPosX = Left;
            Properties.Settings.Default.dlPosY = Top;
            Properties.Settings.Default.dlWidth = this.Width;
            Properties.Settings.Default.dlHeight = this.Height;
            Properties.Settings.Default.Save();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                // Stays hidden until progressReport receives 0 percent with an Ok status.
                this.progressBar.Visibility = Visibility.Hidden;

                comboFlashUpdateTarget.Items.Clear();
                // Items are the enum names in declaration order, so SelectedIndex and the saved
                // dlFlashTarget index positions in FlashTarget's name list; reordering the enum
                // changes what a saved index means.
                foreach (string target in Enum.GetNames(typeof(FlashTarget)))
                {
                    comboFlashUpdateTarget.Items.Add(target);
                }

                comboFlashUpdateTarget.SelectedIndex = extras_.get(Extras.Key.dlFlashTarget, Properties.Settings.Default.dlFlashTarget);
                // Called directly so the optional controls match the restored target; the handler
                // ignores its sender and arguments, so nulls are fine, and it also saves the index
                // again.
                comboFlashUpdateTarget_SelectionChanged(null, null);

                tbFilename.Text = extras_.get(Extras.Key.dlFilename, Properties.Settings.Default.dlFilename);

                tbFlashAddress.Text = extras_.get(Extras.Key.dlFlashAddress, Properties.Settings.Default.dlFlashAddress);

                comboFlashId.Items.Clear();
                foreach (string flashId in Enum.GetNames(typeof(FlashId)))
                {
                    comboFlashId.Items.Add(flashId);
                }
                // The saved flash ID index is range-checked: for example, a saved 5 with only 3
                // names falls back to index 0.
                if (Properties.Settings.Default.dlFlashId < comboFlashId.Items.Count)
                {
                    comboFlashId.SelectedIndex = Properties.Settings.Default.dlFlashId;
                }
                else
                {
                    comboFlashId.SelectedIndex = 0;
                }
                // Persists the index actually selected, which corrects a saved value that was out
                // of range.
                comboFlashId_SelectionChanged(null, null);

                // The OTP fields come only from the saved settings; Extras is not consulted for
                // them.
                tbOtpDeviceType.Text = Properties.Settings.Default.dlOtpDeviceType;
                tbOtpMacAddr.Text = Properties.Settings.Default.dlOtpMacAddr;
                tbOtpSequentialNr.Text = Properties.Settings.Default.dlOtpSequentialNr;
                tbOtpMaterialNumber.Text = Properties.Settings.Default.dlOtpMaterialNumber;
                tbOtpRevision.Text = Properties.Settings.Default.dlOtpRevision;


                // Called once directly so the bootloader button matches the device already
                // connected when the window opens, not only after the next mode change.
                connectionModeChangedEvent();
            }
            catch (Exception ex)
            {
                MessageBox.Show("LorvedorTofDownloader loaded: " + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
            }
        }


        public void setProgramMode(ProgramMode programMode)
        {
        }

        public Extras getExtras()
        {
            return extras_;
        }

        #endregion

        #region jalveTia events

        /// <summary>
        /// Queued with BeginInvoke so the API can raise it from any thread without blocking. The
        /// button is hidden first and shown only when the current device type is in
        /// LorvedorTofApiHelper.deviceTypesEth, so any other type leaves it hidden.
        /// </summary>
        void connectionModeChangedEvent()
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                this.bttnStartBootloader.Visibility = Visibility.Hidden;
                if (LorvedorTofApiHelper.deviceTypesEth.Contains(jalveTia_.deviceType))
                {
                    this.bttnStartBootloader.Visibility = Visibility.Visible;
                }
            }));
        }
        #endregion

        #region Flash update

        /// <summary>
        /// Progress callback passed to flashUpdate and flashRead and run on their worker thread.
        /// Invoke blocks the worker until the UI has been updated, including while the success or
        /// failure message box is open.
        /// </summary>
        void progressReport(Status status, byte percentage)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {
                // 0 percent with Ok marks the start: colours reset to green on white and the bar
                // appears.
                if (percentage == 0 && status == Status.Ok)
                {
                    this.progressBar.Background = Brushes.White;
                    this.progressBar.Foreground = Brushes.Green;
                    this.progressBar.Visibility = Visibility.Visible;
                }
                // 100 percent with Ok marks the end: the bar hides and success is reported. Other
                // Ok values, for example 42, only move the bar.
                if (percentage == 100 && status == Status.Ok)
                {
                    this.progressBar.Visibility = Visibility.Hidden;
                    MessageBox.Show("Flash operation finished successfully", "Flash operation finished", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                this.progressBar.Value = percentage;
                // Any non-Ok status turns the bar orange and red and leaves it visible at the
                // reported percentage.
                if (status != Status.Ok)
                {
                    this.progressBar.Background = Brushes.Orange;
                    this.progressBar.Foreground = Brushes.Red;
                    MessageBox.Show("Flash operation failed (Message: " + status + ")" + Environment.NewLine + "Check log (infoEvents) for a more detailed error", "Flash operation failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        #region WPF events
        /// <summary>
        /// Saves the index, then hides every optional control and shows only the group the selected
        /// target needs, so switching targets never leaves controls from the previous one visible.
        /// </summary>
        private void comboFlashUpdateTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Properties.Settings.Default.dlFlashTarget = this.comboFlashUpdateTarget.SelectedIndex;
            Properties.Settings.Default.Save();

            this.bttnFilename.Visibility = Visibility.Hidden;
            this.tbFilename.Visibility = Visibility.Hidden;

            this.lbFlashAddress.Visibility = Visibility.Hidden;
            this.tbFlashAddress.Visibility = Visibility.Hidden;

            this.lbFlashId.Visibility = Visibility.Hidden;
            this.comboFlashId.Visibility = Visibility.Hidden;

            this.lbOtpDeviceType.Visibility = Visibility.Hidden;
            this.tbOtpDeviceType.Visibility = Visibility.Hidden;
            this.lbOtpMacAddr.Visibility = Visibility.Hidden;
            this.tbOtpMacAddr.Visibility = Visibility.Hidden;
            this.lbOtpSequentialNr.Visibility = Visibility.Hidden;
            this.tbOtpSequentialNr.Visibility = Visibility.Hidden;
            this.lbOtpMaterialNumber.Visibility = Visibility.Hidden;
            this.tbOtpMaterialNumber.Visibility = Visibility.Hidden;
            this.lbOtpRevision.Visibility = Visibility.Hidden;
            this.tbOtpRevision.Visibility = Visibility.Hidden;


            // Parses the item text back into the enum; this works because the items are exactly
            // the enum names added in Window_Loaded. A target with no case below leaves every
            // optional control hidden.
            FlashTarget target = (FlashTarget)Enum.Parse(typeof(FlashTarget), this.comboFlashUpdateTarget.Items[this.comboFlashUpdateTarget.SelectedIndex].ToString());
            switch (target)
            {
                // Targets that take their content from a file need only the file name.
                case FlashTarget.Bootloader:
                case FlashTarget.FlashBlock00:
                case FlashTarget.FlashBlock02:
                case FlashTarget.FlashBlock03:
                case FlashTarget.FlashBlock05:
                case FlashTarget.FlashBlock06:
                case FlashTarget.FlashBlock07:
                case FlashTarget.FlashBlock08:
                case FlashTarget.FlashBlock09:
                case FlashTarget.FlashBlock10:
                case FlashTarget.FlashBlock11:
                case FlashTarget.FlashBlock12:
                case FlashTarget.FlashBlock13:
                case FlashTarget.FlashBlock14:
                case FlashTarget.FlashBlock15:
                    this.bttnFilename.Visibility = Visibility.Visible;
                    this.tbFilename.Visibility = Visibility.Visible;
                    break;
                // FlashSector67 also needs an address and a flash ID, which bttnFlashWrite_Click
                // and bttnFlashRead_Click parse only for this target.
                case FlashTarget.FlashSector67:
                    this.bttnFilename.Visibility = Visibility.Visible;
                    this.tbFilename.Visibility = Visibility.Visible;
                    this.lbFlashAddress.Visibility = Visibility.Visible;
                    this.tbFlashAddress.Visibility = Visibility.Visible;
                    this.lbFlashId.Visibility = Visibility.Visible;
                    this.comboFlashId.Visibility = Visibility.Visible;
                    break;
                // OTP content is built from these five fields instead of a file, so the file
                // controls stay hidden.
                case FlashTarget.Otp:
                    this.lbOtpDeviceType.Visibility = Visibility.Visible;
                    this.tbOtpDeviceType.Visibility = Visibility.Visible;
                    this.lbOtpMacAddr.Visibility = Visibility.Visible;
                    this.tbOtpMacAddr.Visibility = Visibility.Visible;
                    this.lbOtpSequentialNr.Visibility = Visibility.Visible;
                    this.tbOtpSequentialNr.Visibility = Visibility.Visible;
                    this.lbOtpMaterialNumber.Visibility = Visibility.Visible;
                    this.tbOtpMaterialNumber.Visibility = Visibility.Visible;
                    this.lbOtpRevision.Visibility = Visibility.Visible;
                    this.tbOtpRevision.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void comboFlashId_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Properties.Settings.Default.dlFlashId = this.comboFlashId.SelectedIndex;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Red text marks a path that does not exist. It is still saved, because
        /// bttnFlashRead_Click uses the same field as the output file, which may not exist yet.
        /// </summary>
        private void tbFilename_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbFilename.Foreground = Brushes.Black;
            if (!File.Exists(tbFilename.Text))
            {
                tbFilename.Foreground = Brushes.Red;
            }
            Properties.Settings.Default.dlFilename = tbFilename.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saved as raw text; parsing happens only when a flash read or write starts.
        /// </summary>
        private void tbFlashAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlFlashAddress = tbFlashAddress.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Like the other OTP handlers below, this saves unvalidated text on each keystroke;
        /// bttnFlashWrite_Click parses the fields only when writing OTP.
        /// </summary>
        private void tbOtpDeviceType_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlOtpDeviceType = tbOtpDeviceType.Text;
            Properties.Settings.Default.Save();
        }

        private void tbOtpMacAddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlOtpMacAddr = tbOtpMacAddr.Text;
            Properties.Settings.Default.Save();
        }

        private void tbOtpSequentialNr_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlOtpSequentialNr = tbOtpSequentialNr.Text;
            Properties.Settings.Default.Save();
        }

        private void tbOtpMaterialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlOtpMaterialNumber = tbOtpMaterialNumber.Text;
            Properties.Settings.Default.Save();
        }

        private void tbOtpRevision_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.dlOtpRevision = tbOtpRevision.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Picks a file filter for the current target and lets the user choose a file that may not
        /// exist yet.
        /// </summary>
        private void bttnFilename_Click(object sender, RoutedEventArgs e)
        {
            FlashTarget target = (FlashTarget)Enum.Parse(typeof(FlashTarget), this.comboFlashUpdateTarget.Items[this.comboFlashUpdateTarget.SelectedIndex].ToString());
            string filter;
            switch (target)
            {
                case FlashTarget.Bootloader:
                case FlashTarget.FlashBlock00:
                case FlashTarget.FlashSector67:
                case FlashTarget.FlashBlock02:
                case FlashTarget.FlashBlock03:
                case FlashTarget.Otp:
                case FlashTarget.FlashBlock05:
                case FlashTarget.FlashBlock06:
                case FlashTarget.FlashBlock07:
                case FlashTarget.FlashBlock08:
                case FlashTarget.FlashBlock09:
                case FlashTarget.FlashBlock10:
                case FlashTarget.FlashBlock11:
                case FlashTarget.FlashBlock12:
                case FlashTarget.FlashBlock13:
                case FlashTarget.FlashBlock14:
                case FlashTarget.FlashBlock15:
                    // Every listed target, Otp included, gets the same binary-file filter; only a
                    // target with no case falls back to all files.
                    filter = @"Binary files|*.bin;*.dat;*.ldr;*.bit;*.pt;*.rbt";
                    break;
                default:
                    filter = @"Any type|*.*";
                    break;
            }

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = filter;
            // Existence checks are off so a new name can be typed, which is needed when picking a
            // destination for flash read.
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = false;
            dlg.AddExtension = false;
            // The start folder is the text up to the last backslash, used only if that folder
            // exists: "C:\fw\app.bin" opens in "C:\fw", while a bare "app.bin" uses the dialog's
            // default.
            if (tbFilename.Text.Contains("\\") && Directory.Exists(tbFilename.Text.Substring(0, tbFilename.Text.LastIndexOf("\\"))))
            {
                dlg.InitialDirectory = tbFilename.Text.Substring(0, tbFilename.Text.LastIndexOf("\\"));
            }
            if (dlg.ShowDialog() == true)
            {
                // Assigning Text also runs tbFilename_TextChanged, which recolours the box and
                // saves the name as well.
                tbFilename.Text = dlg.FileName;
                Properties.Settings.Default.dlFilename = dlg.FileName;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Runs on the UI thread and stops at the first step that does not return Ok. The enable
        /// password is written first, then Mode0 is read, its RunBootloader field is set to 1, and
        /// the register is written back. Reading first keeps the other Mode0 fields at their
        /// current values.
        /// </summary>
        private void bttnStartBootloader_Click(object sender, RoutedEventArgs e)
        {
            if (!jalveTia_.isConnected)
            {
                MessageBox.Show("Not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Status status;
            // If this write fails, Mode0 is neither read nor changed.
            status = jalveTia_.writeRegister(LorvedorRegisterName.CmdEnablePassword.ToString(), CMD_ENABLE_PASSWD);
            if (status != Status.Ok)
            {
                MessageBox.Show(status.ToString(), "Failed writing password");
                return;
            }

            LorvedorRegister lorvedorRegister;
            status = jalveTia_.readRegister("Mode0", out lorvedorRegister);
            if (status != Status.Ok)
            {
                MessageBox.Show(status.ToString(), "Failed reading Mode0");
                return;
            }

            status = lorvedorRegister.set("RunBootloader", 1);
            if (status != Status.Ok)
            {
                MessageBox.Show(status.ToString(), "Failed changing Mode0");
                return;
            }

            status = jalveTia_.writeRegister(lorvedorRegister);
            if (status != Status.Ok)
            {
                MessageBox.Show(status.ToString(), "Failed writing Mode0");
            }
        }

        private void bttnResetDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!jalveTia_.isConnected)
            {
                MessageBox.Show("Not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Sent synchronously on the UI thread; only a non-Ok status is reported.
            var status = jalveTia_.sendReset();
            if (status != Status.Ok)
            {
                MessageBox.Show(status.ToString(), "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the connection, asks for confirmation, then disables the whole window for the
        /// operation. Every early return after that point sets IsEnabled back to true, and so must
        /// any new validation step.
        /// </summary>
        private void bttnFlashWrite_Click(object sender, RoutedEventArgs e)
        {
            if (!jalveTia_.isConnected)
            {
                MessageBox.Show("Not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show("You are about to perform a flash write operation which is not reversable. " +
                                "Please confirm", "Are you sure?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            this.IsEnabled = false;
            FlashConfig flashConfig = new FlashConfig();

            #region Get target from GUI
            try
            {
                // An invalid or missing selection (for example, index -1) throws here and is
                // reported as an invalid target.
                flashConfig.target = (FlashTarget)Enum.Parse(typeof(FlashTarget), this.comboFlashUpdateTarget.Items[this.comboFlashUpdateTarget.SelectedIndex].ToString());
            }
            catch
            {
				MessageBox.Show("Please select a valid Target", "Flash update error", MessageBoxButton.OK, MessageBoxImage.Error);
				this.IsEnabled = true;
				return;
            }
            // The flash ID is read only for FlashSector67; other targets keep the FlashConfig
            // default.
            if (flashConfig.target == FlashTarget.FlashSector67)
            {
                try
                {
                    flashConfig.flashId = (FlashId)Enum.Parse(typeof(FlashId), this.comboFlashId.Items[this.comboFlashId.SelectedIndex].ToString());
                }
                catch
                {
                    MessageBox.Show("Please select a valid flash ID", "Flash update error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.IsEnabled = true;
                    return;
                }
            }
            if (flashConfig.target == FlashTarget.FlashSector67)
            {
                try
                {
                    // The "0x" prefix is checked on trimmed text, but the untrimmed text is
                    // converted. Base 16 accepts the prefix, so "0x1000" gives 4096, while "1000"
                    // without it is decimal 1000.
                    if (tbFlashAddress.Text.Trim().StartsWith("0x"))
                    {
                        flashConfig.address = Convert.ToUInt32(tbFlashAddress.Text, 16);
                    }
                    else
                    {
                        flashConfig.address = Convert.ToUInt32(tbFlashAddress.Text);
                    }
                }
                catch
                {
                    MessageBox.Show("Please enter a valid flash address", "Flash update error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.IsEnabled = true;
                    return;
                }
            }
            #endregion

            #region Get content from GUI
            try
            {
                // Every file-based target loads the whole file into data; a missing or unreadable
                // file lands in the catch. Otp is absent here because its data is built below.
                if (flashConfig.target == FlashTarget.Bootloader ||
                    flashConfig.target == FlashTarget.FlashBlock00 ||
                    flashConfig.target == FlashTarget.FlashBlock02 ||
                    flashConfig.target == FlashTarget.FlashBlock03 ||
                    flashConfig.target == FlashTarget.FlashSector67 ||
                    flashConfig.target == FlashTarget.FlashBlock05 ||
                    flashConfig.target == FlashTarget.FlashBlock06 ||
                    flashConfig.target == FlashTarget.FlashBlock07 ||
                    flashConfig.target == FlashTarget.FlashBlock08 ||
                    flashConfig.target == FlashTarget.FlashBlock09 ||
                    flashConfig.target == FlashTarget.FlashBlock10 ||
                    flashConfig.target == FlashTarget.FlashBlock11 ||
                    flashConfig.target == FlashTarget.FlashBlock12 ||
                    flashConfig.target == FlashTarget.FlashBlock13 ||
                    flashConfig.target == FlashTarget.FlashBlock14 ||
                    flashConfig.target == FlashTarget.FlashBlock15)
                {
                    flashConfig.data = System.IO.File.ReadAllBytes(this.tbFilename.Text);
                }
            }
            catch
            {
                MessageBox.Show("Please enter a valid filename", "Flash update error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }
            if (flashConfig.target == FlashTarget.Otp)
            {
                try
                {
                    // Device type and MAC address are parsed as hex and the other three fields as
                    // decimal. For example, a MAC of "001122334455" becomes 0x001122334455. Bad
                    // format or overflow, such as a device type above FFFF, throws and is shown
                    // with its message.
                    var deviceType = Convert.ToUInt16(tbOtpDeviceType.Text, 16);
                    var macAddress = Convert.ToUInt64(tbOtpMacAddr.Text, 16);
                    var sequentialNr = UInt32.Parse(tbOtpSequentialNr.Text);
                    var materialNumber = UInt32.Parse(tbOtpMaterialNumber.Text);
                    var revision = UInt16.Parse(tbOtpRevision.Text);
                    // LorvedorTofApiHelper.createOtpStream builds the byte content that is written
                    // as OTP data.
                    flashConfig.data = LorvedorTofApiHelper.createOtpStream(deviceType, macAddress, sequentialNr, materialNumber, revision);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Erroneous input: " + ex.Message, "Flash update error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.IsEnabled = true;
                    return;
                }
            }
            #endregion

            // The write runs on a pool thread so the UI stays responsive while progressReport
            // updates the bar. flashConfig is captured by the delegate, and the window is
            // re-enabled through BeginInvoke once flashUpdate returns, whatever its outcome.
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    jalveTia_.flashUpdate(flashConfig, this.progressReport);
					Dispatcher.BeginInvoke(new Action(delegate ()
					{
						IsEnabled = true;
					}));
				});
        }


        /// <summary>
        /// Same checks as the write path but with no confirmation. The content read from flash is
        /// saved to the file named in tbFilename, overwriting that file.
        /// </summary>
        private void bttnFlashRead_Click(object sender, RoutedEventArgs e)
        {
            if (!jalveTia_.isConnected)
            {
                MessageBox.Show("Not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            this.IsEnabled = false;
            FlashConfig flashConfig = new FlashConfig();

            #region Get target from GUI
            try
            {
                // Parsed the same way as in bttnFlashWrite_Click; a failure re-enables the window
                // before returning.
                flashConfig.target = (FlashTarget)Enum.Parse(typeof(FlashTarget), this.comboFlashUpdateTarget.Items[this.comboFlashUpdateTarget.SelectedIndex].ToString());
            }
            catch
            {
				MessageBox.Show("Please select a valid Target", "Flash read error", MessageBoxButton.OK, MessageBoxImage.Error);
				this.IsEnabled = true;
				return;
            }
            try
            {
                if (flashConfig.target == FlashTarget.FlashSector67)
                {
                    flashConfig.flashId = (FlashId)Enum.Parse(typeof(FlashId), this.comboFlashId.Items[this.comboFlashId.SelectedIndex].ToString());
                }
            }
            catch
            {
                MessageBox.Show("Please select a valid flash ID", "Flash read error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }
            try
            {
                if (flashConfig.target == FlashTarget.FlashSector67)
                {
                    // Same hex and decimal rule as the write path: "0x" selects base 16, anything
                    // else is decimal.
                    if (tbFlashAddress.Text.Trim().StartsWith("0x"))
                    {
                        flashConfig.address = Convert.ToUInt32(tbFlashAddress.Text, 16);
                    }
                    else
                    {
                        flashConfig.address = Convert.ToUInt32(tbFlashAddress.Text);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Please enter a valid flash address", "Flash read error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }
            #endregion

            // Captured on the UI thread because the worker cannot read the TextBox, and so later
            // edits do not change the destination.
            string filename = this.tbFilename.Text;
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    // flashConfig goes by ref so flashRead can fill in data. On a non-Ok status
                    // the window is re-enabled and nothing is written to disk.
                    if (jalveTia_.flashRead(ref flashConfig, this.progressReport) != Status.Ok)
                    {
                        this.Dispatcher.Invoke(new Action(delegate ()
                        {
                            this.IsEnabled = true;
                        }));
                        return;
                    }
                    try
                    {
                        // Creates or overwrites the file. A bad path or a locked file ends up in
                        // the catch, which reports it on the UI thread.
                        File.WriteAllBytes(filename, flashConfig.data);
                    }
                    catch (Exception exc)
                    {
                        this.Dispatcher.Invoke(new Action(delegate ()
                        {
                            MessageBox.Show("Writing to file failed: " + exc.Message, "Flash read error");
                            this.IsEnabled = true;
                        }));
                    }
                    this.Dispatcher.Invoke(new Action(delegate ()
                    {
                        this.IsEnabled = true;
                    }));
                });
        }

        /// <summary>
        /// Gathers the device info and build date on a pool thread, then shows them in one message
        /// box on the UI thread; a null result from getDeviceInfo shows an error instead.
        /// </summary>
        private void bttnShowFirmwareVersion_Click(object sender, RoutedEventArgs e)
        {
            if (!jalveTia_.isConnected)
            {
                MessageBox.Show("Not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    DeviceInfo deviceInformation = jalveTia_.getDeviceInfo();
                    if (deviceInformation == null)
                    {
                        Dispatcher.Invoke(new Action(delegate ()
                        {
                            MessageBox.Show("Error reading device info", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                        return;
                    }

                    string msg = "";
                    // Labels are padded to 30 characters, then tab-separated, so the values line
                    // up in the message box.
                    var padding = 30;
                    msg += "Device type:".PadRight(padding) + "\t0x" + deviceInformation.deviceType.getNameAndHex() + Environment.NewLine;
                    // The product order number line appears only when the device info has one.
                    if (deviceInformation.pon != null)
                    {
                        msg += "Product order number:".PadRight(padding) + "\t" + deviceInformation.pon + Environment.NewLine;
                    }
                    msg += "Firmware version:".PadRight(padding) + "\tv" + deviceInformation.firmwareVersionMajor + "." + deviceInformation.firmwareVersionMinor + "." + deviceInformation.firmwareVersionNonFunc + Environment.NewLine;

                    LorvedorRegister year, day, time;
                    // The non-short-circuit | means all three registers are always read; their
                    // combined status is compared with Ok before any field is used.
                    if ((jalveTia_.readRegister(LorvedorRegisterName.BuildYearMonth.ToString(), out year) |
                        jalveTia_.readRegister(LorvedorRegisterName.BuildDayHour.ToString(), out day) |
                        jalveTia_.readRegister(LorvedorRegisterName.BuildMinuteSecond.ToString(), out time)) == Status.Ok)
                    {
                        try
                        {
                            // Builds the date from six register fields. An impossible combination,
                            // such as month 0, makes the DateTime constructor throw, and the empty
                            // catch then simply leaves out the build-date line.
                            msg += "Firmware build date:".PadRight(padding) + "\t" + new DateTime((int)year["Year"], (int)year["Month"], (int)day["Day"], (int)day["Hour"], (int)time["Minute"], (int)time["Second"]).ToString(System.Globalization.CultureInfo.CurrentCulture) + Environment.NewLine;
                        }
                        catch
                        {
                        }
                    }

                    // Invoke hands the finished text to the UI thread, since a message box must
                    // not be opened from the pool thread.
                    Dispatcher.Invoke(new Action(delegate ()
                    {
                        MessageBox.Show(msg, "Device information", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                });
        }
        #endregion // WPF events


        #endregion // Flash update

    }
}
