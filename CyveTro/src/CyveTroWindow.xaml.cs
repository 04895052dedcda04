/*
 * Runs the main window around a single JalveTia instance. Connection settings live in the window's
 * Extras, are edited through text boxes chosen by interface, and are turned into a Config when
 * connect calls api_.open. Info and connection-mode events from the api are queued onto the UI
 * thread and shown in a log box and a label. Tool windows get the same api, and most also get the
 * Extras. showWindow tracks them in windows_ and gives them the current program mode, and
 * Window_Closing closes them all before the api. Visualizers opened through showVisualizer also
 * get integer handles, so closeWindow can close them later.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using JalveTia;
using NorneRex;
using VelviDor;
using EVK75123_Tools;

namespace CyveTro
{
    /// <summary>
    /// The main window. It holds the one device API, connects it with a Config built from the
    /// connection keys of its Extras (the command line, see App, plus what the user and
    /// setConfigParams put in), shows the info events and the connection state, and opens the tool
    /// windows with the api and these Extras.
    /// </summary>
    public partial class CyveTroWindow : Window, NorneRex.MainWindowInterface
    {
        /// <summary>
        /// Created with the window, passed to every tool window opened here, and closed last in
        /// Window_Closing.
        /// </summary>
        global::JalveTia.JalveTia api_ = new global::JalveTia.JalveTia();
        /// <summary>
        /// Starts from App.extras. connect, deviceType and the connection text boxes all read or
        /// write this field, and most tool windows are given it.
        /// </summary>
        Extras extras_ = App.extras;
        /// <summary>
        /// The last mode picked in comboProgramMode; showWindow hands it to each window opened
        /// afterwards.
        /// </summary>
        ProgramMode programMode_;
        /// <summary>
        /// Open tool windows; each entry is removed by the Closed handler that showWindow
        /// registers.
        /// </summary>
        List<Window> windows_ = new List<Window>();
        /// <summary>
        /// Maps handles returned by showVisualizer to their windows; an entry leaves only through
        /// closeWindow.
        /// </summary>
        Dictionary<int, Window> visualizers_ = new Dictionary<int, Window>();
        /// <summary>
        /// Only ever incremented, so handles start at 1 and are never reused.
        /// </summary>
        int lastVisualizerHandle_;

        public CyveTroWindow()
        {
            InitializeComponent();
            Title += " V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            api_.infoEvent += infoEvent;
            api_.connectionModeChangedEvent += connectionModeChanged;
            // The constructor ran before any handler was attached, so an error it stored is shown
            // here through the same log path.
            if (api_.errorMessageFromConstructor != "")
            {
                infoEvent(Status.RuntimeError, api_.errorMessageFromConstructor);
            }

            // Only these three types are offered; showConnectionSettings maps any other DeviceType
            // in the Extras onto one of them through the interface flags.
            comboInterface.Items.Add(DeviceType.GenericEth);
            comboInterface.Items.Add(DeviceType.GenericUsb);
            comboInterface.Items.Add(DeviceType.Bltstream);
            showConnectionSettings();

            foreach (ProgramMode programMode in Enum.GetValues(typeof(ProgramMode)))
            {
                comboProgramMode.Items.Add(programMode);
            }
            // The handler is attached before SelectedItem is set, so the next line already calls
            // setProgramMode with the starting mode, which is Expert when the Extras give none.
            comboProgramMode.SelectionChanged += (s, a) => setProgramMode((ProgramMode)comboProgramMode.SelectedItem);
            comboProgramMode.SelectedItem = extras_.get(Extras.Key.ProgramMode, ProgramMode.Expert);

            // A job on the command line starts the batch worker with it.
            if (extras_.containsKey(Extras.Key.job))
            {
                bttnBatchWorker_Click(null, null);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ToArray copies the list first, because each Close fires the Closed handler that
            // removes that window from windows_ while the loop runs.
            foreach (Window window in windows_.ToArray())
            {
                window.Close();
            }
            // The api is closed only after the windows that use it.
            api_.close();
        }

        #region MainWindowInterface

        public void setConfigParams(Extras extra)
        {
            // BeginInvoke lets a caller on another thread return without waiting; the combo and
            // text boxes are rebuilt from the merged keys afterwards.
            extras_.insert(extra);
            Dispatcher.BeginInvoke(new Action(showConnectionSettings));
        }

        /// <summary>
        /// The keys mirror the fields of Config; a missing key leaves the field at its default.
        /// </summary>
        public Status connect()
        {
            Config config = new Config();
            // Same default as the deviceType property, so the interface shown and the one opened
            // agree when the key is missing.
            config.deviceType = extras_.get(Extras.Key.DeviceType, DeviceType.GenericEth);
            // ipAddress and text give null for missing or unusable values instead of an address or
            // an empty string.
            config.udpDataIpAddr = ipAddress(Extras.Key.UdpDataIpAddr);
            config.udpDataPort = extras_.get<ushort>(Extras.Key.UdpDataPort, 0);
            config.udpControlOutIpAddr = ipAddress(Extras.Key.UdpControlOutIpAddr);
            config.udpControlOutPort = extras_.get<ushort>(Extras.Key.UdpControlOutPort, 0);
            config.udpControlInIpAddr = ipAddress(Extras.Key.UdpControlInIpAddr);
            config.udpControlInPort = extras_.get<ushort>(Extras.Key.UdpControlInPort, 0);
            config.tcpDeviceIpAddr = ipAddress(Extras.Key.DeviceIpAddr);
            config.tcpDataPort = extras_.get<ushort>(Extras.Key.TcpDataPort, 0);
            config.tcpControlPort = extras_.get<ushort>(Extras.Key.TcpControlPort, 0);
            config.uartPortName = text(Extras.Key.UartPortName);
            config.uartBaudRate = extras_.get<uint>(Extras.Key.UartBaudRate, 0);
            config.uartDataBits = extras_.get<byte>(Extras.Key.UartDataBits, 0);
            config.uartStopBits = extras_.get(Extras.Key.UartStopBits, StopBits.None);
            config.uartParity = extras_.get(Extras.Key.UartParity, Parity.None);
            config.uartTransmitterAddress = extras_.get<byte>(Extras.Key.UartTransmitterAddress, 0);
            config.uartReceiverAddress = extras_.get<byte>(Extras.Key.UartReceiverAddress, 0);
            config.pon = text(Extras.Key.Pon);
            config.sequentialNumber = extras_.get<uint>(Extras.Key.SequentialNr, 0);
            config.calibrationFilename = text(Extras.Key.LensCalibrationFilename);
            config.zFactorsFileName = text(Extras.Key.ZFactorsFilename);
            config.wigglingFileName = text(Extras.Key.WigglingFilename);
            config.frameMode = extras_.get(Extras.Key.FrameMode, FrameMode.CurrentConfig);
            // Verbosity 0 would silence the info events this window shows.
            config.verbosity = extras_.get<byte>(Extras.Key.Verbosity, 5);
            config.frameQueueLength = extras_.get<ushort>(Extras.Key.FrameQueueLength, 0);
            config.frameQueueMode = extras_.get(Extras.Key.FrameQueueMode, QueueMode.DoNotQueue);
            config.averageWindowLength = extras_.get<ushort>(Extras.Key.AverageWindowLength, 0);
            // The windows take their frames from the frameArrived event.
            config.useFrameArrived = true;
            config.bltstreamFilename = text(Extras.Key.BltstreamFilename);
            config.infoEventFilename = text(Extras.Key.InfoEventFilename);
            // The LFU is a serial device beside the camera; its port is handed on here.
            api_.lfuPortName = extras_.get(Extras.Key.LfuPortName, "");
            // The Status from open is returned unchanged; bttnConnect_Click logs it when it is not
            // Ok.
            return api_.open(config);
        }

        public Status disconnect()
        {
            return api_.close();
        }

        /// <summary>
        /// RoiStartX .. RoiEndY as fractions of the image; the whole image when they are missing.
        /// </summary>
        public Tuple<Point, Point> roi
        {
            get
            {
                // Example: with only RoiStartX set to 0.25, the result is ((0.25, 0), (1, 1)).
                return Tuple.Create(new Point(extras_.get(Extras.Key.RoiStartX, 0.0), extras_.get(Extras.Key.RoiStartY, 0.0)),
                                    new Point(extras_.get(Extras.Key.RoiEndX, 1.0), extras_.get(Extras.Key.RoiEndY, 1.0)));
            }
        }

        public int showVisualizer(Extras extras)
        {
            // Invoke waits rather than queueing, because the handle must be returned; incrementing
            // and creating the window both run on the UI thread, so concurrent callers still get
            // distinct handles.
            return Dispatcher.Invoke(() =>
            {
                visualizers_[++lastVisualizerHandle_] = showWindow(new LorvedorTofVisualizerWindow(api_, extras));
                return lastVisualizerHandle_;
            });
        }

        public void closeWindow(int handle)
        {
            Dispatcher.Invoke(() =>
            {
                Window window;
                // An unknown or already removed handle is ignored.
                if (visualizers_.TryGetValue(handle, out window))
                {
                    visualizers_.Remove(handle);
                    window.Close();
                }
            });
        }

        /// <summary>
        /// Each flag tests the device type stored in the Extras, not the connected device, against
        /// a set in LorvedorTofApiHelper.
        /// </summary>
        public bool interfaceEthernet { get { return LorvedorTofApiHelper.deviceTypesEth.Contains(deviceType); } }
        public bool interfaceUsb { get { return LorvedorTofApiHelper.deviceTypesUsb.Contains(deviceType); } }
        public bool interfaceBltstream { get { return LorvedorTofApiHelper.deviceTypesStream.Contains(deviceType); } }

        #endregion

        DeviceType deviceType
        {
            get { return extras_.get(Extras.Key.DeviceType, DeviceType.GenericEth); }
        }

        IPAddress ipAddress(Extras.Key key)
        {
            IPAddress address;
            // Missing keys, and text such as "abc", fail TryParse and give null.
            return IPAddress.TryParse(extras_.get(key, ""), out address) ? address : null;
        }

        string text(Extras.Key key)
        {
            string s = extras_.get(key, "");
            // Empty and missing values both become null for Config.
            return s == "" ? null : s;
        }

        /// <summary>
        /// Shows the selected interface and a text box for each key that interface needs; each
        /// box writes its key into the Extras as it is typed.
        /// </summary>
        void showConnectionSettings()
        {
            // Detached while SelectedItem is set, so this programmatic change does not write
            // DeviceType back and re-enter. Without this, a USB type other than GenericUsb would
            // be overwritten with GenericUsb.
            comboInterface.SelectionChanged -= comboInterface_SelectionChanged;
            comboInterface.SelectedItem = interfaceUsb ? DeviceType.GenericUsb : interfaceBltstream ? DeviceType.Bltstream : DeviceType.GenericEth;
            comboInterface.SelectionChanged += comboInterface_SelectionChanged;

            // USB needs no fields, a stream file gets one box, and every other type counts as
            // Ethernet and gets the four TCP and UDP keys.
            Extras.Key[] keys = interfaceUsb ? new Extras.Key[0]
                : interfaceBltstream ? new[] { Extras.Key.BltstreamFilename }
                : new[] { Extras.Key.DeviceIpAddr, Extras.Key.TcpControlPort, Extras.Key.UdpDataIpAddr, Extras.Key.UdpDataPort };
            panelFields.Children.Clear();
            foreach (Extras.Key key in keys)
            {
                // The file path box is wider than the address and port boxes.
                TextBox textBox = new TextBox { Text = extras_.get(key, ""), Width = key == Extras.Key.BltstreamFilename ? 400 : 100, VerticalContentAlignment = VerticalAlignment.Center };
                // Captures this iteration's key and box; every edit is stored at once, so connect
                // uses whatever is typed without a separate apply step.
                textBox.TextChanged += (s, a) => extras_.set(key, textBox.Text);
                panelFields.Children.Add(new Label { Content = key.ToString() });
                panelFields.Children.Add(textBox);
            }
        }

        private void comboInterface_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Writes the chosen type first, so showConnectionSettings picks the fields for it.
            extras_.set(Extras.Key.DeviceType, (DeviceType)comboInterface.SelectedItem);
            showConnectionSettings();
        }

        private void bttnConnect_Click(object sender, RoutedEventArgs e)
        {
            Status status = connect();
            if (status != Status.Ok)
            {
                infoEvent(status, "Connect failed");
            }
        }

        private void bttnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Status status = disconnect();
            if (status != Status.Ok)
            {
                infoEvent(status, "Disconnect failed");
            }
        }

        /// <summary>
        /// The api raises its events on its own threads.
        /// </summary>
        void infoEvent(Status status, string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Gives lines such as "14:03:07 RuntimeError: " followed by the message.
                tbInfoEvents.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + status + ": " + msg + Environment.NewLine);
                tbInfoEvents.ScrollToEnd();
            }));
        }

        void connectionModeChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Reads isConnected when the queued action runs, not when the event fired, so the
                // label shows the latest state.
                lbConnectionState.Content = api_.isConnected ? "Connected: " + api_.deviceType.getName() : "Not connected";
            }));
        }

        /// <summary>
        /// Pushes the mode to every open window that takes one.
        /// </summary>
        void setProgramMode(ProgramMode programMode)
        {
            // Stored so that windows opened later also get the mode through showWindow.
            programMode_ = programMode;
            foreach (Window window in windows_)
            {
                (window as NorneRex.WindowInterface)?.setProgramMode(programMode);
            }
        }

        /// <summary>
        /// Shows a tool window and keeps it in the list of open windows until it closes.
        /// </summary>
        Window showWindow(Window window)
        {
            windows_.Add(window);
            // Runs however the window closes, whether the user closes it or Window_Closing does.
            window.Closed += (s, a) => windows_.Remove(window);
            (window as NorneRex.WindowInterface)?.setProgramMode(programMode_);
            // Show does not block, so the main window and several tool windows stay usable
            // together.
            window.Show();
            return window;
        }

        private void bttnVisualizer_Click(object sender, RoutedEventArgs e)
        {
            // Goes through showVisualizer, so a visualizer opened by the button also gets a handle
            // in visualizers_.
            showVisualizer(extras_);
        }

        private void bttnDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            // DeviceInfoWindow, SecurityZoneWindow and PresentationSwitchWindow get only the api;
            // the other tool windows also get the Extras.
            showWindow(new DeviceInfoWindow(api_));
        }

        private void bttnDownloader_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new LorvedorTofDownloaderWindow(api_, extras_));
        }

        private void bttnObserver_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new ObserverWindow(api_, extras_));
        }

        private void bttnPresentation1_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new Presentation1Window(api_, extras_));
        }

        private void bttnSecurityZone_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new SecurityZoneWindow(api_));
        }

        private void bttnPresentationSwitch_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new PresentationSwitchWindow(api_));
        }

        private void bttnEvk75123_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new Evk75123ConfigurationWindow(api_, extras_));
        }

        /// <summary>
        /// The batch worker reads the command-line keys job, inputDirectory,
        /// resultDirectoryGeneral and defaultWindow* from these Extras.
        /// </summary>
        private void bttnBatchWorker_Click(object sender, RoutedEventArgs e)
        {
            // This window is passed as well, giving the worker its public members.
            showWindow(new TelbeNix.BatchWorkerWindow(api_, extras_, this));
        }

        private void bttnTester_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new TelbeNix.LorvedorTofTesterWindow(api_, extras_));
        }

        private void bttnRegisterConfigurationEditor_Click(object sender, RoutedEventArgs e)
        {
            showWindow(new TelbeNix.LorvedorRegisterConfigurationEditorWindow(api_, extras_));
        }
    }
}
