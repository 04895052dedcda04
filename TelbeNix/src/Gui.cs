/*
 * Builds and tears down the worker window's controls: user input rows, job executor buttons,
 * trigger buttons, visualizer windows and an in-window message panel. Each input control writes
 * its trimmed value into bww.extrasInputGui_ under the Extras.Key kept in its Tag, so that map
 * holds the current form values. Trigger presses are stored in one static field that the first
 * press claims and clearTriggerPressed releases. Most UI work is queued through bww.Dispatcher;
 * getQrCode, showMessage and the hotkey check use blocking Invoke and expect the caller to wait.
 * Hotkeys are checked against the reserved keys and against existing buttons before any executor
 * or trigger is created.
 */
using JalveTia;
using NorneRex;
using WindowInterface = NorneRex.WindowInterface;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelbeNix {
    internal static class Gui {
        /// <summary>
        /// Reserved keys for the message panel; isHotkeyAndKeyFree rejects them for executors and
        /// triggers, and hotkeyOk shares Return with hotkeyYes, so it is covered by that check.
        /// </summary>
        internal const Key hotkeyCancel = Key.Escape;
        internal const Key hotkeyNo = Key.Back;
        internal const Key hotkeyYes = Key.Return;
        internal const Key hotkeyOk = Key.Return;

        /// <summary>
        /// Runs a modal QR scan window on the UI thread and blocks the caller until it returns,
        /// then logs and returns the scanned text.
        /// </summary>
        internal static string getQrCode(BatchWorkerWindow bww, string description, Func<string, bool> comparator) {
            Log.beginAction(bww, "QR code scan (" + description + ")");
            string qrCode = null;
            bww.Dispatcher.Invoke(() => {
                // Keep-focus is switched off while the scan window is open and set back to its
                // earlier state afterwards.
                bool value = bww.cbKeepFocus.IsChecked.Value;
                bww.cbKeepFocus.IsChecked = false;
                QrScanWindow qrScanWindow = new QrScanWindow(description, comparator);
                qrCode = qrScanWindow.start();
                bww.cbKeepFocus.IsChecked = value;
            });
            // A null result is passed to Check.notNull with an error message before the code is
            // logged and returned.
            Check.notNull(bww, qrCode, "Error while scanning QR code");
            Log.appendResult(bww, qrCode);
            return qrCode;
        }

        /// <summary>
        /// Adds a plain caption row to the input stack; it binds no Extras key.
        /// </summary>
        internal static void addLabel(BatchWorkerWindow bww, string text) {
            Label lb = new Label() { Content = text, Margin = new Thickness(10, 0, 10, 0), Height = 26 };
            bww.stackUserInputs.Children.Add(lb);
        }

        /// <summary>
        /// Adds a label and text box sharing one grid cell; the box's left margin of 220 leaves
        /// room for the label on its left.
        /// </summary>
        internal static void addTextBox(BatchWorkerWindow bww, Extras.Key key, string description, string defaultText = null) {
            Label lb = new Label();
            lb.Content = description;
            lb.HorizontalAlignment = HorizontalAlignment.Left;
            lb.Height = 26;

            TextBox textBox = new TextBox();
            textBox.TextAlignment = TextAlignment.Right;
            textBox.Margin = new Thickness(220, 0, 0, 0);
            textBox.Height = 24;
            textBox.Tag = key;
            // Keeps extrasInputGui_ in step with the box: trimmed empty text removes the key, so
            // the map never holds an empty value from this control.
            textBox.TextChanged += (sender, e) => {
                Extras.Key key_ = (Extras.Key)((TextBox)sender).Tag;
                string text = ((TextBox)sender).Text.Trim();
                if (string.IsNullOrEmpty(text))
                    bww.extrasInputGui_.remove(key_);
                else
                    bww.extrasInputGui_.set(key_, text);
            };

            // The default is set after the handler is attached, so TextChanged fires and the
            // default is already stored before the user types.
            if (defaultText != null)
                textBox.Text = defaultText;

            Grid grid = new Grid();
            grid.Margin = new Thickness(10, 5, 10, 5);
            grid.Children.Add(lb);
            grid.Children.Add(textBox);
            bww.stackUserInputs.Children.Add(grid);
        }

        /// <summary>
        /// Creates a large button whose Executor runs execute and cleanup; the hotkey is checked
        /// against existing buttons first, and a clash throws before anything is queued.
        /// </summary>
        internal static void addExecutor(BatchWorkerWindow bww, string text, Key hotkey, Action<BatchWorkerWindow> execute, Action<BatchWorkerWindow, Exception> cleanup = null) {
            isHotkeyAndKeyFree(bww, hotkey, (Extras.Key)(-1));

            bww.Dispatcher.BeginInvoke(new Action(() => {
                Button button = new Button();
                Executor jobExecutor = new Executor(bww, button, execute, cleanup, text, hotkey);
                // The hotkey suffix is only shown if the window is active when the button is
                // built, e.g. "Start [F5]"; Key.None never gets a suffix.
                bool keyboard = Window.GetWindow(bww.stackJobExecutors).IsActive;
                if (keyboard)
                    button.Content = text + (hotkey == Key.None ? "" : " [" + hotkey + "]");
                else
                    button.Content = text;
                button.Margin = new Thickness(0, 6, 0, 6);
                button.Height = 40;
                button.FontSize = 22;
                // Not focusable, so a click does not take keyboard focus and the window keeps
                // receiving hotkeys.
                button.Focusable = false;
                button.Click += (o, e) => jobExecutor.onClick();

                bww.stackJobExecutors.Children.Add(button);
                // The Executor is kept in Tag so removeAllJobExecutors and isHotkeyAndKeyFree can
                // reach it from the button.
                button.Tag = jobExecutor;
            }));
        }

        /// <summary>
        /// Must run on the UI thread since it touches the stack directly; each Executor drops its
        /// hotkey before the buttons are cleared.
        /// </summary>
        internal static void removeAllJobExecutors(BatchWorkerWindow bww) {
            foreach (Button button in bww.stackJobExecutors.Children) {
                Executor jobExecutor = (Executor)button.Tag;
                jobExecutor.removeHotkey();
            }
            bww.stackJobExecutors.Children.Clear();
            // Re-enables the stack so executors added next are clickable.
            bww.stackJobExecutors.IsEnabled = true;
        }

        /// <summary>
        /// Adds a path row: label on top, text box 26 pixels below it, and a Browse button aligned
        /// to the right of the label row.
        /// </summary>
        internal static void addFilenameInput(BatchWorkerWindow bww, Extras.Key key, string description, string filter, string defaultFilename = null) {
            Label lb = new Label();
            lb.Content = description;
            lb.HorizontalAlignment = HorizontalAlignment.Left;
            lb.VerticalAlignment = VerticalAlignment.Top;
            lb.Height = 26;

            TextBox textBox = new TextBox();
            textBox.TextAlignment = TextAlignment.Right;
            textBox.Tag = key;
            ToolTipService.SetShowOnDisabled(textBox, true);
            textBox.Margin = new Thickness(0, 26, 0, 0);
            textBox.Height = 24;
            // A non-empty path to a missing file turns red and removes the key; empty text or an
            // existing file stores the trimmed text, so an empty box stores "" rather than
            // removing the key.
            textBox.TextChanged += (sender, e) => {
                TextBox textBox_ = (TextBox)sender;
                string text = textBox_.Text.Trim();
                Extras.Key key_ = (Extras.Key)textBox_.Tag;
                // The tooltip repeats the full path, and SetShowOnDisabled above keeps it visible
                // even when the box is disabled.
                textBox_.ToolTip = text;
                if (text != "" && !System.IO.File.Exists(text)) {
                    textBox_.Foreground = Brushes.Red;
                    bww.extrasInputGui_.remove(key_);
                }
                else {
                    bww.extrasInputGui_.set(key_, text);
                    textBox_.Foreground = Brushes.Black;
                }
            };

            if (defaultFilename != null) 
                textBox.Text = defaultFilename;

            Button button = new Button();
            button.Content = "Browse";
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Width = 70;
            button.Height = 24;
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.Tag = textBox;
            button.Focusable = false;
            button.Click += (sender, args) => {
                TextBox textBox_ = (TextBox)((Button)sender).Tag;
                OpenFileDialog dlg = new OpenFileDialog {
                    Filter = filter,
                    CheckFileExists = true
                };
                // The dialog opens in the folder of the current text when that folder exists, e.g.
                // "C:\data\a.bin" gives "C:\data"; text without a backslash leaves the dialog's
                // own default.
                if (textBox_.Text.Contains("\\") && Directory.Exists(textBox_.Text.Substring(0, textBox_.Text.LastIndexOf("\\"))))
                    dlg.InitialDirectory = textBox_.Text.Substring(0, textBox_.Text.LastIndexOf("\\"));
                bool? result = dlg.ShowDialog();
                // Only a confirmed choice replaces the text, which then runs the TextChanged check
                // above.
                if (result == true)
                    textBox_.Text = dlg.FileName;
            };

            Grid grid = new Grid();
            grid.Margin = new Thickness(10, 5, 10, 5);
            grid.Children.Add(lb);
            grid.Children.Add(textBox);
            grid.Children.Add(button);
            bww.stackUserInputs.Children.Add(grid);
        }

        /// <summary>
        /// Adds a label and a drop-down whose selected item is stored under key; editable plus
        /// read-only shows the selected text without allowing typing.
        /// </summary>
        internal static void addComboBox(BatchWorkerWindow bww, Extras.Key key, string description, string[] items, int defaultItem) {
            Label lb = new Label();
            lb.Content = description;
            lb.HorizontalAlignment = HorizontalAlignment.Left;
            lb.Height = 26;

            ComboBox comboBox = new ComboBox();
            comboBox.HorizontalContentAlignment = HorizontalAlignment.Right;
            comboBox.IsEditable = true;
            comboBox.Focusable = false;
            comboBox.IsReadOnly = true;
            comboBox.Margin = new Thickness(220, 0, 0, 0);
            comboBox.Height = 24;
            comboBox.Tag = key;
            foreach (string item in items)
                comboBox.Items.Add(item);
            comboBox.SelectionChanged += (sender, e) => {
                Extras.Key key_ = (Extras.Key)((ComboBox)sender).Tag;
                // Reads SelectedItem, and trimmed empty text removes the key in the same way as
                // the text box.
                string text = ((ComboBox)sender).SelectedItem.ToString().Trim();
                if (string.IsNullOrEmpty(text))
                    bww.extrasInputGui_.remove(key_);
                else
                    bww.extrasInputGui_.set(key_, text);
            };

            // The default index is applied only when in range, so -1 or a too-large index leaves
            // nothing selected and nothing stored.
            if (defaultItem >= 0 && defaultItem < comboBox.Items.Count)
                comboBox.SelectedIndex = defaultItem;

            Grid grid = new Grid();
            grid.Margin = new Thickness(10, 5, 10, 5);
            grid.Children.Add(lb);
            grid.Children.Add(comboBox);
            bww.stackUserInputs.Children.Add(grid);
        }

        /// <summary>
        /// Adds a trigger button and a window-level key binding; both the click and the hotkey call
        /// setTrigger with key.
        /// </summary>
        internal static void addTrigger(BatchWorkerWindow bww, string text, Key hotkey, Extras.Key key) {
            // Passes the sentinel -1 as key, so only the hotkey is checked and a second trigger
            // with the same key is not rejected here.
            isHotkeyAndKeyFree(bww, hotkey, (Extras.Key)(-1));

            bww.Dispatcher.BeginInvoke(new Action(() => {
                Button button = new Button();
                if (Window.GetWindow(bww.stackTriggers).IsActive)
                    button.Content = text + " [" + hotkey + "]";
                else
                    button.Content = text;
                button.Margin = new Thickness(10, 6, 10, 6);
                button.Height = 40;
                button.FontSize = 20;
                button.Focusable = false;
                button.Click += (o, e) => setTrigger(bww, key);

                bww.stackTriggers.Children.Add(button);
                // The trigger stack is made visible once it holds a button.
                bww.stackTriggers.Visibility = Visibility.Visible;

                // The Trigger object keeps the command and binding so removeTrigger and
                // removeAllTriggers can unhook the hotkey later.
                Trigger trigger = new Trigger();
                trigger.key = key;
                trigger.description = text;
                trigger.hotkey = hotkey;
                trigger.routedCommand = new RoutedCommand();
                trigger.routedCommand.InputGestures.Add(new KeyGesture(hotkey));
                trigger.commandBinding = new CommandBinding(trigger.routedCommand, (sender, e) => { setTrigger(bww, key); });
                bww.CommandBindings.Add(trigger.commandBinding);
                button.Tag = trigger;
            }));
        }

        /// <summary>
        /// Visualizer windows opened by showVisualizer; the list is changed on the UI thread.
        /// </summary>
        private static List<Window> windows_ = new List<Window>(); 
        /// <summary>
        /// -1 means no trigger has been pressed since the last clearTriggerPressed.
        /// </summary>
        private static Extras.Key triggerPressed_ = (Extras.Key)(-1);
        internal static Extras.Key triggerPressed { get { return triggerPressed_; } }

        /// <summary>
        /// Only the first press counts: later presses return at once until clearTriggerPressed
        /// resets the sentinel, and the stack is greyed out to show this.
        /// </summary>
        private static void setTrigger(BatchWorkerWindow bww, Extras.Key key) {
            if (triggerPressed_ != (Extras.Key)(-1))
                return;
            Log.comment(bww, "User pressed trigger " + key);
            bww.Dispatcher.BeginInvoke(new Action(() => bww.stackTriggers.IsEnabled = false));
            triggerPressed_ = key;
        }

        /// <summary>
        /// Resets the pressed trigger and re-enables the trigger buttons for the next press.
        /// </summary>
        internal static void clearTriggerPressed(BatchWorkerWindow bww) {
            triggerPressed_ = (Extras.Key)(-1);
            bww.Dispatcher.BeginInvoke(new Action(() => bww.stackTriggers.IsEnabled = true));
        }

        /// <summary>
        /// Removes the first trigger with key, taking out its binding and gestures so its hotkey
        /// stops firing; an unknown key changes nothing.
        /// </summary>
        internal static void removeTrigger(BatchWorkerWindow bww, Extras.Key key) {
            bww.Dispatcher.BeginInvoke(new Action(() => {
                Button buttonRemoved = null;
                foreach (Button button in bww.stackTriggers.Children) {
                    Trigger trigger = (Trigger)button.Tag;
                    if (trigger.key == key) {
                        buttonRemoved = button;
                        break;
                    }
                }
                if (buttonRemoved != null) {
                    Trigger trigger = (Trigger)buttonRemoved.Tag;
                    bww.CommandBindings.Remove(trigger.commandBinding);
                    trigger.routedCommand.InputGestures.Clear();
                    bww.stackTriggers.Children.Remove(buttonRemoved);
                }
            }));
        }

        /// <summary>
        /// The pressed state is reset before the buttons go, so a stale key is not left in
        /// triggerPressed.
        /// </summary>
        internal static void removeAllTriggers(BatchWorkerWindow bww) {
            clearTriggerPressed(bww);
            bww.Dispatcher.BeginInvoke(new Action(() => {
                foreach (Button button in bww.stackTriggers.Children) {
                    Trigger trigger = (Trigger)button.Tag;
                    bww.CommandBindings.Remove(trigger.commandBinding);
                    trigger.routedCommand.InputGestures.Clear();
                }
                bww.stackTriggers.Children.Clear();
            }));
        }

        /// <summary>
        /// Fills any missing visualizer settings in extras, then opens the window on the UI thread
        /// and returns it once it is shown.
        /// </summary>
        internal static Window showVisualizer(BatchWorkerWindow bww, ILorvedorTofApi lorvedorTofApi, Extras extras) {
            // Dummy values
            if (!extras.containsKey(Extras.Key.ProgramMode))
                extras.set(Extras.Key.ProgramMode, bww.programMode_);
            // Each group is filled only when its first key is missing, so a caller that sets e.g.
            // trigger keeps its own delay, coadding, exposure and integration time.
            if (!extras.containsKey(Extras.Key.trigger)) {
                extras.set(Extras.Key.trigger, "0");
                extras.set(Extras.Key.triggerDelay, Config.d(Extras.Key.defaultTriggerDelay, bww));
                extras.set(Extras.Key.coadding, Config.d(Extras.Key.defaultCoadding, bww));
                extras.set(Extras.Key.exposure, Config.d(Extras.Key.defaultExposure, bww));
                extras.set(Extras.Key.integrationTime, Config.d(Extras.Key.defaultIntegrationTime, bww));
            }
            if (!extras.containsKey(Extras.Key.origDataMode)) {
                extras.set(Extras.Key.origDataMode, "ViewPixels");
                extras.set(Extras.Key.distalFilter, "");
                extras.set(Extras.Key.imageFilter, "0");
                extras.set(Extras.Key.colorPalette, LorvedorColorPalette.Interpolation);
                extras.set(Extras.Key.colorPaletteFilename, "default");
                extras.set(Extras.Key.ColorMapAdaption, ColorMapAdaption.Linear);
                extras.set(Extras.Key.colorMapAutoColor, "false");
            }
            if (!extras.containsKey(Extras.Key.origMinZ)) {
                extras.set(Extras.Key.origMinZ, "-1");
                extras.set(Extras.Key.origMaxZ, "-1");
                extras.set(Extras.Key.origMinAmpl, "-1");
                extras.set(Extras.Key.origMaxAmpl, "-1");
            }
            if (!extras.containsKey(Extras.Key.origFilename))
                extras.set(Extras.Key.origFilename, "");
            if (!extras.containsKey(Extras.Key.txCurrents))
                extras.set(Extras.Key.txCurrents, "");

            LorvedorTofVisualizerWindow lorvedorTofVisualizerWindow = null;
            // Invoke blocks until the window is created, so the returned reference is set when
            // this method returns.
            bww.Dispatcher.Invoke(() => {
                lorvedorTofVisualizerWindow = new LorvedorTofVisualizerWindow(lorvedorTofApi, extras);
                lorvedorTofVisualizerWindow.Show();
                lorvedorTofVisualizerWindow.Activate();
                // The window is added to the list inside Invoke, on the UI thread.
                // closeWindow and closeAllWindows change this list on the UI thread as well.
                windows_.Add(lorvedorTofVisualizerWindow);
            });
            return lorvedorTofVisualizerWindow;
        }

        /// <summary>
        /// Queued and not awaited: the window may still be open when this returns.
        /// </summary>
        internal static void closeWindow(BatchWorkerWindow bww, Window window) {
            bww.Dispatcher.BeginInvoke(new Action(() => {
                window.Close();
                windows_.Remove(window);
            }));
        }

        internal static void closeAllWindows(BatchWorkerWindow bww) {
            bww.Dispatcher.BeginInvoke(new Action(() => {
                foreach (Window window in windows_)
                    window.Close();
                windows_.Clear();
            }));
        }


        /// <summary>
        /// Pushes the mode to every open visualizer; each window must implement WindowInterface or
        /// the cast throws.
        /// </summary>
        internal static void setProgramMode(ProgramMode programMode) {
            foreach (Window window in windows_)
                ((WindowInterface)window).setProgramMode(programMode);
        }

        /// <summary>
        /// Shows a message in the window's own message panel and blocks the calling thread until
        /// OK, Yes or No is chosen by click or hotkey.
        /// </summary>
        internal static MessageBoxResult showMessage(BatchWorkerWindow bww, string msg, MessageBoxButton buttons = MessageBoxButton.OK) {
            Log.beginAction(bww, "Message box: " + msg.Replace(Environment.NewLine, " <br> "));
            // Only OK and YesNo layouts exist, so the Cancel variants are reduced to them and
            // Cancel can only be returned if no handler ran.
            if (buttons == MessageBoxButton.OKCancel)
                buttons = MessageBoxButton.OK;
            if (buttons == MessageBoxButton.YesNoCancel)
                buttons = MessageBoxButton.YesNo;

            bool done = false;
            MessageBoxResult res = MessageBoxResult.Cancel;

            // The handlers only set res and done; the waiting thread reads them after the loop.
            RoutedEventHandler bttnNo_Click = new RoutedEventHandler((a, b) => {
                res = MessageBoxResult.No;
                done = true;
            });
            RoutedEventHandler bttnYes_Click = new RoutedEventHandler((a, b) => {
                res = MessageBoxResult.Yes;
                done = true;
            });
            RoutedEventHandler bttnOk_Click = new RoutedEventHandler((a, b) => {
                res = MessageBoxResult.OK;
                done = true;
            });

            // pre
            Visibility statusVisibility = Visibility.Collapsed;
            RoutedCommand routedCommandNo = new RoutedCommand();
            CommandBinding commandBindingNo = null;
            RoutedCommand routedCommandYes = new RoutedCommand();
            CommandBinding commandBindingYes = null;
            RoutedCommand routedCommandOk = new RoutedCommand();
            CommandBinding commandBindingOk = null;

            // The status label and triggers are hidden while the panel is open, and the old status
            // visibility is kept to restore afterwards.
            bww.Dispatcher.Invoke(() => {
                statusVisibility = bww.lbStatus.Visibility;
                bww.lbStatus.Visibility = Visibility.Hidden;
                bww.stackTriggers.Visibility = Visibility.Hidden;
                bww.tbMessage.Text = msg;
                switch (buttons) {
                    case MessageBoxButton.OK:
                        bww.imgExclamation.Visibility = Visibility.Visible;
                        bww.bttnNo.Visibility = Visibility.Hidden;
                        bww.bttnYes.Visibility = Visibility.Hidden;
                        bww.bttnOk.Visibility = Visibility.Visible;
                        // The Click handlers and key bindings are added here and removed in the
                        // post step, so repeated calls do not stack handlers on the shared
                        // buttons.
                        bww.bttnOk.Click += bttnOk_Click;
                        routedCommandOk.InputGestures.Add(new KeyGesture(hotkeyOk));
                        commandBindingOk = new CommandBinding(routedCommandOk, (a, b) => bttnOk_Click(null, null));
                        bww.CommandBindings.Add(commandBindingOk);
                        break;
                    case MessageBoxButton.YesNo:
                        bww.imgQuestion.Visibility = Visibility.Visible;
                        bww.bttnNo.Visibility = Visibility.Visible;
                        bww.bttnYes.Visibility = Visibility.Visible;
                        bww.bttnOk.Visibility = Visibility.Hidden;
                        bww.bttnNo.Click += bttnNo_Click;
                        bww.bttnYes.Click += bttnYes_Click;
                        routedCommandNo.InputGestures.Add(new KeyGesture(hotkeyNo));
                        commandBindingNo = new CommandBinding(routedCommandNo, (a, b) => bttnNo_Click(null, null));
                        bww.CommandBindings.Add(commandBindingNo);
                        routedCommandYes.InputGestures.Add(new KeyGesture(hotkeyYes));
                        commandBindingYes = new CommandBinding(routedCommandYes, (a, b) => bttnYes_Click(null, null));
                        bww.CommandBindings.Add(commandBindingYes);
                        break;
                }
                bww.gridMessage.Visibility = Visibility.Visible;
            });
            // A sound plays once the panel is shown.
            Utils.play(TelbeNix.Properties.Resources.flootsh);

            // execute          
            DateTime startTime = DateTime.Now;
            // The handlers run on the UI thread while this thread polls every 250 ms, so the
            // answer is seen within about a quarter second.
            while (!done)
                Thread.Sleep(250);

            // post
            Log.appendResult(bww, "User pressed " + res + " (" + DateTime.Now.Subtract(startTime).roundSec().ToString("g") + ")");

            // Undoes every change from the pre step; the bindings of the layout not shown stay
            // null.
            bww.Dispatcher.Invoke(() => {
                bww.imgQuestion.Visibility = Visibility.Hidden;
                bww.imgExclamation.Visibility = Visibility.Hidden;
                bww.bttnNo.Click -= bttnNo_Click;
                bww.bttnYes.Click -= bttnYes_Click;
                bww.bttnOk.Click -= bttnOk_Click;
                bww.CommandBindings.Remove(commandBindingNo);
                bww.CommandBindings.Remove(commandBindingYes);
                bww.CommandBindings.Remove(commandBindingOk);
                routedCommandNo.InputGestures.Clear();
                routedCommandYes.InputGestures.Clear();
                routedCommandOk.InputGestures.Clear();
                bww.gridMessage.Visibility = Visibility.Hidden;
                bww.lbStatus.Visibility = statusVisibility;
                bww.stackTriggers.Visibility = Visibility.Visible;
            });
            return res;
        }

        /// <summary>
        /// Updates the status label only when the text or its visibility would change, so repeated
        /// identical calls neither log nor redraw.
        /// </summary>
        internal static void setStatus(BatchWorkerWindow bww, string status = "", LogEn logEn = LogEn.On) {
            bww.Dispatcher.Invoke(() => {
                if (bww.tbStatus.Text != status || bww.lbStatus.Visibility != Visibility.Visible) {
                    // Blank or whitespace status hides the label but keeps the old text.
                    if (string.IsNullOrWhiteSpace(status)) {
                        bww.lbStatus.Visibility = Visibility.Hidden;
                    }
                    else {
                        // With LogEn.On, the new status is logged with line breaks replaced by "
                        // <br> ".
                        if (logEn == LogEn.On)
                            Log.comment(bww, "Status: " + status.Replace(Environment.NewLine, " <br> "));
                        bww.tbStatus.Text = status;
                        bww.lbStatus.Visibility = Visibility.Visible;
                    }
                }
            });
        }

        /// <summary>
        /// Throws if hotkey is reserved or already used by an executor or trigger, or if key
        /// (unless -1) is already used by a trigger.
        /// </summary>
        private static void isHotkeyAndKeyFree(BatchWorkerWindow bww, Key hotkey, Extras.Key key) {
            if (hotkey == hotkeyCancel || hotkey == hotkeyYes || hotkey == hotkeyNo)
                throw new Exception("Cannot use hotkey " + hotkey + ". Is reserved");

            // Walks both stacks in step by index, reading one child of each per Invoke, and stops
            // when both are past their end.
            for (int i = 0; true; ++i) {
                Executor jobExecutorTemp = null;
                Trigger triggerTemp = null;
                bww.Dispatcher.Invoke(() => {
                    if (i < bww.stackTriggers.Children.Count) {
                        Button button = (Button)bww.stackTriggers.Children[i];
                        triggerTemp = (Trigger)button.Tag;
                    }
                    if (i < bww.stackJobExecutors.Children.Count) {
                        Button button = (Button)bww.stackJobExecutors.Children[i];
                        jobExecutorTemp = (Executor)button.Tag;
                    }
                });
                if (jobExecutorTemp == null && triggerTemp == null)
                    break;
                if (jobExecutorTemp != null) {
                    // Key.None is never a clash between executors, so several executors may have
                    // no hotkey.
                    if (hotkey != Key.None && jobExecutorTemp.hotkey == hotkey)
                        throw new Exception("A job execute button with hotkey " + hotkey + " already exists");
                }
                if (triggerTemp != null) {
                    if (triggerTemp.hotkey == hotkey)
                        throw new Exception("A trigger with hotkey " + hotkey + " already exists");
                    if (key != (Extras.Key)(-1) && triggerTemp.key == key)
                        throw new Exception("A trigger with key " + key + " already exists");
                }
            }
        }
    }
}
