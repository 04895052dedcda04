/*
 * Hosts a WPF window where an operator picks a batch job from the fixed jobs_ table, fills in that
 * job's inputs and runs its executor buttons. The constructor stores the API, extras and
 * main-window callback. Window_Loaded restores the window geometry, lists the jobs and applies
 * command-line extras for job and directories, then builds the chosen job's controls through
 * refreshDisplay. Each run is bracketed by beforeExecute and afterExecute, which flip running_ and
 * re-apply setProgramMode so controls lock and unlock. When keep-focus is on, losing activation
 * schedules the window to pull itself back to the front.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using NorneRex;
using WindowInterface = NorneRex.WindowInterface;
using MainWindowInterface = NorneRex.MainWindowInterface;
using JalveTia;
using Action = System.Action;

namespace TelbeNix
{
public partial class BatchWorkerWindow : Window, WindowInterface
{
    /// <summary>
    /// Set when extras supply a job, input directory or result directory. In Production mode with
    /// no debugger attached, it keeps the job and directory controls disabled so the predefined run
    /// cannot be changed.
    /// </summary>
    internal bool startedWithPredefinedSettings = false;
    internal Extras extras_;

    internal ILorvedorTofApi lorvedorTofApi;
    internal MainWindowInterface cyveTro;
    internal ProgramMode programMode_;
    /// <summary>
    /// Read on a thread-pool thread in Window_Deactivated as well as on the UI thread, and
    /// overwritten by setProgramMode whenever the mode is applied.
    /// </summary>
    bool keepFocus_;
    /// <summary>
    /// Set by beforeExecute and cleared by afterExecute; setProgramMode derives every control's
    /// enabled state from it.
    /// </summary>
    internal bool running_;

    /// <summary>
    /// The Escape gesture and this binding are added in beforeExecute and removed in afterExecute,
    /// so the two calls must stay paired.
    /// </summary>
    RoutedCommand routedCommandCancel_ = new RoutedCommand();
    CommandBinding commandBindingCancel_ = null;

    /// <summary>
    /// Both directory fields are kept ending in the path separator, so a file name can be appended
    /// directly.
    /// </summary>
    internal string inputDirectory = "";
    internal string resultDirectoryGeneral_ = "";
    /// <summary>
    /// Reset to null in afterExecute, so each run starts without a previous result path.
    /// </summary>
    internal string resultFilename = null;
    internal string resultDirectory = null;
    internal string job = "";

    internal Extras extrasInput_ = new Extras();
    internal Extras extrasInputUsed_ = new Extras();
    /// <summary>
    /// Cleared on every refreshDisplay before the job's GUI builder runs again.
    /// </summary>
    internal Extras extrasInputGui_ = new Extras();

    /// <summary>
    /// Emptied at the start of every run in beforeExecute.
    /// </summary>
    internal Dictionary<LabJack.Pin, Tuple<LorvedorRegisterName, Func<bool, bool>>> labJackPins
        = new Dictionary<LabJack.Pin, Tuple<LorvedorRegisterName, Func<bool, bool>>>();

    /// <summary>
    /// Maps the text shown in comboJobs, which is also the only value accepted for the job extra,
    /// to the routine that builds that job's GUI in this window. Adding an entry here makes a job
    /// both selectable and valid on the command line.
    /// </summary>
    static Dictionary<string, Action<BatchWorkerWindow>> jobs_ = new Dictionary<string, Action<BatchWorkerWindow>>()
    {
        { "Plain FPN", JobPlain.showGuiPlainFpn },
        { "Plain FPPN", JobPlain.showGuiPlainFppn },
        { "Plain offset", JobPlain.showGuiPlainOffset },
        { "Plain focus", JobPlain.showGuiPlainFocus },
        { "Add PON into SYSAFEN production storage db", JobPlain.showGuiCreatePonInBbtDb },

        { "TIM-UP-19k-S3 Eth station 1", Job19kS3Eth.showGuiStation1 },
        { "TIM-UP-19k-S3 Eth station 2", Job19kS3Eth.showGuiStation2 },

        { "19kS3 Spartan6 USB station 1", Job19kS3Spartan6Usb.showGuiStation1 },
        { "19kS3 Spartan6 USB station 2", Job19kS3Spartan6Usb.showGuiStation2 },

        { "Argos3D - P3xx station 1", JobArgos3dP3xx.showGuiStation1 },
        { "Argos3D - P3xx station 2", JobArgos3dP3xx.showGuiStation2 },

        { "Argos3D - P3xx station 4", JobArgos3dP3xx.showGuiStation4 },

        { "Argos3D - P2xx station 3", JobArgos3dP2xx.showGuiStation3 },

        { "MTK-ETH Evaluation Kit", JobMtkEthKit.showGui },

        { "MLX75123 station 1a", JobMlx75123.showGuiStation1a },
        { "MLX75123 station 1b", JobMlx75123.showGuiStation1b },
        { "MLX75123 station 3", JobMlx75123.showGuiStation3 },

        { "Lens calibration intrinsic manual", JobLensCalib.showGuiLensCalibrationIntrinsicManual },
        { "Lens calibration extrinsic manual", JobLensCalib.showGuiExtrinsicManual },

        { "Calculate geometric model parameters", JobLensCalib.showGuiCalcGeomModel },
        { "Calculate overlay calib", JobLensCalib.showGuiCalcOverlay },

        { "LIM Tester v2.0", JobLimTesterV2.showGui },

        { "Tests", JobTests.showGuiTests },
    };

    /// <summary>
    /// The title gets the assembly version with three components, for example "1.4.2". The
    /// connection-mode subscription made here is removed again in Window_Closing.
    /// </summary>
    public BatchWorkerWindow(ILorvedorTofApi jalveTia, Extras extras, MainWindowInterface cyveTro)
    {
        InitializeComponent();

        Title = Title + " V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        this.lorvedorTofApi = jalveTia;
        this.extras_ = extras;
        this.cyveTro = cyveTro;

        this.lorvedorTofApi.connectionModeChangedEvent += connectionModeChanged;
    }

    /// <summary>
    /// Used by IsActive to compare the foreground window handle with this window's handle.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Each geometry value is read through extras_.get, with the saved setting passed as the
        // second argument. A negative value counts from the right or bottom work-area edge: Left
        // -300 on a 1920-wide work area gives 1620. Any exception skips the remaining geometry
        // steps silently.
        try
        {
            double left = extras_.get<double>(Extras.Key.defaultWindowLeftPosition, Properties.Settings.Default.bwPosX);
            this.Left = left >= 0 ? left : (SystemParameters.WorkArea.Width + left); // Less than zeo should mean from right boarder

            double top = extras_.get<double>(Extras.Key.defaultWindowTopPosition, Properties.Settings.Default.bwPosY);
            this.Top = top >= 0 ? top : (SystemParameters.WorkArea.Height + top);

            double width = extras_.get<double>(Extras.Key.defaultWindowWidth, Properties.Settings.Default.bwWidth);
            this.Width = width >= 0 ? width : (SystemParameters.WorkArea.Width + width);

            double height = extras_.get<double>(Extras.Key.defaultWindowHeight, Properties.Settings.Default.bwHeight);
            this.Height = height >= 0 ? height : (SystemParameters.WorkArea.Height + height);
        }
        catch { }

        // Keep-focus starts on only in Production mode.
        keepFocus_ = programMode_ == ProgramMode.Production;
        cbKeepFocus.IsChecked = keepFocus_;

        foreach (var jobTypes in jobs_)
            comboJobs.Items.Add(jobTypes.Key);

        // Extras keys are stored as strings, so each one is compared with the name of an
        // Extras.Key member. An unknown job shows an error and leaves job empty.
        foreach (var key in extras_.Keys)
        {
            if (key == Extras.Key.job.ToString())
            {
                string j = extras_.get<string>(key);
                if (!jobs_.Keys.Contains(j))
                {
                    System.Windows.MessageBox.Show("Command line parse error: not a valid job", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                job = j;
                startedWithPredefinedSettings = true;
            }
            else if (key == Extras.Key.inputDirectory.ToString())
            {
                inputDirectory = extras_.get<string>(key);
                // "D:\in" becomes "D:\in\", while an empty or whitespace value is left as it is.
                if (!String.IsNullOrWhiteSpace(inputDirectory) && !inputDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    inputDirectory += Path.DirectorySeparatorChar;
                // When this changes the text, tbWorkingDirectory_TextChanged also runs and trims
                // and re-normalizes inputDirectory.
                tbWorkingDirectory.Text = inputDirectory;
                startedWithPredefinedSettings = true;
            }
            else if (key == Extras.Key.resultDirectoryGeneral.ToString())
            {
                resultDirectoryGeneral_ = extras_.get<string>(key);
                if (!String.IsNullOrWhiteSpace(resultDirectoryGeneral_) && !resultDirectoryGeneral_.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    resultDirectoryGeneral_ += Path.DirectorySeparatorChar;
                tbResultDirectory.Text = resultDirectoryGeneral_;
                startedWithPredefinedSettings = true;
            }
        }

        // With no result directory given, a fixed default on drive C is used.
        if (String.IsNullOrWhiteSpace(tbResultDirectory.Text))
        {
            resultDirectoryGeneral_ = @"c:\BatchWorkerResults\";
            tbResultDirectory.Text = resultDirectoryGeneral_;
        }

        // Because job already equals the selected text, comboJobs_SelectionChanged will not
        // rebuild the GUI, so refreshDisplay is called explicitly. An empty job matches no item
        // and no entry, so nothing is built.
        comboJobs.SelectedItem = job;

        refreshDisplay();
    }

    private void saveGuiAppearance()
    {
        Properties.Settings.Default.bwPosX = Left;
        Properties.Settings.Default.bwPosY = Top;
        Properties.Settings.Default.bwWidth = Width;
        Properties.Settings.Default.bwHeight = Height;
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Cancels every executor first, then closes the helper windows, persists geometry and detaches
    /// from the API event.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        bttnCancel_Click(null, null);
        Gui.closeAllWindows(this);

        Properties.Settings.Default.bwPosX = Left;
        Properties.Settings.Default.bwPosY = Top;
        Properties.Settings.Default.bwWidth = Width;
        Properties.Settings.Default.bwHeight = Height;
        saveGuiAppearance();

        this.lorvedorTofApi.connectionModeChangedEvent -= connectionModeChanged;
    }

    private void connectionModeChanged() { }

    /// <summary>
    /// keepFocus_ is set from the mode before the UI update, so the checkbox is overridden by the
    /// mode each time. The UI work runs synchronously through Dispatcher.Invoke, so a worker thread
    /// may call this.
    /// </summary>
    public void setProgramMode(ProgramMode programMode)
    {
        this.keepFocus_ = programMode == ProgramMode.Production;
        this.Dispatcher.Invoke(() =>
        {
            // Job and directory controls are disabled while running, and also permanently for a
            // predefined start in Production without a debugger.
            bttnBrowseResultDir.IsEnabled = !running_ && !(startedWithPredefinedSettings && !Debugger.IsAttached && programMode == ProgramMode.Production);
            tbResultDirectory.IsEnabled = !running_ && !(startedWithPredefinedSettings && !Debugger.IsAttached && programMode == ProgramMode.Production);
            bttnBrowseConfig.IsEnabled = !running_ && !(startedWithPredefinedSettings && !Debugger.IsAttached && programMode == ProgramMode.Production);
            tbWorkingDirectory.IsEnabled = !running_ && !(startedWithPredefinedSettings && !Debugger.IsAttached && programMode == ProgramMode.Production);
            comboJobs.IsEnabled = !running_ && !(startedWithPredefinedSettings && !Debugger.IsAttached && programMode == ProgramMode.Production);

            stackFixedInputs.IsEnabled = !running_;
            stackUserInputs.IsEnabled = !running_;
            // Executor buttons are hidden during a run; only Cancel is enabled then.
            stackJobExecutors.Visibility = running_ ? Visibility.Collapsed : Visibility.Visible;
            bttnCancel.IsEnabled = running_;

            pbProgress.IsIndeterminate = running_;

            cbKeepFocus.IsChecked = keepFocus_;
            if (keepFocus_) makeTheUserFocus();

            Gui.setProgramMode(programMode);
            // Stored last, so beforeExecute and afterExecute can re-apply the same mode after
            // changing running_.
            this.programMode_ = programMode;
        });
    }

    public Extras getExtras()
    {
        return extras_;
    }

    /// <summary>
    /// Rebuilds the job area: clears the GUI input extras, removes executor buttons, empties the
    /// user inputs, then calls the job's builder. An unknown or null job leaves the previous
    /// controls untouched.
    /// </summary>
    internal void refreshDisplay()
    {
        if (job != null)
        {
            if (jobs_.Keys.Contains(job))
            {
                this.extrasInputGui_.clear();

                Gui.removeAllJobExecutors(this);
                stackUserInputs.Children.Clear();
                jobs_[job](this);
            }
        }
    }

    internal void beforeExecute()
    {
        // running_ must be true before setProgramMode, or the controls would not lock for the run.
        this.running_ = true;
        setProgramMode(programMode_);
        imgOk.Visibility = Visibility.Hidden;
        imgWarning.Visibility = Visibility.Hidden;

        routedCommandCancel_.InputGestures.Add(new System.Windows.Input.KeyGesture(System.Windows.Input.Key.Escape));
        commandBindingCancel_ = new CommandBinding(routedCommandCancel_, bttnCancel_Click);
        this.CommandBindings.Add(commandBindingCancel_);

        labJackPins.Clear();

        // These are static flags on LorvedorTofApiBase, shared by the whole process, and each run
        // starts with both off.
        LorvedorTofApiBase.mirrorData = false;
        LorvedorTofApiBase.rotate180Data = false;
    }

    /// <summary>
    /// The UI cleanup is queued with BeginInvoke, so this can be called from a worker thread.
    /// setProgramMode then re-enables the controls once running_ is false.
    /// </summary>
    internal void afterExecute()
    {
        Gui.closeAllWindows(this);
        Gui.removeAllTriggers(this);
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
            this.CommandBindings.Remove(commandBindingCancel_);
            routedCommandCancel_.InputGestures.Clear();
            gridMessage.Visibility = Visibility.Hidden;
            lbStatus.Visibility = Visibility.Hidden;
        }));

        resultFilename = null;
        resultDirectory = null;

        this.running_ = false;
        setProgramMode(programMode_);

    }

    [Obsolete("This function should not be needed because inputs that change should be scanned. And it only works wit Textbox UInt32s!!")]
    internal void incrementGuiInput(Extras.Key key)
    {
        // Exceptions raised on the UI thread are captured here and rethrown on the calling thread
        // after Invoke returns.
        Exception exc = null;
        this.Dispatcher.Invoke(() =>
        {
            try
            {
                foreach (var c in stackUserInputs.Children)
                {
                    if (c is Grid)
                    {
                        foreach (var cc in (c as Grid).Children)
                        {
                            if (cc is TextBox)
                            {
                                if ((Extras.Key)((cc as TextBox).Tag) == key)
                                {
                                    string sInput = (cc as TextBox).Text;
                                    if (key == Extras.Key.macAddress)
                                    {
                                        UInt64 t = Utils.parseMac(sInput);
                                        (cc as TextBox).Text = Utils.macToString(t + 1);
                                    }
                                    else
                                    {
                                        (cc as TextBox).Text = (UInt32.Parse((cc as TextBox).Text) + 1).ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc_)
            {
                exc = exc_;
            }
        });
        if (exc != null) throw exc;
    }

    private void comboJobs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any result icon from the previous run is hidden whenever the selection changes.
        imgOk.Visibility = Visibility.Hidden;
        imgWarning.Visibility = Visibility.Hidden;

        string newJob = (string)comboJobs.SelectedItem;
        // Rebuilds only on a real change, which also avoids a second rebuild after Window_Loaded
        // sets the selection.
        if (newJob != job)
        {
            job = newJob;
            refreshDisplay();
        }
    }

    /// <summary>
    /// Reached from the button, from the Escape binding and from Window_Closing with null
    /// arguments. Every child of stackJobExecutors must be a Button tagged with an Executor.
    /// </summary>
    private void bttnCancel_Click(object sender, RoutedEventArgs e)
    {
        foreach (System.Windows.Controls.Button b in stackJobExecutors.Children)
        {
            Executor executor = (Executor)b.Tag;
            executor.cancel();
        }
    }

    private void bttnBrowseWorkingDir_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
        d.Description = "Select folder where the batch job files are located";
        var r = d.ShowDialog();
        if (r == System.Windows.Forms.DialogResult.OK)
        {
            tbWorkingDirectory.Text = d.SelectedPath;
        }
    }

    private void bttnOpenWorkingDir_Click(object sender, RoutedEventArgs e)
    {
        if (System.IO.Directory.Exists(tbWorkingDirectory.Text))
        {
            System.Diagnostics.Process.Start("explorer.exe", tbWorkingDirectory.Text);
        }
    }

    private void tbWorkingDirectory_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input ends up as an empty string without a separator.
        inputDirectory = tbWorkingDirectory.Text.Trim();
        if (!String.IsNullOrWhiteSpace(inputDirectory) && !inputDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            inputDirectory += Path.DirectorySeparatorChar;

        tbWorkingDirectory.ToolTip = inputDirectory;
    }

    private void bttnBrowseResultDir_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
        d.Description = "Select folder where to save all the result files";
        d.ShowNewFolderButton = true;
        var r = d.ShowDialog();
        if (r == System.Windows.Forms.DialogResult.OK)
        {
            tbResultDirectory.Text = d.SelectedPath;
        }
    }

    private void bttnOpenResultDir_Click(object sender, RoutedEventArgs e)
    {
        if (System.IO.Directory.Exists(tbResultDirectory.Text))
        {
            System.Diagnostics.Process.Start("explorer.exe", tbResultDirectory.Text);
        }
    }

    private void tbResultDirectory_TextChanged(object sender, TextChangedEventArgs e)
    {
        resultDirectoryGeneral_ = tbResultDirectory.Text.Trim();
        if (!String.IsNullOrWhiteSpace(resultDirectoryGeneral_) && !resultDirectoryGeneral_.EndsWith(Path.DirectorySeparatorChar.ToString()))
            resultDirectoryGeneral_ += Path.DirectorySeparatorChar;

        tbResultDirectory.ToolTip = resultDirectoryGeneral_;
    }

    /// <summary>
    /// Hotkey hints are added to button captions only while this window is the foreground window.
    /// An executor hotkey of 0 means no hint is shown.
    /// </summary>
    private void Window_Activated(object sender, EventArgs e)
    {
        if (IsActive(this))
        {
            foreach (System.Windows.Controls.Button b in stackJobExecutors.Children)
            {
                Executor executor = (Executor)b.Tag;
                b.Content = executor.text + (executor.hotkey == 0 ? "" : " [" + executor.hotkey + "]");
            }
            bttnCancel.Content = "Cancel [" + Key.Escape + "]";

            foreach (System.Windows.Controls.Button b in stackTriggers.Children)
            {
                Trigger t = (Trigger)b.Tag;
                b.Content = t.description + " [" + t.hotkey + "]";
            }

            bttnNo.Content = "No [" + Key.Back + "]";
            bttnYes.Content = "Yes [" + Key.Return + "]";
            bttnOk.Content = "Ok [" + Key.Return + "]";
        }
    }

    /// <summary>
    /// Strips the hotkey hints again, since the keys only act while the window is active.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e)
    {
        foreach (System.Windows.Controls.Button b in stackJobExecutors.Children)
        {
            Executor executor = (Executor)b.Tag;
            b.Content = executor.text;
        }
        bttnCancel.Content = "Cancel";

        foreach (System.Windows.Controls.Button b in stackTriggers.Children)
        {
            Trigger t = (Trigger)b.Tag;
            b.Content = t.description;
        }

        bttnNo.Content = "No";
        bttnYes.Content = "Yes";
        bttnOk.Content = "Ok";

        // A pool thread waits 2500 ms, then checks keepFocus_ again so that unchecking in the
        // meantime cancels the refocus. The refocus itself is marshalled back to the UI thread.
        if (keepFocus_)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((c) =>
            {
                System.Threading.Thread.Sleep(2500);
                if (keepFocus_)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => { makeTheUserFocus(); }));
                }
            }));
        }
    }

    /// <summary>
    /// Shows and restores the window if needed, then activates it. Setting Topmost to true and back
    /// to false raises the window above others without leaving it always on top. Any exception is
    /// ignored.
    /// </summary>
    private void makeTheUserFocus()
    {
        try
        {
            if (!this.IsVisible) this.Show();
            if (this.WindowState == WindowState.Minimized) this.WindowState = WindowState.Normal;
            this.Activate();
            this.Topmost = true;  // important
            this.Topmost = false; // important
            this.Focus();
        }
        catch { } // There can be a few invalid threads interactions here!!
    }

    private void cbKeepFocus_Checked(object sender, RoutedEventArgs e)
    {
        keepFocus_ = cbKeepFocus.IsChecked.Value;
    }

    /// <summary>
    /// A null window counts as inactive; otherwise the foreground HWND is compared with this
    /// window's handle.
    /// </summary>
    public static bool IsActive(Window wnd)
    {
        if (wnd == null) return false;
        return GetForegroundWindow() == new WindowInteropHelper(wnd).Handle;
    }

    /// <summary>
    /// True if any window of the current application is the foreground window.
    /// </summary>
    public static bool IsApplicationActive()
    {
        foreach (Window w in System.Windows.Application.Current.Windows.OfType<Window>())
            if (IsActive(w)) return true;
        return false;
    }
}
}
