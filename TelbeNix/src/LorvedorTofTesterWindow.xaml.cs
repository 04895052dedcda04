/*
 * A WPF tester window that drives a time-of-flight device through the ILorvedorTofApi held in
 * lorvedorTofApi_. Its buttons read and write device registers for flash commands, password
 * unlocks, video mode, triggers and a pan-tilt unit, and report failures in message boxes. Flash
 * commands write a value to CmdExec and then poll CmdExecResult every 300 ms until it turns
 * nonzero, where 1 means success. Other buttons build frames from a text point list, a binary lens
 * calibration file or a bltframe file and push them into the API with feed, or take its current
 * frame to save, average or inspect. The polling handlers sleep on the UI thread; only the
 * factory-register save runs on the thread pool and shows its messages through the Dispatcher.
 */
using JalveTia;
using NorneRex;
using WindowInterface = NorneRex.WindowInterface;
using Communication.IO.Tools;
using CyveTro;
using Db2_Interface;
using DrateNo;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TelbeNix
{
    /// <summary>
    /// Interaction logic for LorvedorTofTesterWindow.xaml
    /// </summary>
    public partial class LorvedorTofTesterWindow : Window, WindowInterface {

        /// <summary>
        /// The single device interface every handler goes through. It is set once in the
        /// constructor, and this window subscribes to its connection-mode event until it closes.
        /// </summary>
        ILorvedorTofApi lorvedorTofApi_;

        /// <summary>
        /// Byte offset where pixel data starts in a lens calibration file; the fields read before
        /// it end at byte 17.
        /// </summary>
        private const ushort HEADER_SIZE = 50;
        /// <summary>
        /// Expected value of the first little-endian 16-bit word of a lens calibration file. A file
        /// whose first two bytes differ is rejected.
        /// </summary>
        private const ushort PREAMBLE_1 = 0xF011;
        /// <summary>
        /// Expected value of the second little-endian 16-bit word, bytes 2 and 3 of a lens
        /// calibration file.
        /// </summary>
        private const ushort PREAMBLE_2 = 0xB1AD;

        /// <summary>
        /// Builds the window around the shared API. Window geometry comes from extras when it holds
        /// a value, otherwise from the values saved in Window_Closing.
        /// </summary>
        public LorvedorTofTesterWindow(ILorvedorTofApi lorvedorTofApi, Extras extras) {
            InitializeComponent();
            lorvedorTofApi_ = lorvedorTofApi;
            // Paired with the unsubscribe in Window_Closing, so a closed window stops receiving
            // connection-mode events from the API.
            lorvedorTofApi_.connectionModeChangedEvent += connectionModeChanged;
            // Any exception while reading extras or settings is swallowed, and the window keeps
            // the geometry set by InitializeComponent.
            try {
                Left = extras.get(Extras.Key.PosX, Properties.Settings.Default.testerPosX);
                Top = extras.get(Extras.Key.PosY, Properties.Settings.Default.testerPosY);
                Width = extras.get(Extras.Key.Width, Properties.Settings.Default.testerWidth);
                Height = extras.get(Extras.Key.Height, Properties.Settings.Default.testerHeight);
            } catch { }

            // Called once by hand so the initial state goes through the same handler as later
            // connection-mode changes.
            connectionModeChanged();
        }

        public void setProgramMode(ProgramMode programMode) {
        }

        /// <summary>
        /// Returns an empty Extras, so the geometry this window uses is never handed back through
        /// this method; only the settings saved on close remember it.
        /// </summary>
        public Extras getExtras() {
            return new Extras();
        }

        void connectionModeChanged() {
        }

        /// <summary>
        /// Gives live feedback while a register address is typed: the text turns red when
        /// newLorvedorRegister returns null for it and black otherwise. No register access happens
        /// here.
        /// </summary>
        void comboRegAddr_TextChanged(Object sender, TextChangedEventArgs e) {
            ComboBox combo = (ComboBox) sender;

            var res = lorvedorTofApi_.newLorvedorRegister(combo.Text);

            if (res == null) {
                combo.Foreground = System.Windows.Media.Brushes.Red;
            } else {
                combo.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Saves the factory registers in three steps: write the password to CmdEnablePassword,
        /// write the save command to CmdExec, then poll CmdExecResult. It runs on the thread pool,
        /// so the UI stays responsive during the sleeps.
        /// </summary>
        private void bttnSaveFactoryRegisters_Click(object sender, RoutedEventArgs e) {
            if (!lorvedorTofApi_.isConnected) {
                MessageBox.Show("Press 'Connect' first, please");
                return;
            }

            // Everything inside runs off the UI thread, which is why every message box below is
            // wrapped in Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem((c) => {
                Status status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdEnablePassword, 0x7B1C);
                if (status == Status.Ok) {
                    // A 300 ms pause lies between the password write and the command write.
                    Thread.Sleep(300);
                    status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdExec, 0xA176);
                    if (status == Status.Ok) {
                        LorvedorRegister cmdExecResult;
                        // The loop reads at most five times. After each read numTries is
                        // decremented first, so the fifth read takes it from 1 to 0 and ends the
                        // loop even if the result is still 0.
                        int numTries = 5;
                        do {
                            Thread.Sleep(300);
                            status = lorvedorTofApi_.readRegister(LorvedorRegisterName.CmdExecResult, out cmdExecResult);
                            if (status != Status.Ok) break;
                        } while (cmdExecResult.rawValue == 0 && --numTries > 0);

                        // A failed read falls through to the connection-error message below. A
                        // result still 0 after five reads counts as Ok here and shows as "Error
                        // saving factory registers: 0".
                        if (status == Status.Ok) {
                            Dispatcher.Invoke(() => {
                                if (cmdExecResult.rawValue == 1) {
                                    MessageBox.Show("Saved factory registers successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                } else {
                                    MessageBox.Show("Error saving factory registers: " + cmdExecResult.rawValue, "Error ocurred", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            });
                        }

                        // Returns once the command write succeeded, so the connection-error
                        // message below only appears when the password or command write failed.
                        return;
                    }
                }
                Dispatcher.Invoke(() => {
                    MessageBox.Show("Error saving factory registers: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            });
        }

        /// <summary>
        /// Background thread started and stopped by bttnStartGpDebug_Click; null means none is
        /// running. Window_Closing aborts it if it is still set.
        /// </summary>
        Thread gpThread = null;
        /// <summary>
        /// Saves the window geometry for the next start, stops the debug thread and unsubscribes
        /// from the API event. The settings written here are the fallbacks the constructor reads.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            Properties.Settings.Default.testerPosX = Left;
            Properties.Settings.Default.testerPosY = Top;
            Properties.Settings.Default.testerWidth = Width;
            Properties.Settings.Default.testerHeight = Height;
            Properties.Settings.Default.Save();
            if (gpThread != null) {
                gpThread.Abort();
                gpThread = null;
            }
            lorvedorTofApi_.connectionModeChangedEvent -= connectionModeChanged;
        }

        /// <summary>
        /// Only writes the password value to CmdEnablePassword, with no command after it. A success
        /// gives no message.
        /// </summary>
        private void bttnWritePwd_Click(object sender, RoutedEventArgs e) {
            if (lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdEnablePassword, 0x4877) != Status.Ok) {
                MessageBox.Show("Error writing pwd: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes a delete command to CmdExec and polls CmdExecResult on the UI thread, so the
        /// window freezes for up to about 1.8 s.
        /// </summary>
        private void bttnDeleteRegMap2_Click(object sender, RoutedEventArgs e) {
            if (lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdExec, 0xC2AE) != Status.Ok) {
                MessageBox.Show("Error deleting reg map from flash: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // timeout is tested and decremented after each successful read. Starting at 5, the
            // checks see 5, 4, 3, 2, 1 and then 0, so the sixth read ends with the timeout
            // message.
            int timeout = 5;
            LorvedorRegister flashCmdExecRegister;
            do {
                Thread.Sleep(300);
                if (lorvedorTofApi_.readRegister(LorvedorRegisterName.CmdExecResult, out flashCmdExecRegister) != Status.Ok) {
                    MessageBox.Show("Error deleting reg map from flash: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                } if (timeout-- <= 0) {
                    MessageBox.Show("Error deleting reg map from flash: timeout", "Timeout", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            } while (flashCmdExecRegister.rawValue == 0);

            // Only a result of 1 counts as success; any other nonzero value is shown as a number
            // in the error message.
            if (flashCmdExecRegister.rawValue == 0x01) {
                MessageBox.Show("Deleted reg map from flash successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            } else {
                MessageBox.Show("Error deleting reg map from flash: " + flashCmdExecRegister.rawValue, "Error ocurred", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same as bttnWritePwd_Click but writes another password value, for the flash commands
        /// that follow.
        /// </summary>
        private void bttnWritePwd2_Click(object sender, RoutedEventArgs e) {
            if (lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdEnablePassword, 0x9C65) != Status.Ok) {
                MessageBox.Show("Error writing pwd: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Writes the save command to CmdExec and polls the result with the same six-read timeout
        /// as bttnDeleteRegMap2_Click, on the UI thread.
        /// </summary>
        private void bttnSaveRegMap_Click(object sender, RoutedEventArgs e) {
            if (lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdExec, 0x19D6) != Status.Ok) {
                MessageBox.Show("Error saving reg map: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int timeout = 5;
            LorvedorRegister flashCmdExecRegister;
            do {
                Thread.Sleep(300);
                if (lorvedorTofApi_.readRegister(LorvedorRegisterName.CmdExecResult, out flashCmdExecRegister) != Status.Ok) {
                    MessageBox.Show("Error saving reg map: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                } if (timeout-- <= 0) {
                    MessageBox.Show("Error saving reg map: timeout", "Timeout", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            } while (flashCmdExecRegister.rawValue == 0);

            // 1 means the register map reached flash; other nonzero results are shown raw.
            if (flashCmdExecRegister.rawValue == 0x01) {
                MessageBox.Show("Wrote reg map to flash successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            } else {
                MessageBox.Show("Error saving reg map: " + flashCmdExecRegister.rawValue, "Error ocurred", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Flash delete using a different command value from bttnDeleteRegMap2_Click; the polling
        /// and messages are the same.
        /// </summary>
        private void bttnDeleteRegMap_Click(object sender, RoutedEventArgs e) {
            if (lorvedorTofApi_.writeRegister(LorvedorRegisterName.CmdExec, 0x31F5) != Status.Ok) {
                MessageBox.Show("Error deleting reg map from flash: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // This uses the same polling as the other flash commands, but with a different command
            // value written to CmdExec.
            int timeout = 5;
            LorvedorRegister flashCmdExecRegister;
            do {
                Thread.Sleep(300);
                if (lorvedorTofApi_.readRegister(LorvedorRegisterName.CmdExecResult, out flashCmdExecRegister) != Status.Ok) {
                    MessageBox.Show("Error deleting reg map from flash: Connection issue", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                } if (timeout-- <= 0) {
                    MessageBox.Show("Error deleting reg map from flash: timeout", "Timeout", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            } while (flashCmdExecRegister.rawValue == 0);

            // Same result rule as the other flash commands: 1 is success, any other nonzero value
            // is reported.
            if (flashCmdExecRegister.rawValue == 0x01) {
                MessageBox.Show("Deleted reg map from flash successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            } else {
                MessageBox.Show("Error deleting reg map from flash: " + flashCmdExecRegister.rawValue, "Error ocurred", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only fills the filename box; bttnMatlabFileLoad_Click reads whatever path is in it then.
        /// </summary>
        private void bttnMatlabFileBrowse_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;

            if (openFileDialog.ShowDialog() == true) {
                tbMatlabFrameFilename.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Reads Mode0 first so that its other fields are written back unchanged, and flips only
        /// VideoMode.
        /// </summary>
        private void bttnToggleVideoMode_Click(object sender, RoutedEventArgs e) {
            LorvedorRegister ctrlReg;
            Status status = lorvedorTofApi_.readRegister(LorvedorRegisterName.Mode0, out ctrlReg);
            if (status != Status.Ok) {
                MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 1 - v swaps 0 and 1, so a VideoMode of 0 becomes 1 and 1 becomes 0.
            ctrlReg["VideoMode"] = 1 - (int) ctrlReg["VideoMode"];
            status = lorvedorTofApi_.writeRegister(ctrlReg);
            if (status != Status.Ok) {
                MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Sets SoftwareTrigger to 1 in Mode0 through a read-modify-write. Nothing here clears the
        /// bit again.
        /// </summary>
        private void bttnSoftwareTrigger_Click(object sender, RoutedEventArgs e) {
            LorvedorRegister ctrlReg;
            Status status = lorvedorTofApi_.readRegister(LorvedorRegisterName.Mode0, out ctrlReg);
            if (status != Status.Ok) {
                MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The register is read first so that the other Mode0 fields keep their current
            // values when it is written back.
            ctrlReg["SoftwareTrigger"] = 1;
            status = lorvedorTofApi_.writeRegister(ctrlReg);
            if (status != Status.Ok) {
                MessageBox.Show(status.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Writes a single value, 1.0, to CrkInit; a failure shows only "error".
        /// </summary>
        private void bttnCrkInit_Click(object sender, RoutedEventArgs e) {
            Status status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.CrkInit, new[] { 1.0 });
            if (status != Status.Ok) {
                MessageBox.Show("error");
            }
        }

        /// <summary>
        /// Drives the pan-tilt unit. The command number comes from the Tag of the clicked button,
        /// so several buttons can share this handler with different commands. All five inputs must
        /// parse as doubles before anything is written.
        /// </summary>
        private void bttnPanTiltMove_Click(object sender, RoutedEventArgs e) {
            double port, addr, command, panSpeed, tiltSpeed;
            if (!double.TryParse(tbPanTiltSerialPort.Text, out port)
                || !double.TryParse(tbPanTiltAddress.Text, out addr)
                || !double.TryParse((string) (sender as Button).Tag, out command)
                || !double.TryParse(tbPanTiltPanSpeed.Text, out panSpeed)
                || !double.TryParse(tbPanTiltTiltSpeed.Text, out tiltSpeed)) {
                MessageBox.Show("error");
                return;
            }

            // The serial port is written to PanTiltPortname before every command, so each move
            // first selects the port in the text box.
            Status status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTiltPortname, new[] { port });
            if (status != Status.Ok) {
                MessageBox.Show("error open");
                return;
            }

            // The four values go to PanTilt in a fixed order: address, command, pan speed, tilt
            // speed.
            status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTilt, new[] { addr, command, panSpeed, tiltSpeed });
            if (status != Status.Ok) {
                MessageBox.Show("error write");
                return;
            }
        }

        /// <summary>
        /// Moves to a preset. The same PanTilt layout is used as for a move, with the preset number
        /// in the pan-speed slot and 0 in the tilt slot.
        /// </summary>
        private void bttnPanTiltPreset_Click(object sender, RoutedEventArgs e) {
            double port, addr, command, preset;
            if (!double.TryParse(tbPanTiltSerialPort.Text, out port)
                || !double.TryParse(tbPanTiltAddress.Text, out addr)
                || !double.TryParse((string) (sender as Button).Tag, out command)
                || !double.TryParse(tbPanTiltPreset.Text, out preset)) {
                MessageBox.Show("error");
                return;
            }

            Status status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTiltPortname, new[] { port });
            if (status != Status.Ok) {
                MessageBox.Show("error open");
                return;
            }

            // The trailing 0 fills the fourth slot so the array has the same length as a move
            // command.
            status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTilt, new[] { addr, command, preset, 0 });
            if (status != Status.Ok) {
                MessageBox.Show("error write");
                return;
            }
        }

        /// <summary>
        /// Sends a fixed command, 81, to the unit at the given address with the two speed slots set
        /// to 0; no answer is read back here.
        /// </summary>
        private void bttnPanTiltQuery_Click(object sender, RoutedEventArgs e) {
            double port, addr;
            if (!double.TryParse(tbPanTiltSerialPort.Text, out port)
                || !double.TryParse(tbPanTiltAddress.Text, out addr)) {
                MessageBox.Show("error");
                return;
            }

            Status status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTiltPortname, new[] { port });
            if (status != Status.Ok) {
                MessageBox.Show("error open");
                return;
            }

            status = lorvedorTofApi_.writeRegister(LorvedorRegisterName.PanTilt, new[] { addr, 81, 0, 0 });
            if (status != Status.Ok) {
                MessageBox.Show("error write");
                return;
            }
        }

        /// <summary>
        /// Reads a text file with one pixel per line in the order z x y amplitude, separated by
        /// single spaces, and feeds the result as a 160 x 120 frame.
        /// </summary>
        private void bttnMatlabFileLoad_Click(object sender, RoutedEventArgs e) {
            string[] lines;
            try {
                lines = System.IO.File.ReadAllLines(tbMatlabFrameFilename.Text);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
                return;
            }

            // 19200 is 160 * 120, the size of the channels built below. A file with fewer lines
            // leaves the remaining pixels at 0.
            double[] x = new double[19200];
            double[] y = new double[19200];
            double[] z = new double[19200];
            double[] a = new double[19200];
            int curPixel = 0;
            try {
                foreach (string line in lines) {
                    // Splitting on one space means two spaces in a row give an empty field, which
                    // fails to parse and ends the load.
                    var splits = line.Split(' ');
                    // Values use a dot as decimal separator, whatever the current culture.
                    z[curPixel] = double.Parse(splits[0], System.Globalization.CultureInfo.InvariantCulture);
                    // x and y are stored negated, while z and amplitude keep their sign.
                    x[curPixel] = -double.Parse(splits[1], System.Globalization.CultureInfo.InvariantCulture);
                    y[curPixel] = -double.Parse(splits[2], System.Globalization.CultureInfo.InvariantCulture);
                    a[curPixel] = double.Parse(splits[3], System.Globalization.CultureInfo.InvariantCulture);
                    ++curPixel;
                }
            } catch (Exception ex) {
                // curPixel is the zero-based line that failed. A file with more than 19200 lines
                // fails at pixel 19200 with an index error.
                MessageBox.Show("Pixel " + curPixel + " " + ex.Message);
                return;
            }

            // Each channel gets the same 160 x 120 size as the arrays, whose index is x + 160 * y.
            var xChannel = new LorvedorChannel(null, ChannelId.X, 160, 120, Unit.Millimeter, 0, 0, x);
            var yChannel = new LorvedorChannel(null, ChannelId.Y, 160, 120, Unit.Millimeter, 0, 0, y);
            var zChannel = new LorvedorChannel(null, ChannelId.Z, 160, 120, Unit.Millimeter, 0, 0, z);
            var aChannel = new LorvedorChannel(null, ChannelId.Amplitude, 160, 120, Unit.Amplitude, 0, 0, a);

            // The frame has all-zero header fields and the current local time as its timestamp,
            // and goes to the API through feed like a captured frame.
            var fakeFrame = new LorvedorFrame(0, 0, 0, 0, 0, 0, 0, 0, 0, new LorvedorChannel[] { xChannel, yChannel, zChannel, aChannel }, DateTime.Now);
            lorvedorTofApi_.feed(fakeFrame);
        }

        private void bttnCalibFileBrowse_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;

            if (openFileDialog.ShowDialog() == true) {
                tbCalibFileFilename.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Loads a lens calibration binary and feeds it as an X/Y/Z frame in millimetres. Parse
        /// errors are shown inside parseLensCalibBinary, so a false result just returns.
        /// </summary>
        private void bttnCalibFileLoad_Click(object sender, RoutedEventArgs e) {
            byte[] file;
            try {
                file = System.IO.File.ReadAllBytes(tbCalibFileFilename.Text);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
                return;
            }

            ushort xRes, yRes, hwConf, lensId;
            double[,] valuesX, valuesY, valuesZ;

            if (!parseLensCalibBinary(file, out xRes, out yRes, out hwConf, out lensId, out valuesX, out valuesY, out valuesZ)) {
                return;
            }

            // Arrays are flattened row by row with index x + y * xRes; for xRes = 3, pixel (2, 1)
            // lands at 5.
            var xData = new double[xRes * yRes];
            for (int y = 0; y < yRes; ++y)
                for (int x = 0; x < xRes; ++x)
                    xData[x + y * xRes] = 1000.0 * -valuesY[x, y];
            var yData = new double[xRes * yRes];
            for (int y = 0; y < yRes; ++y)
                for (int x = 0; x < xRes; ++x)
                    yData[x + y * xRes] = 1000.0 * -valuesZ[x, y];
            var zData = new double[xRes * yRes];
            for (int y = 0; y < yRes; ++y)
                for (int x = 0; x < xRes; ++x)
                    zData[x + y * xRes] = 1000.0 * valuesX[x, y];

            // The channel size comes from the file header, not the fixed 160 x 120 used for the
            // text format.
            var xChannel = new LorvedorChannel(null, ChannelId.X, xRes, yRes, Unit.Millimeter, 0, 0, xData);
            var yChannel = new LorvedorChannel(null, ChannelId.Y, xRes, yRes, Unit.Millimeter, 0, 0, yData);
            var zChannel = new LorvedorChannel(null, ChannelId.Z, xRes, yRes, Unit.Millimeter, 0, 0, zData);

            // Unlike the text loader, the frame has no amplitude channel.
            var fakeFrame = new LorvedorFrame(0, 0, 0, 0, 0, 0, 0, 0, 0, new LorvedorChannel[] { xChannel, yChannel, zChannel }, DateTime.Now);
            lorvedorTofApi_.feed(fakeFrame);
        }

        private void bttnBltframeBrowse_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;

            if (openFileDialog.ShowDialog() == true) {
                tbBltframeFilename.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// deserializeFrame returns null when the file cannot be read as a frame, and then only
        /// "error" is shown.
        /// </summary>
        private void bttnBltframeLoad_Click(object sender, RoutedEventArgs e) {
            var frame = LorvedorFrame.deserializeFrame(tbBltframeFilename.Text, lorvedorTofApi_);
            if(frame != null)
                lorvedorTofApi_.feed(frame);
            else
                MessageBox.Show("error");
        }

        private void bttnBltstreamBrowse_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;

            if (openFileDialog.ShowDialog() == true) {
                tbBltstreamFilename.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Writes the API's current frame to the path in tbBltstreamFilename, together with the
        /// device type, pon and sequential number the API reports.
        /// </summary>
        private void bttnBltstream_Click(object sender, RoutedEventArgs e) {
            var frame = lorvedorTofApi_.getCurrentFrame();
            if(frame == null) {
                MessageBox.Show("no frame to save");
                return;
            }

            var status = frame.saveToBltstream(tbBltstreamFilename.Text, lorvedorTofApi_.deviceType, lorvedorTofApi_.pon, lorvedorTofApi_.sequentialNr);
            if(status != Status.Ok) {
                MessageBox.Show(status.ToString());
            }
        }

        /// <summary>
        /// Validates and decodes a lens calibration file. All header fields are little-endian
        /// 16-bit values: preamble at 0 and 2, version at 4, hwConf at 6, lensId at 8, xRes at 10,
        /// yRes at 12, bytes per pixel at 14 and divider at 16. Each pixel holds three signed
        /// 16-bit values from offset 50. Returns false after showing a message; the out values stay
        /// at 0 or null then.
        /// </summary>
        bool parseLensCalibBinary(byte[] file, out ushort xRes, out ushort yRes, out ushort hwConf, out ushort lensId, out double[,] valuesX, out double[,] valuesY, out double[,] valuesZ) {
            xRes = yRes = hwConf = lensId = 0;
            valuesX = valuesY = valuesZ = null;

            // Checked first, so the CRC and header reads below never index past a file shorter
            // than 50 bytes.
            if (file.Length < HEADER_SIZE) {
                MessageBox.Show("File one: shorter than its header");
                return false;
            }
            // The last four bytes of the file are its CRC-32, so the checksum covers everything
            // before them.
            byte[] data = new byte[file.Length - 4];
            Array.Copy(file, data, data.Length);
            CRCTool tool = new CRCTool();
            tool.Init(CRCTool.CRCCode.CRC_32);
            // The CRC is computed over data, the copy without the last four bytes, and compared
            // with those bytes read as a little-endian uint.
            uint calculatedCrc = (uint)tool.crctablefast(data);
            uint fileCrc = BitConverter.ToUInt32(file, file.Length - 4);
            // A mismatch only shows both values; parsing goes on.
            if (calculatedCrc != fileCrc) {
                MessageBox.Show("The crc at the end of the file is 0x" + fileCrc.ToString("x") + ", while 0x" + calculatedCrc.ToString("x") + " was expected");
            }

            if ((UInt16)((file[0]) | (file[1] << 8)) != PREAMBLE_1 || (UInt16)((file[2]) | (file[3] << 8)) != PREAMBLE_2) {
                MessageBox.Show("File one: invalid preamble");
                return false;
            }

            // Only header version 1 is accepted.
            if ((UInt16)((file[4]) | (file[5] << 8)) != 1) {
                MessageBox.Show("File one: invalid header version");
                return false;
            }

            hwConf = (UInt16)((file[6]) | (file[7] << 8));
            lensId = (UInt16)((file[8]) | (file[9] << 8));
            // The resolution read here sizes every array that follows.
            xRes = (UInt16)((file[10]) | (file[11] << 8));
            yRes = (UInt16)((file[12]) | (file[13] << 8));

            UInt16 bytesPerPixel = (UInt16)((file[14]) | (file[15] << 8));
            // Every pixel value is divided by this; a raw 300 with divider 100 gives 3.0.
            UInt16 divider = (UInt16)((file[16]) | (file[17] << 8));

            if (bytesPerPixel != 2) {
                MessageBox.Show("File one: " + bytesPerPixel + " bytes per pixel not supported. Only 2");
                return false;
            }
            // 6L makes the product a long, so a large xRes times yRes cannot overflow int. For 160
            // x 120 the file needs at least 50 + 115200 bytes.
            if (file.Length < HEADER_SIZE + 6L * xRes * yRes) {
                MessageBox.Show("File one: too short for " + xRes + " x " + yRes + " pixels");
                return false;
            }

            valuesX = new double[xRes, yRes];
            valuesY = new double[xRes, yRes];
            valuesZ = new double[xRes, yRes];
            int curIdx = HEADER_SIZE;
            for (int y = 0; y < yRes; ++y) {
                for (int x = 0; x < xRes; ++x) {
                    // The two bytes are combined little-endian and cast to Int16, so 0xFF 0xFF
                    // gives -1 rather than 65535 before the division.
                    valuesX[x, y] = ((Int16) ((file[curIdx]) | (file[curIdx + 1] << 8))) / (double) divider;
                    curIdx += 2;
                    valuesY[x, y] = ((Int16) ((file[curIdx]) | (file[curIdx + 1] << 8))) / (double) divider;
                    curIdx += 2;
                    valuesZ[x, y] = ((Int16) ((file[curIdx]) | (file[curIdx + 1] << 8))) / (double) divider;
                    curIdx += 2;
                }
            }

            return true;
        }

        /// <summary>
        /// Toggles the debug thread: the first click starts it, the next aborts it and clears
        /// gpThread.
        /// </summary>
        private void bttnStartGpDebug_Click(object sender, RoutedEventArgs e) {
            if (gpThread == null) {
                gpThread = new Thread(debugRunFunction);
                gpThread.Start();
            } else {
                gpThread.Abort();
                gpThread = null;
            }
        }
        /// <summary>
        /// Sleeps in one-second steps forever; it ends only when the thread is aborted here or in
        /// Window_Closing.
        /// </summary>
        private void debugRunFunction() {
            while(true) {
                System.Threading.Thread.Sleep(1000);
            }
        }

        private void bttnDistRefFrame_Click(object sender, RoutedEventArgs e) {
            // New frames are recognised by a change in their local timestamp.
            var currentFrame = lorvedorTofApi_.getCurrentFrame();
            if (currentFrame == null) {
                MessageBox.Show("no frame to average");
                return;
            }
            var lastTicksAvg = currentFrame.timeStampLocal.Ticks;
            List<LorvedorFrame> framesAvg = new List<LorvedorFrame>(200);
            // This busy-waits on the UI thread until 200 distinct frames arrive, polling every 2
            // ms. The window freezes meanwhile; when no new frame has come for 3 s, it gives up.
            while (framesAvg.Count < 200) {
                // Any frame whose timestamp differs from the last one counts, so 200 distinct
                // timestamps are needed.
                var nextFrame = lorvedorTofApi_.getCurrentFrame();
                if (nextFrame.timeStampLocal.Ticks != lastTicksAvg) {
                    framesAvg.Add(nextFrame);
                    lastTicksAvg = nextFrame.timeStampLocal.Ticks;
                } else if (DateTime.Now - nextFrame.timeStampLocal > TimeSpan.FromSeconds(3)) {
                    MessageBox.Show("The stream stopped after " + framesAvg.Count + " of 200 frames");
                    return;
                } Thread.Sleep(2);
            }
            // Averaging uses only the distance channel, so the saved reference frame holds
            // distance alone.
            framesAvg = LorvedorFrame.retain(framesAvg, ChannelId.Distance); // Keep distance channel only
            LorvedorFrame avgDist;
            LorvedorFrame medianDist;
            int[][] numSamples;
            // Only the average is saved below; the median and sample counts are not used.
            LorvedorFrame.getAverage(framesAvg, -1, out avgDist, out medianDist, out numSamples);

            // An open dialog with CheckFileExists off serves as a save dialog, so a new filename
            // can be typed in.
            var saveDialog = new Microsoft.Win32.OpenFileDialog();
            saveDialog.Filter = "Velbeza frame (*.bltframe)|*.bltframe";
            saveDialog.CheckFileExists = false;
            if(saveDialog.ShowDialog() == true) {
                avgDist.saveToBltframe(saveDialog.FileName);
            }
        }

        private void bttnRemovefilter_Click(object sender, RoutedEventArgs e) {
        }

        private void bttnAddfilter_Click(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Flips the API's calcPhaseAmplitude flag on each click.
        /// </summary>
        private void bttnToggleCalcPhaseAmplitude_Click(object sender, RoutedEventArgs e) {
            lorvedorTofApi_.calcPhaseAmplitude = !lorvedorTofApi_.calcPhaseAmplitude;
        }

        /// <summary>
        /// Acts as a toggle: with no intrinsics loaded it asks for a file and loads them; otherwise
        /// it clears intData. The file type is chosen from the lower-cased name: .bin containing
        /// geommodel, .bin containing lenscalib, or a name ending in json.
        /// </summary>
        private void bttnToggleCalcXYZ_Click(object sender, RoutedEventArgs e) {
            if(lorvedorTofApi_.intData == null) {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.CheckFileExists = true;
                if(openFileDialog.ShowDialog() == true) {
                    if(openFileDialog.FileName.ToLowerInvariant().EndsWith(".bin") && openFileDialog.FileName.ToLowerInvariant().Contains("geommodel")) {
                        // Read in the layout File.writeGeomModel writes; only the ToF intrinsics are used.
                        File.readGeomModel(null, openFileDialog.FileName, out IntrinsicData intDataTof, out _, out _, out _);
                        lorvedorTofApi_.intData = intDataTof;
                    } else if(openFileDialog.FileName.ToLowerInvariant().EndsWith(".bin") && openFileDialog.FileName.ToLowerInvariant().Contains("lenscalib")) {
                        ushort xRes, yRes, hwConf, lensId;
                        double[,] valuesX, valuesY, valuesZ;
                        // This branch decodes the same layout as parseLensCalibBinary but throws
                        // exceptions instead of showing messages; they are not caught in this
                        // method.
                        byte[] file = System.IO.File.ReadAllBytes(openFileDialog.FileName);

                        yRes = xRes = hwConf = lensId = 0;
                        valuesX = valuesY = valuesZ = null;

                        if ((UInt16)((file[0]) | (file[1] << 8)) != PREAMBLE_1 || (UInt16)((file[2]) | (file[3] << 8)) != PREAMBLE_2) {
                            throw new Exception("File one: invalid preamble");
                        }

                        if ((UInt16)((file[4]) | (file[5] << 8)) != 1) {
                            throw new Exception("File one: invalid header version");
                        }

                        hwConf = (UInt16)((file[6]) | (file[7] << 8));
                        lensId = (UInt16)((file[8]) | (file[9] << 8));
                        xRes = (UInt16)((file[10]) | (file[11] << 8));
                        yRes = (UInt16)((file[12]) | (file[13] << 8));

                        UInt16 bytesPerPixel = (UInt16)((file[14]) | (file[15] << 8));
                        UInt16 divider = (UInt16)((file[16]) | (file[17] << 8));

                        if (bytesPerPixel != 2) {
                            throw new Exception("File one: only 2 bytes per pixel supported");
                        }

                        valuesX = new double[xRes, yRes];
                        valuesY = new double[xRes, yRes];
                        valuesZ = new double[xRes, yRes];

                        int curIdx = HEADER_SIZE;
                        for (int y = 0; y < yRes; ++y) {
                            for (int x = 0; x < xRes; ++x) {
                                valuesX[x, y] = ((Int16)((file[curIdx]) | (file[curIdx + 1] << 8))) / (double)divider;
                                curIdx += 2;
                                valuesY[x, y] = ((Int16)((file[curIdx]) | (file[curIdx + 1] << 8))) / (double)divider;
                                curIdx += 2;
                                valuesZ[x, y] = ((Int16)((file[curIdx]) | (file[curIdx + 1] << 8))) / (double)divider;
                                curIdx += 2;
                            }
                        }

                        var transform = MessageBox.Show("Should I transform from camera coorsys to BTA coorsys?", "transform?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes ? true : false;
                        // The outer list runs over x columns and each inner list over y, so
                        // valuesView[i][j] is pixel (i, j).
                        var valuesView = new List<ReadOnlyCollection<Emgu.CV.Structure.MCvPoint3D64f>>(xRes);
                        for(int i = 0; i < xRes; ++i) {
                            var list = new List<Emgu.CV.Structure.MCvPoint3D64f>(yRes);
                            for(int j = 0; j < yRes; ++j) {
                                if (transform) {
                                    // Yes applies the same axis remap as bttnCalibFileLoad_Click,
                                    // (-Y, -Z, X), but without the factor 1000.
                                    list.Add(new Emgu.CV.Structure.MCvPoint3D64f(-valuesY[i, j], -valuesZ[i, j], valuesX[i, j]));
                                } else {
                                    list.Add(new Emgu.CV.Structure.MCvPoint3D64f(valuesX[i, j], valuesY[i, j], valuesZ[i, j]));
                                }
                            }
                            valuesView.Add(list.AsReadOnly());
                        }
                        lorvedorTofApi_.intData = new IntrinsicData(valuesView.AsReadOnly());
                    } else if(openFileDialog.FileName.ToLowerInvariant().EndsWith("json")) {
                        var jsonString = System.IO.File.ReadAllText(openFileDialog.FileName);
                        // The JSON is deserialised straight into IntrinsicData with Json.NET
                        // defaults.
                        lorvedorTofApi_.intData = JsonConvert.DeserializeObject<IntrinsicData>(jsonString);
                    } else {
                        // An unrecognised file leaves intData null, so the next click asks again.
                        MessageBox.Show("file type not recognized!!!");
                    }
                }
            } else {
                lorvedorTofApi_.intData = null;
            }
        }
        /// <summary>
        /// Enter in the preset box calls the preset handler with bttnPanTiltGoToPreset as sender,
        /// so that button's Tag supplies the command; the null event arguments are not used there.
        /// </summary>
        private void tbPanTiltPreset_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter || e.Key == Key.Return) {
                bttnPanTiltPreset_Click(bttnPanTiltGoToPreset, null);
            }
        }

        /// <summary>
        /// Flips the API's alignWhiteWall flag on each click.
        /// </summary>
        private void bttnAlignWhiteWall_Click(object sender, RoutedEventArgs e) {
            lorvedorTofApi_.alignWhiteWall = !lorvedorTofApi_.alignWhiteWall;
        }

        /// <summary>
        /// Shows an orientation in degrees on the button itself, taken from chessboard corners
        /// found in the current frame's amplitude image. When no corners are found the button text
        /// stays as it was.
        /// </summary>
        private void bttnPanTiltQueryDeg_Click(object sender, RoutedEventArgs e) {
            var frame = lorvedorTofApi_.getCurrentFrame();
            if(frame == null) {
                MessageBox.Show("no frame to query");
                return;
            }
            // The frame is trimmed to amplitude, so channels[0] is the amplitude image.
            frame = frame.retain(ChannelId.Amplitude);
            var chan = frame.channels[0];
            // The same 5 and 4 are passed to both calls below.
            var corners = Cv.findChessBoardCorners(chan, 5, 4);
            if(corners!=null) {
                var orientation = Cv.getChessboardOrientation(corners, 5, 4);
               bttnPanTiltQueryDeg.Content = orientation + "°";
            }
        }

        private void button_Click(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Asks for a new PON, prefilled with the current one, and writes its first two parts to
        /// the device. The change only lasts once the factory config is saved, which the final
        /// message asks for.
        /// </summary>
        private void bttnFlashPon_Click(object sender, RoutedEventArgs e) {
            var inputDialog = new InputStringDialog("Insert new PON", lorvedorTofApi_.pon);
            // Value is the dialog's result; true means it was confirmed.
            if (inputDialog.ShowDialog().Value) {
                var answer = inputDialog.answer;
                // The PON must split into exactly three parts on '-', the first two numeric. Only
                // the first two are written.
                var str = answer.Split('-');
                // For example, "123-456-7" passes and writes 123 and 456; "123-456" or "abc-456-7"
                // is rejected.
                if (str.Length != 3 || !ulong.TryParse(str[0], out ulong part1) || !ulong.TryParse(str[1], out ulong part2)) {
                    MessageBox.Show("Not a valid PON: " + answer);
                    return;
                }

                // The password is written to register 34 again before each part is written. The
                // first failing write stops and is shown.
                Status status = lorvedorTofApi_.writeRegister(34, 0x5E21);
                if (status == Status.Ok) status = lorvedorTofApi_.writeRegister("ArticleNrPart1", part1);
                if (status == Status.Ok) status = lorvedorTofApi_.writeRegister(34, 0x5E21);
                if (status == Status.Ok) status = lorvedorTofApi_.writeRegister("ArticleNrPart2", part2);
                if (status != Status.Ok) {
                    MessageBox.Show(status.ToString());
                    return;
                }

                // Nothing is saved here; the save is left to bttnSaveFactoryRegisters_Click.
                MessageBox.Show("Now save factory config");
            }
        }
    }
}
