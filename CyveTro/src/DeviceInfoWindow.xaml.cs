/*
 * Shows details read from a connected device through the injected API. Loading the window, and the
 * Refresh button, first check the connection and then queue one thread-pool job. That job fetches
 * the device info object, formats each value into text with "N.a." fallbacks and pushes the labels
 * to the UI thread in two batches: the first before a ping and a series of register reads, the
 * second after them. The lens button reads lens parameters on the UI thread and shows them in a
 * secondary text window. That window is kept in a field, reused while it can still be shown, and
 * closed together with this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalveTia;
using System.Net.NetworkInformation;
using System.Threading;

namespace CyveTro
{
    //----------------------------------------------------------------
    public partial class DeviceInfoWindow : Window
    {
        /// <summary>
        /// API handle supplied by the constructor; every device read in this window, on the UI
        /// thread and on the pool thread alike, goes through it.
        /// </summary>
        ILorvedorTofApi lorvedorTofApi_;
        /// <summary>
        /// Secondary window for lens parameters; it is null until the lens button is first pressed,
        /// is then reused across presses, and is closed in Window_Closing.
        /// </summary>
        TextWindow lensParamWindow_;

        //----------------------------------------------------------------
        public DeviceInfoWindow(ILorvedorTofApi lorvedorTofApi)
        {
            InitializeComponent();

            lorvedorTofApi_ = lorvedorTofApi;
        }

        //----------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a connection nothing is queued, so the labels keep whatever they showed
            // before, which matters when Refresh calls this again.
            if (!lorvedorTofApi_.isConnected)
            {
                MessageBox.Show("Press 'Connect' first, please");
                return;
            }

            // start BG thread to get device info
            ThreadPool.QueueUserWorkItem(c =>
            {
                // The device query runs on a pool thread so a slow device does not freeze the
                // window; a null result ends the job before any label is touched.
                DeviceInfo devInfo = lorvedorTofApi_.getDeviceInfo();
                if (devInfo == null)
                {
                    MessageBox.Show("Error reading device info", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // device type
                string deviceType = devInfo.deviceType.getNameAndHex();

                // serial number
                string serialNr = "PON: " + devInfo.pon + ", SequentialNr: " + devInfo.sequentialNr.ToString("D6");
                // The pattern is not anchored, so any PON containing three digits, a dash and four
                // digits qualifies and gets the compact form: PON "123-4567" with sequential
                // number 42 gives "123-4567-000042" instead of "PON: 123-4567, SequentialNr:
                // 000042".
                if (System.Text.RegularExpressions.Regex.IsMatch(devInfo.pon, @"\d{3}-\d{4}"))
                {
                    serialNr = devInfo.pon + "-" + devInfo.sequentialNr.ToString("D6");
                }

                // firmware version
                string firmwareVersion = "v" + devInfo.firmwareVersionMajor + "." + devInfo.firmwareVersionMinor + "." + devInfo.firmwareVersionNonFunc;

                // register Mode 0
                string mode0Register = devInfo.regMode0.ToString();

                // register Status
                string statusRegister = devInfo.regStatus.ToString();

                // MAC addr
                string macAddr = "N.a.";
                // Each address byte becomes two upper-case hex digits, so bytes 0, 26 and 255 give
                // "00:1A:FF".
                if (devInfo.deviceMacAddr != null)
                    macAddr = String.Join(":", devInfo.deviceMacAddr.GetAddressBytes().Select(z => z.ToString("X2")).ToArray());

                // IP addr
                string deviceIp = "N.a";
                if (devInfo.deviceIpAddr != null)
                    deviceIp = devInfo.deviceIpAddr.ToString();

                // Subnet mask
                string subnetMask = "N.a.";
                if (devInfo.subnetMask != null)
                    subnetMask = devInfo.subnetMask.ToString();

                // Gateway
                string gateway = "N.a.";
                if (devInfo.gatewayIpAddr != null)
                    gateway = devInfo.gatewayIpAddr.ToString();

                // TCP control port
                string tcpControlPort = "N.a.";
                // A port of 0 is treated as not reported and shown as "N.a."; the same rule
                // applies to both UDP ports below.
                if (devInfo.tcpControlPort != 0)
                    tcpControlPort = devInfo.tcpControlPort.ToString();

                // UDP data IP
                string udpDataIp = "N.a.";
                if (devInfo.udpDataIpAddr != null)
                    udpDataIp = devInfo.udpDataIpAddr.ToString();

                // UDP data port
                string udpDataPort = "N.a.";
                if (devInfo.udpDataPort != 0)
                    udpDataPort = devInfo.udpDataPort.ToString();

                // UDP control port
                string udpControlPort = "N.a.";
                if (devInfo.udpControlPort != 0)
                    udpControlPort = devInfo.udpControlPort.ToString();

                // uptime
                string uptime = "N.a.";
                if (devInfo.uptime.TotalSeconds > 0)
                {
                    try
                    {
                        uptime = devInfo.uptime.ToString();
                    }
                    catch { };
                }

                // set the GUI
                this.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke runs this on the UI thread, which owns the labels, and
                    // blocks the pool thread until it is done, so lbDeviceType is already set when
                    // the ping result is appended to it below.
                    lbDeviceType.Content = deviceType;
                    lbSerialNumber.Content = serialNr;
                    lbFirmwareVersion.Content = firmwareVersion;
                    lbMode0Register.Content = mode0Register;
                    lbStatusRegister.Content = statusRegister;
                    lbUptime.Content = uptime;
                    lbMacAddress.Content = macAddr;
                    lbIpAddress.Content = deviceIp;
                    lbSubnetMask.Content = subnetMask;
                    lbGateway.Content = gateway;
                    lbTcpControlPort.Content = tcpControlPort;
                    lbUdpDataIp.Content = udpDataIp;
                    lbUdpDataPort.Content = udpDataPort;
                });

                // do a ping...
                Ping ping = new Ping();
                try
                {
                    // The ping targets the formatted IP text with a 1000 ms timeout; when no IP
                    // was reported that text is the placeholder, so the send fails or throws and
                    // the device type label gets the matching suffix instead of a round-trip time.
                    PingReply reply = ping.Send(deviceIp, 1000);
                    if (reply != null && reply.Status == IPStatus.Success)
                        this.Dispatcher.Invoke(() => { lbDeviceType.Content += " (ping " + reply.RoundtripTime + "ms)"; });
                    else
                        this.Dispatcher.Invoke(() => { lbDeviceType.Content += " (no ping!?)"; });
                } catch
                {
                    this.Dispatcher.Invoke(() => { lbDeviceType.Content += " (ping exception!?)"; });
                }

                // factory mac addr
                string macAddrFactory = "N.a.";
                LorvedorRegister factoryMacLow, factoryMacMid, factoryMacHigh;
                // The three statuses are OR-ed bitwise with '|', not '||', so every register is
                // always read and the out values are always assigned; the block runs only when the
                // combined value equals Status.Ok.
                if ((lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryMacAddr_5_4, out factoryMacHigh) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryMacAddr_3_2, out factoryMacMid) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryMacAddr_1_0, out factoryMacLow)) == Status.Ok)
                {
                    try
                    {
                        // Each of the three registers supplies a high and a low field, highest
                        // register first, so the six parts join into a colon-separated hex MAC;
                        // any exception while reading or casting a field lands in the catch and
                        // leaves "N.a.".
                        macAddrFactory = ((int)factoryMacHigh["HighWord"]).ToString("X2") + ":" + ((int)factoryMacHigh["LowWord"]).ToString("X2") + ":";
                        macAddrFactory += ((int)factoryMacMid["HighWord"]).ToString("X2") + ":" + ((int)factoryMacMid["LowWord"]).ToString("X2") + ":";
                        macAddrFactory += ((int)factoryMacLow["HighWord"]).ToString("X2") + ":" + ((int)factoryMacLow["LowWord"]).ToString("X2");
                    }
                    catch { };
                }

                // assembly date
                string assemblyDate = "N.a.";
                LorvedorRegister assemblyYear, assemblyMonthDay, assemblyHourMin, assemblyTimezone;
                if ((lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryYear, out assemblyYear) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryMonthDay, out assemblyMonthDay) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryHourMinute, out assemblyHourMin) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.FactoryTimezone, out assemblyTimezone)) == Status.Ok)
                {
                    try
                    {
                        // The DateTime constructor throws on out-of-range parts, such as month 0
                        // or day 31 in April, so unusable register contents leave "N.a."; seconds
                        // are fixed at 0, and the timezone field is appended as text in
                        // parentheses.
                        assemblyDate = new DateTime((int)assemblyYear["FactoryYear"], (int)assemblyMonthDay["Month"], (int)assemblyMonthDay["Day"],
                        (int)assemblyHourMin["Hour"], (int)assemblyHourMin["Minute"], 0).ToString(System.Globalization.CultureInfo.CurrentCulture) + " (" + assemblyTimezone["FactoryTimezone"] + ")";
                    }
                    catch { };
                }

                //firmware build date
                string firmwareBuildDate = "N.a.";
                LorvedorRegister firmwareBuildDateYearMonth, firmwareBuildDateDayHour, firmwareBuildDateMinSec;
                if ((lorvedorTofApi_.readRegister(LorvedorRegisterName.BuildYearMonth, out firmwareBuildDateYearMonth) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.BuildDayHour, out firmwareBuildDateDayHour) |
                    lorvedorTofApi_.readRegister(LorvedorRegisterName.BuildMinuteSecond, out firmwareBuildDateMinSec)) == Status.Ok)
                {
                    try
                    {
                        // Built from six fields across three registers; as with the assembly date,
                        // any invalid combination throws and keeps "N.a.", and a valid result is
                        // formatted in the current culture.
                        firmwareBuildDate = new DateTime((int)firmwareBuildDateYearMonth["Year"], (int)firmwareBuildDateYearMonth["Month"], (int)firmwareBuildDateDayHour["Day"],
                        (int)firmwareBuildDateDayHour["Hour"], (int)firmwareBuildDateMinSec["Minute"], (int)firmwareBuildDateMinSec["Second"])
                            .ToString(System.Globalization.CultureInfo.CurrentCulture);
                    }
                    catch { };
                }

                // CPLD version
                string cpldVersion = "N.a.";
                LorvedorRegister cpldVersionValue;
                // Formats the version as Major.Minor.NonFunctional, so fields 1, 4 and 0 give
                // "1.4.0".
                if (lorvedorTofApi_.readRegister(LorvedorRegisterName.CpldVersion, out cpldVersionValue) == Status.Ok)
                {
                    try
                    {
                        cpldVersion = cpldVersionValue["Major"].ToString()
                            + "." + cpldVersionValue["Minor"].ToString()
                            + "." + cpldVersionValue["NonFunctional"].ToString();
                    }
                    catch { };
                }

                // set the GUI
                this.Dispatcher.Invoke(() =>
                {
                    // This second batch reaches the UI thread only after the ping and all register
                    // reads have finished, so these four labels fill in later than the first
                    // group.
                    lbFirmwareBuildDate.Content = firmwareBuildDate;
                    lbFactoryMacAddress.Content = macAddrFactory;
                    lbAssemblyDate.Content = assemblyDate;
                    lbCpldVersion.Content = cpldVersion;
                });
            });

        }

        //----------------------------------------------------------------
        private void bttnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The handler ignores its arguments, so passing nulls simply reruns the connection
            // check and queues a fresh background read.
            Window_Loaded(null, null);
        }

        //----------------------------------------------------------------
        private void bttnShowLensParameters_Click(object sender, RoutedEventArgs rea)
        {
            // get lens data
            List<IntrinsicData> intrinsics;
            List<ExtrinsicData> extrinsics;
            // Unlike the device info read, this runs synchronously on the UI thread.
            Status status = lorvedorTofApi_.getLensParameters(out intrinsics, out extrinsics);
            if (status != Status.Ok)
            {
                System.Windows.MessageBox.Show("Error reading lens parameters: " + status, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // create string
            string msg = "";
            // The loop runs to the larger count so a lens with only intrinsic or only extrinsic
            // data is still listed; 2 intrinsic and 1 extrinsic entries give index 0 with both and
            // index 1 with intrinsics only.
            for (int i = 0; i < Math.Max(intrinsics.Count, extrinsics.Count); i++)
            {
                // Adds an empty line between lens blocks but not before the first one.
                if (msg != "")
                    msg += Utils.nl;
                msg += "Lens index " + i + Utils.nl;
                if (i < intrinsics.Count)
                    msg += intrinsics[i].ToString() + Utils.nl;
                if (i < extrinsics.Count)
                {
                    msg += extrinsics[i].toStringRotTrlMat() + Utils.nl;
                    msg += extrinsics[i].toStringRotVec() + Utils.nl;
                    msg += extrinsics[i].toStringTrlVec() + Utils.nl;
                }
            }

            // create window
            try
            {
                // Reuses the stored window; if the field is still null, or the window was closed
                // and can no longer be shown, these calls throw and the catch builds a new window
                // with the same text.
                lensParamWindow_.set("Lens Parameters", msg);
                lensParamWindow_.Show();
                lensParamWindow_.Activate();
            }
            catch
            {
                lensParamWindow_ = new TextWindow();
                lensParamWindow_.set("Lens Parameters", msg);
                lensParamWindow_.Show();
                lensParamWindow_.Activate();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing this window also closes the lens window so it does not stay open on its own.
            if (lensParamWindow_ != null)
                lensParamWindow_.Close();
        }
    }

}
