/*
 * Wraps a native depth-camera library and adds bench devices that work without the camera: the LFU
 * and the Crk unit on serial ports opened per command, a pan-tilt head on a port kept open, and a
 * LabJack U3. open gives the native library two callbacks and starts a connection monitor thread,
 * an optional polling thread and a converter thread. Arriving frames are cloned into a queue,
 * converted with per-channel values to ignore, and passed to feed. Register access is routed by
 * the name's enum value: 0 to 14 to library parameters, 17 to 52 to local devices, others by
 * address. close aborts the threads before releasing handle_.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;

using Emgu.CV;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Diagnostics;

using System.IO.Ports;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Reflection;
using LabJack;
using LabJack.LabJackUD;

namespace JalveTia
{
    /// <summary>
    /// Holds one native handle for the camera and a separate one for discovery, so discovery can
    /// run whether or not a camera is open. The bench devices never use either handle: the LFU and
    /// Crk unit open their own serial port around each command, the pan-tilt head keeps its port
    /// between commands, and the LabJack goes through its own driver.
    /// </summary>
    public class JalveTia : LorvedorTofApiBase, ILorvedorTofApi
    {
        /// <summary>
        /// Replaced as a whole on each LfuOffset write. Every LFU position conversion reads its
        /// "LfuOffset [mm]" and "Invert" fields, and a move checks "Initialized", so this field
        /// must never be null once the constructor has run.
        /// </summary>
        LorvedorRegister lfuOffset_;
        /// <summary>
        /// Holds whatever was last written to DummyRegister; a read returns a new register built
        /// from it and touches no hardware.
        /// </summary>
        LorvedorRegister dummyRegister_;
        /// <summary>
        /// Stays null until CrkPortname is written, and every Crk command returns NotConfigured
        /// while it is null. The same object is also the lock that keeps Crk port access from
        /// different threads apart.
        /// </summary>
        LorvedorRegister crkPortname_;
        /// <summary>
        /// Stays null until PanTiltPortname is written. Its "SerialPort" field gives the COM
        /// number, and it is also the lock object for every use of serialPortPanTilt_.
        /// </summary>
        LorvedorRegister panTiltPortname_;
        /// <summary>
        /// Stays null until the first pan or tilt position query has received a reply, so reading
        /// PanTiltResponse before that returns NotConfigured.
        /// </summary>
        LorvedorRegister panTiltResponse_;
        /// <summary>
        /// Null while no LabJack is connected. ljConnect sets it and ljDisconnect clears it, and
        /// every ljGet and ljPut goes through its handle, so they must only run while it is set.
        /// </summary>
        LabJack.LabJackUD.U3 u3_;
        /// <summary>
        /// Filled by ljConnect with Connected, Id and SerialNumber. It keeps its last values after
        /// a disconnect, but reads then return a fresh register instead.
        /// </summary>
        LorvedorRegister labJackCommon_;
        /// <summary>
        /// IntPtr.Zero means no camera is open. open sets it through the native call, close clears
        /// it before the native close, and most public methods pass it unchanged to the native
        /// library.
        /// </summary>
        IntPtr handle_;
        /// <summary>
        /// Non-zero while a discovery run is active; the native start and stop calls update it
        /// through their ref parameter.
        /// </summary>
        IntPtr discoveryHandle_;
        /// <summary>
        /// The three worker threads are created in open and stopped with Abort in close; each run
        /// function ends quietly on ThreadAbortException.
        /// </summary>
        Thread framesConverterThread_;
        Thread pollFramesThread_;
        Thread connectionMonitorThread_;
        /// <summary>
        /// Created in open and placed into the config handed to the native library, which then
        /// calls back through them for events and arriving frames.
        /// </summary>
        LorvedorTofApi.InfoEventExFunctionPointer infoEventExReceiver_;
        LorvedorTofApi.FrameArrivedExFunctionPointer frameArrivedExReceiver_;
        /// <summary>
        /// Set from the config at the start of every open, even one that fails, and not cleared by
        /// close.
        /// </summary>
        DeviceType interfaceConnected_;
        /// <summary>
        /// Null whenever no device info is known. It is written by the monitor thread, by
        /// getDeviceInfo and by close, and calcValuesToIgnore and the register factory methods read
        /// the device type from it.
        /// </summary>
        DeviceInfo deviceInfoMonitor_;
        /// <summary>
        /// Read by every frame conversion. calcValuesToIgnore builds a new dictionary and then
        /// swaps this reference, so it is replaced as a whole rather than edited entry by entry.
        /// </summary>
        Dictionary<ChannelId, double[]> valuesToIgnore_;
        /// <summary>
        /// Kept for the length of a discovery run so the native library can keep calling them;
        /// startDiscovery replaces both on each run.
        /// </summary>
        LorvedorTofApi.DeviceFoundFunctionPointer discoveryDeviceFoundReceiver_;
        LorvedorTofApi.InfoEventFunctionPointer discoveryInfoEventReceiver_;
        /// <summary>
        /// Holds cloned native frames that belong to the queue until the converter thread frees
        /// them. Every Enqueue and Dequeue happens while holding the lock on this queue.
        /// </summary>
        Queue<IntPtr> framesToConvertQueue_ = new Queue<IntPtr>();
        /// <summary>
        /// Starts at 0 and gains one count per enqueued frame, with int.MaxValue as its ceiling, so
        /// the converter thread can sleep while nothing is queued.
        /// </summary>
        Semaphore framesToConvertSemaphore_ = new Semaphore(0, int.MaxValue);

        //////////////////////////////////////////////////////////////////////////
        // standalone methods and properties
        //////////////////////////////////////////////////////////////////////////
        public bool calcPhaseAmplitude { get; set; }

        public IntrinsicData intData { get; set; }

        public bool alignWhiteWall { get; set; }


        /// <summary>
        /// Returns the device type from the config given to the most recent open, even after close.
        /// </summary>
        public DeviceType interfaceConnected
        {
            get
            {
                return interfaceConnected_;
            }
        }

        /// <summary>
        /// Falls back to NotConnected while no device info is known. The instance register factory
        /// methods use this value to look up register configurations, so the same name can resolve
        /// differently before and after device info arrives.
        /// </summary>
        public DeviceType deviceType
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return DeviceType.NotConnected;
                }
                return deviceInfoMonitor_.deviceType;
            }
        }
        /// <summary>
        /// This getter and the ones down to deviceMacAddr each read deviceInfoMonitor_ and fall
        /// back to null or 0 while it is null, which is the case before the monitor thread has
        /// fetched device info and again after close or a disconnect.
        /// </summary>
        public string pon
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return null;
                }
                return deviceInfoMonitor_.pon;
            }
        }
        public uint sequentialNr
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return 0;
                }
                return deviceInfoMonitor_.sequentialNr;
            }
        }
        public uint firmwareVersionMajor
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return 0;
                }
                return deviceInfoMonitor_.firmwareVersionMajor;
            }
        }
        public uint firmwareVersionMinor
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return 0;
                }
                return deviceInfoMonitor_.firmwareVersionMinor;
            }
        }
        public uint firmwareVersionNonFunc
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return 0;
                }
                return deviceInfoMonitor_.firmwareVersionNonFunc;
            }
        }
        public PhysicalAddress deviceMacAddr
        {
            get
            {
                if (deviceInfoMonitor_ == null)
                {
                    return null;
                }
                return deviceInfoMonitor_.deviceMacAddr;
            }
        }

        /// <summary>
        /// Returns the dictionary currently in use by frame conversion, not a copy made for the
        /// caller.
        /// </summary>
        public Dictionary<ChannelId, double[]> valuesToIgnore
        {
            get
            {
                return valuesToIgnore_;
            }
        }

        /// <summary>
        /// Both lists are static and shared by every instance; each constructor appends the types
        /// it gets from the native library.
        /// </summary>
        public static List<DeviceType> deviceTypesSupported
        {
            get
            {
                return deviceTypesSupported_;
            }
        }
        public static List<DeviceType> deviceTypesSelectable
        {
            get
            {
                return deviceTypesSelectable_;
            }
        }

        static List<DeviceType> deviceTypesSupported_ = new List<DeviceType>();
        static List<DeviceType> deviceTypesSelectable_ = new List<DeviceType>();

        /// <summary>
        /// Returns the link time stored in the PE header of the assembly that called this method,
        /// converted to local time.
        /// </summary>
        public static DateTime retrieveLinkerTimestamp()
        {
            // GetCallingAssembly gives the assembly of the caller, so when another assembly calls
            // this method the timestamp is that assembly's, not this one's.
            string filePath = Assembly.GetCallingAssembly().Location;

            // The stream is closed only when the read throws; on success it stays open until it is
            // finalized.
            byte[] b = new byte[2048];
            Stream s = null;

            try
            {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            catch
            {
                if (s != null)
                {
                    s.Close();
                }
            }


            // Reads the PE header offset stored at byte 60 of the file; the COFF TimeDateStamp
            // sits 8 bytes past it, as seconds since 1970 UTC. Only the first 2048 bytes are read,
            // so a header offset beyond about 2036 would throw here. If opening or reading the
            // file failed, the buffer stays all zero and the offset read here is 0.
            int i = BitConverter.ToInt32(b, 60);
            // With a header offset of 128, the stamp is read from bytes 136 to 139.
            int secondsSince1970 = BitConverter.ToInt32(b, i + 8);
            // For example, a stamp of 86400 seconds gives 2 January 1970, 00:00 UTC, which
            // ToLocalTime then moves into the machine's time zone.
            DateTime linkTimestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            linkTimestamp = linkTimestamp.AddSeconds(secondsSince1970);
            linkTimestamp = linkTimestamp.ToLocalTime();

            return linkTimestamp;
        }

        //////////////////////////////////////////////////////////////////////////
        // helper methods
        //////////////////////////////////////////////////////////////////////////
        void calcValuesToIgnore()
        {
            // Without device info the type stays Unknown and falls to the default branch, which
            // ignores nothing in Distance, Z and Flags.
            DeviceType deviceType = DeviceType.Unknown;
            if (deviceInfoMonitor_ != null)
            {
                deviceType = deviceInfoMonitor_.deviceType;
            }

            // Every channel gets an entry, even an empty one, so lookups by channel never miss.
            Dictionary<ChannelId, double[]> values = new Dictionary<ChannelId, double[]>();
            values.Add(ChannelId.Ambient, new double[] { });
            values.Add(ChannelId.Amplitude, new double[] { });
            values.Add(ChannelId.Confidence, new double[] { });
            values.Add(ChannelId.GrayScale, new double[] { });
            values.Add(ChannelId.Phase, new double[] { });
            values.Add(ChannelId.Phase0, new double[] { });
            values.Add(ChannelId.Phase90, new double[] { });
            values.Add(ChannelId.Phase180, new double[] { });
            values.Add(ChannelId.Phase270, new double[] { });
            values.Add(ChannelId.RawPhase, new double[] { });
            values.Add(ChannelId.RawQ, new double[] { });
            values.Add(ChannelId.RawI, new double[] { });
            values.Add(ChannelId.Color, new double[] { });
            values.Add(ChannelId.Test, new double[] { });
            values.Add(ChannelId.X, new double[] { });
            values.Add(ChannelId.Y, new double[] { });
            values.Add(ChannelId.Balance, new double[] { });
            values.Add(ChannelId.Custom01, new double[] { });
            values.Add(ChannelId.Custom02, new double[] { });
            values.Add(ChannelId.Custom03, new double[] { });
            values.Add(ChannelId.Custom04, new double[] { });
            values.Add(ChannelId.Custom05, new double[] { });
            values.Add(ChannelId.Custom06, new double[] { });
            values.Add(ChannelId.Custom07, new double[] { });
            values.Add(ChannelId.Custom08, new double[] { });
            values.Add(ChannelId.Custom09, new double[] { });
            values.Add(ChannelId.Custom10, new double[] { });

            // Values listed per channel are treated as invalid pixel markers during frame
            // conversion. Ethernet devices mark 0, 1 and 0xffff in distance and 0, 1, 0x7fff and
            // -1 in Z. USB devices ignore flag values 1 to 31.
            switch (deviceType)
            {
                // Each branch adds Distance, Z and Flags exactly once, and none of the entries
                // above does, because Dictionary.Add throws on a key that is already present.
                case DeviceType.GenericEth:
                case DeviceType.Argos3dP33x:
                case DeviceType.Argos3dP321:
                case DeviceType.Argos3dP320:
                case DeviceType.Argos3dP310:
                case DeviceType.TimUp19kS3Eth:
                case DeviceType.TimUp19kS3PEth:
                case DeviceType.Sentis3dP509:
                case DeviceType.Sentis3dP510:
                case DeviceType.Sentis3dM530:
                case DeviceType.Sentis3dM100:
                case DeviceType.Sentis3dM520:
                case DeviceType.Sentis3dP513:
                    values.Add(ChannelId.Distance, new double[] { 0, 1, 0xffff });
                    values.Add(ChannelId.Z, new double[] { 0, 1, 0x7fff, -1 });
                    values.Add(ChannelId.Flags, new double[] { });
                    break;
                case DeviceType.GenericUsb:
                case DeviceType.TimUp19kS3Usb:
                case DeviceType.Argos3dP100:
                    values.Add(ChannelId.Distance, new double[] { 0 });
                    values.Add(ChannelId.Z, new double[] { 0 });
                    values.Add(ChannelId.Flags, new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 });
                    break;
                case DeviceType.GenericUart:
                case DeviceType.EPC610TofModule:
                    values.Add(ChannelId.Distance, new double[] { 0, 0xffff });
                    values.Add(ChannelId.Z, new double[] { });
                    values.Add(ChannelId.Flags, new double[] { });
                    break;
                default:
                    values.Add(ChannelId.Distance, new double[] { });
                    values.Add(ChannelId.Z, new double[] { });
                    values.Add(ChannelId.Flags, new double[] { });
                    break;
            }

            // The new dictionary is assigned only after it is complete, so a converting thread
            // sees either the old set or the full new one.
            valuesToIgnore_ = values;
        }

        //////////////////////////////////////////////////////////////////////////
        // LabJack implementation
        //////////////////////////////////////////////////////////////////////////
        LorvedorRegister[] labJacks_ = new LorvedorRegister[20];

        /// <summary>
        /// Local registers are served by bench equipment rather than the camera: the LFU, the Crk
        /// unit, LabJack pins and the pan-tilt head.
        /// </summary>
        Status readRegisterLocal(string name, out LorvedorRegister register)
        {
            // The LFU limits and ramps are write-only, because the drive is only written for these
            // values.
            if (name == LorvedorRegisterName.LfuMaxPosition.ToString() ||
                name == LorvedorRegisterName.LfuMinPosition.ToString() ||
                name == LorvedorRegisterName.LfuRampAcceleration.ToString() ||
                name == LorvedorRegisterName.LfuRampDeceleration.ToString() ||
                name == LorvedorRegisterName.LfuMaxVelocity.ToString())
            {
                // Asking for one of these registers returns IllegalOperation and no register; the
                // values can only be set through writeRegisterLocal.
                register = null;
                return Status.IllegalOperation;
            }
            // LfuPosition is read live from the drive over the serial port each time, so each read
            // costs a full command round trip.
            if (name == LorvedorRegisterName.LfuPosition.ToString())
            {
                double status = 1, position = 1;
                Status r = lfuReadStatus(out status, out position);
                if (r != Status.Ok)
                {
                    register = null;
                    return r;
                }

                register = newLorvedorRegister(name);
                // The position is written out as text in the current culture and read back through
                // parse.
                register.parse(position.ToString(CultureInfo.CurrentCulture));
                return Status.Ok;
            }
            // LfuOffset comes from the stored register, which the constructor gives defaults and
            // each LfuOffset write replaces; the drive is not asked.
            if (name == LorvedorRegisterName.LfuOffset.ToString())
            {
                register = new LorvedorRegister(lfuOffset_);
                return Status.Ok;
            }
            // Both out values start at 1 but lfuReadStatus sets them to 0 before anything can
            // fail, so a failed read reports 0.
            if (name==LorvedorRegisterName.LfuStatus.ToString())
            {
                double status = 1, position = 1;
                // A failed status read is ignored here; the register then reports status 0.
                lfuReadStatus(out status, out position);

                register = newLorvedorRegister(name);
                register.value = status;
                return Status.Ok;
            }
            // DummyRegister only stores and returns values, which makes it useful for testing the
            // register path without hardware.
            if (name == LorvedorRegisterName.DummyRegister.ToString())
            {
                register = new LorvedorRegister(dummyRegister_);
                return Status.Ok;
            }
            // Reading the port name before it was ever written gives NotConfigured rather than a
            // default port.
            if (name == LorvedorRegisterName.CrkPortname.ToString())
            {
                if (crkPortname_ == null)
                {
                    register = null;
                    return Status.NotConfigured;
                }
                register = new LorvedorRegister(crkPortname_);
                return Status.Ok;
            }
            // CrkInit acts only when written; a read always returns a register with value 0.
            if (name == LorvedorRegisterName.CrkInit.ToString())
            {
                register = newLorvedorRegister(name);
                register.value = 0;
                return Status.Ok;
            }
            // Each of the four fields comes back as 1, -1 or 0 for unknown, as crkReadStatus
            // decodes them from the unit's status byte.
            if (name == LorvedorRegisterName.CrkMove.ToString())
            {
                int lr0, ud0, lr1, ud1;
                Status r = crkReadStatus(out lr0, out ud0, out lr1, out ud1);
                if (r != Status.Ok)
                {
                    register = null;
                    return r;
                }

                register = newLorvedorRegister(name);
                // These field names are the same ones writeRegisterLocal reads for CrkMove, so a
                // register read here can be changed and written back.
                register["RightNotLeft0"] = lr0;
                register["UpNotDown0"] = ud0;
                register["RightNotLeft1"] = lr1;
                register["UpNotDown1"] = ud1;

                return Status.Ok;
            }
            // LabJack pin names connect the device on first use.
            if (ljToChannel(name) != -1)
            {
                // Reading a LabJack pin connects the U3 first if needed; a failed connect returns
                // its own status and no register.
                if (u3_ == null)
                {
                    Status r = ljConnect();
                    if (r != Status.Ok)
                    {
                        register = null;
                        return r;
                    }
                }
                return ljRead(name, out register);
            }
            // LabJackCommon never connects by itself; only writing Connected as 1 does that.
            if (name == LorvedorRegisterName.LabJackCommon.ToString())
            {
                if (u3_ == null)
                {
                    // Before connecting, a fresh default register is returned, so Connected reads
                    // as 0.
                    register = newLorvedorRegister(LorvedorRegisterName.LabJackCommon.ToString());
                }
                else
                {
                    register = new LorvedorRegister(labJackCommon_);
                }
                return Status.Ok;
            }

            // Reading the port name before it was ever written gives NotConfigured rather than a
            // default port.
            if (name == LorvedorRegisterName.PanTiltPortname.ToString())
            {
                if (panTiltPortname_ == null)
                {
                    register = null;
                    return Status.NotConfigured;
                }
                register = new LorvedorRegister(panTiltPortname_);
                return Status.Ok;
            }
            // PanTilt sends a command when written and has no state to read, so reading it is
            // refused.
            if (name == LorvedorRegisterName.PanTilt.ToString())
            {
                register = null;
                return Status.IllegalOperation;
            }
            // The stored response holds the last position query result as its raw value, until a
            // write of 0 clears it.
            if (name == LorvedorRegisterName.PanTiltResponse.ToString())
            {
                if (panTiltResponse_==null)
                {
                    register = null;
                    return Status.NotConfigured;
                }
                register = new LorvedorRegister(panTiltResponse_);
                return Status.Ok;
            }

            // Names in the local range that match none of the checks above end up here.
            register = null;
            return Status.NotSupported;
        }

        /// <summary>
        /// Routes a local register write by its name. Some writes act on hardware at once (LFU
        /// commands, Crk init and move, LabJack pins, pan-tilt), while others only store the
        /// register for later commands (port names, offset, dummy).
        /// </summary>
        Status writeRegisterLocal(LorvedorRegister register)
        {
            // The velocity is taken from the register's field named with its unit and sent to the
            // drive unchanged, with no offset applied.
            if (register.name == LorvedorRegisterName.LfuMaxVelocity.ToString())
            {
                return lfuSetMaxVelocity(register["LfuMaxVelocity [mm/s]"]);
            }
            if (register.name == LorvedorRegisterName.LfuPosition.ToString())
            {
                // Moving is refused until LfuOffset has been written, because every position is
                // shifted by that offset.
                if (lfuOffset_["Initialized"] == 0)
                {
                    raiseInfoEvent(Status.RegisterLocalError, "You have to set LfuOffset before I let you move the lfu");
                    return Status.RegisterLocalError;
                }
                // lfuGoAbs blocks the caller until the drive stops, reports an error, or a minute
                // has passed.
                return lfuGoAbs(register.value);
            }
            if (register.name == LorvedorRegisterName.LfuOffset.ToString())
            {
                // Calibrate acts once: it is cleared before the copy is stored, so the saved
                // register does not trigger it again.
                if (register["Calibrate"] > 0)
                {
                    // The caller's register is changed too, since the field is set to 0 on the
                    // object that was passed in.
                    register["Calibrate"] = 0;
                    // A failed calibration returns before the offset is stored, so the old offset
                    // and its Initialized flag stay in force.
                    Status r = lfuCalibrate();
                    if (r!=Status.Ok)
                    {
                        return r;
                    }
                }

                lfuOffset_ = new LorvedorRegister(register);
                // Initialized is set on the stored register only, so any later LfuOffset write
                // also marks the offset as set, whatever Initialized it carried.
                lfuOffset_["Initialized"] = 1;
                return Status.Ok;
            }
            if (register.name == LorvedorRegisterName.LfuMaxPosition.ToString())
            {
                // The limit is converted with the offset stored at this moment, so LfuOffset
                // should be written before the limits; a later offset change does not move limits
                // already sent.
                return lfuSetMaxPosition(register["LfuMaxPosition [mm]"]);
            }
            if (register.name == LorvedorRegisterName.LfuMinPosition.ToString())
            {
                return lfuSetMinPosition(register["LfuMinPosition [mm]"]);
            }
            if (register.name == LorvedorRegisterName.LfuRampAcceleration.ToString())
            {
                return lfuSetRampAcceleration(register["LfuRampAcceleration [mm/s^2]"]);
            }
            if (register.name == LorvedorRegisterName.LfuRampDeceleration.ToString())
            {
                return lfuSetRampDeceleration(register["LfuRampDeceleration [mm/s^2]"]);
            }
            // LfuStatus only reflects the drive's state and cannot be written.
            if (register.name == LorvedorRegisterName.LfuStatus.ToString())
            {
                return Status.IllegalOperation;
            }
            if (register.name == LorvedorRegisterName.DummyRegister.ToString())
            {
                // Whatever is written here comes back on the next DummyRegister read.
                dummyRegister_ = new LorvedorRegister(register);
                return Status.Ok;
            }
            if (register.name == LorvedorRegisterName.CrkPortname.ToString())
            {
                // No port is opened here; the next Crk command opens "COM" followed by this
                // register's CrkPortname field, for example "COM3" for a value of 3.
                crkPortname_ = new LorvedorRegister(register);
                return Status.Ok;
            }
            if (register.name == LorvedorRegisterName.CrkInit.ToString())
            {
                // Any value written to CrkInit starts the init command, and only the status of
                // that exchange is returned.
                Status r = crkInit();
                if (r!=Status.Ok)
                {
                    return r;
                }
                return Status.Ok;
            }
            if (register.name == LorvedorRegisterName.CrkMove.ToString())
            {
                // The values are cast to int and only their sign matters: below 0, above 0, or 0,
                // as crkMovePanTiltUnit handles them.
                return crkMovePanTiltUnit((int)register["RightNotLeft0"], (int)register["UpNotDown0"], (int)register["RightNotLeft1"], (int)register["UpNotDown1"]);
            }
            if (ljToChannel(register.name) != -1)
            {
                // Writing a LabJack pin connects the U3 first if needed, as a read does.
                if (u3_ == null)
                {
                    Status r = ljConnect();
                    if (r != Status.Ok)
                    {
                        return r;
                    }
                }
                return ljWrite(register);
            }
            if (register.name==LorvedorRegisterName.LabJackCommon.ToString())
            {
                // The order is connect, then reset, then disconnect, so a single write can connect
                // and reset, or reset and disconnect.
                if (u3_ == null && register["Connected"]==1)
                {
                    // Connected written as 1 while a U3 is already connected does nothing here,
                    // and ljConnect itself also returns Ok at once when u3_ is set.
                    Status r = ljConnect();
                    if (r!=Status.Ok)
                    {
                        return r;
                    }
                }
                if (u3_!=null && register["Reset"]==1)
                {
                    Status r = ljReset();
                    if (r != Status.Ok)
                    {
                        return r;
                    }
                }
                if (u3_!=null && register["Connected"]==0)
                {
                    Status r = ljDisconnect();
                    if (r != Status.Ok)
                    {
                        return r;
                    }
                }
                return Status.Ok;
            }

            if (register.name == LorvedorRegisterName.PanTiltPortname.ToString())
            {
                // A raw value of 0 closes the port. Writing the same port again only reopens it if
                // it was closed.
                if (register.rawValue==0)
                {
                    panTiltPortname_ = new LorvedorRegister(register);
                    // The close result is returned, but the new register is stored first, so a
                    // later write of the same nonzero port counts as a new port and opens it.
                    return panTiltCloseSerialPort();
                }
                if (panTiltPortname_!=null && panTiltPortname_.rawValue == register.rawValue)
                {
                    if (serialPortPanTilt_ == null || !serialPortPanTilt_.IsOpen)
                    {
                        // The open result is not checked here; if the port cannot be opened, this
                        // still returns Ok, and later PanTilt writes return RegisterLocalError
                        // because no port is open.
                        panTiltOpenSerialPort();
                    }
                    return Status.Ok;
                }
                panTiltPortname_ = new LorvedorRegister(register);
                panTiltOpenSerialPort();
                return Status.Ok;
            }
            if (register.name == LorvedorRegisterName.PanTilt.ToString())
            {
                // Motion commands return Ok before the bytes are written, while position queries
                // wait for the reply.
                return panTiltCommand(register);
            }
            if (register.name == LorvedorRegisterName.PanTiltResponse.ToString())
            {
                if (register.rawValue != 0)
                {
                    // Writing any nonzero value to PanTiltResponse is refused.
                    return Status.IllegalOperation;
                }
                // The only allowed write is 0, which clears the stored response, if any query has
                // stored one.
                if (panTiltResponse_ != null)
                {
                    panTiltResponse_.rawValue = 0;
                }
                return Status.Ok;
            }

            return Status.NotSupported;
        }

        /// <summary>
        /// Returns Ok at once when a U3 is already connected, so it is safe to call before every
        /// LabJack access.
        /// </summary>
        Status ljConnect()
        {
            if (u3_ != null)
            {
                return Status.Ok;
            }
            LabJack.LabJackUD.U3 u3;
            try
            {
                // Any exception from the driver while opening the U3 over USB is turned into
                // DeviceUnreachable, with its message raised as an info event.
                u3 = new LabJack.LabJackUD.U3(LJUD.CONNECTION.USB, null, true);
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.DeviceUnreachable, "LabJack: " + e.Message);
                return Status.DeviceUnreachable;
            }

            // The register is filled in before the config reads, because ljGet goes through u3_.
            labJackCommon_ = newLorvedorRegister(LorvedorRegisterName.LabJackCommon.ToString());
            labJackCommon_["Connected"] = 1;
            u3_ = u3;
            try
            {
                // Both values come from GET_CONFIG; if either read throws, the catch below reports
                // it while u3_ stays set.
                labJackCommon_["Id"] = ljGet(LJUD.IO.GET_CONFIG, (int)LJUD.CHANNEL.LOCALID, 0);
                labJackCommon_["SerialNumber"] = ljGet(LJUD.IO.GET_CONFIG, (int)LJUD.CHANNEL.SERIAL_NUMBER, 0);
                return Status.Ok;
            }
            catch (LabJackUDException e)
            {
                if (Debugger.IsAttached) Debugger.Break();
                raiseInfoEvent(Status.RegisterLocalError, e.Message);
                // After this failure u3_ stays set and Connected stays 1, so the next ljConnect
                // returns Ok at once without trying again.
                return Status.RegisterLocalError;
            }
        }
        /// <summary>
        /// Pin configurations in labJacks_ are kept, so a later reconnect does not reconfigure the
        /// pins until they are written again.
        /// </summary>
        Status ljDisconnect()
        {
            // LJUD.Close releases every LabJack handle the driver holds, not only this one.
            LJUD.Close();
            u3_ = null;
            return Status.Ok;
        }
        /// <summary>
        /// Resets the pin configuration in the U3; labJacks_ is left as it is, so the stored modes
        /// can differ from the hardware until each pin is written again.
        /// </summary>
        Status ljReset()
        {
            try
            {
                ljPut(LJUD.IO.PIN_CONFIGURATION_RESET, 0, 0, 0);
                return Status.Ok;
            }
            catch (LabJackUDException e)
            {
                if (Debugger.IsAttached) Debugger.Break();
                raiseInfoEvent(Status.RegisterLocalError, e.Message);
                return Status.RegisterLocalError;
            }
        }

        /// <summary>
        /// The caller has already checked that the name maps to a LabJack channel, so i is between
        /// 0 and 19. A pin that has never been written has no stored entry and returns
        /// NotConfigured.
        /// </summary>
        Status ljRead(string registerName, out LorvedorRegister register)
        {
            int i = ljToChannel(registerName);
            if (labJacks_[i] == null)
            {
                register = null;
                return Status.NotConfigured;
            }

            Status stat = Status.Ok;

            // Only inputs are read from the hardware; for outputs the last written Value is
            // returned.
            if (labJacks_[i]["I/O"] != 0)
            {
                try
                {
                    // Mode codes used throughout: 1 digital, 2 analog input, 3 analog output, 4
                    // counter.
                    switch ((int)labJacks_[i]["Mode"])
                    {
                        case 1://digital
                            // The stored entry's Value is updated in place, so later reads of an
                            // output pin still show the value from the last input read until the
                            // pin is written again.
                            labJacks_[i]["Value"] = ljGet(LJUD.IO.GET_DIGITAL_BIT, registerName, 0);
                            break;
                        case 2://analogInput
                            labJacks_[i]["Value"] = ljGet(LJUD.IO.GET_AIN, registerName, 0);
                            break;
                        case 3://analogOutput
                            register = null;
                            return Status.NotSupported;
                        case 4://counter
                            // The counter is always read on counter channel 0, whatever pin the
                            // register names.
                            int ch = 0;
                            labJacks_[i]["Value"] = ljGet(LJUD.IO.GET_COUNTER, ch, 0);
                            break;
                        default:
                            register = null;
                            return Status.NotSupported;
                    }
                }
                catch (LabJackUDException e)
                {
                    if (Debugger.IsAttached) Debugger.Break();
                    raiseInfoEvent(Status.RegisterLocalError, e.Message);
                    register = null;
                    return Status.RegisterLocalError;
                }
            }
            //ergebnis, "Value" ist gesetzt
            register = new LorvedorRegister(labJacks_[i]);
            return stat;
        }
        /// <summary>
        /// Configures or drives one LabJack pin from the register's "I/O" (0 output, other input)
        /// and "Mode" fields, then stores the register as the pin's known state for ljRead.
        /// </summary>
        Status ljWrite(LorvedorRegister register)
        {
            Status stat = Status.Ok;

            try
            {
                #region LabJack write by I/O and mode
                // As outputs only digital and counter are handled; an analog-output Mode returns
                // NotSupported.
                if (register["I/O"] == 0)
                {//Output
                    switch ((int)register["Mode"])
                    {
                        case 1://digital
                            // The value goes to the pin as the digital state, after switching the
                            // pin from analog to digital if needed.
                            stat = ljWriteDigital(u3_, register.name, register["Value"]);
                            break;
                        case 4://counter
                            stat = ljConfigAsCounter(u3_, register.name);
                            // Setting a pin to counter mode also marks it as an input in the
                            // stored copy.
                            register["I/O"] = 1;
                            break;
                        default:
                            stat = Status.NotSupported;
                            break;
                    }
                }
                else
                {//Input
                    // As inputs, digital, analog and counter are handled; other Mode values return
                    // NotSupported.
                    switch ((int)register["Mode"])
                    {
                        case 1://digital
                            stat = ljConfigAsDigitalInput(u3_, register.name);
                            break;
                        case 2://analogInput
                            stat = ljConfigAsAnalogInput(u3_, register.name);
                            break;
                        case 4://counter
                            stat = ljConfigAsCounter(u3_, register.name);
                            break;
                            
                        default:
                            stat = Status.NotSupported;
                            break;
                    }
                }
                #endregion
            }
            catch (LabJackUDException e)
            {
                if (Debugger.IsAttached) Debugger.Break();
                raiseInfoEvent(Status.RegisterLocalError, e.Message);
                return Status.RegisterLocalError;
            }

            //wichtig, besser ein register clonen als einzeln was zusammeklauben
            int ch = ljToChannel(register.name);
            // The register is stored after every write that did not throw, including writes that
            // returned NotSupported or InvalidParameter, so ljRead then reports the mode that was
            // asked for.
            labJacks_[ch] = new LorvedorRegister(register);
            return stat;
        }

        /// <summary>
        /// Fills the register as an analog input with no reading, setting Value to NaN, without
        /// touching the hardware.
        /// </summary>
        Status ljReadBackAnalogPin(U3 u3, ref LorvedorRegister register)
        {
            register["Value"] = double.NaN;
            register["I/O"] = 0;
            register["Mode"] = 2;//analogInput
            return Status.Ok;
        }
        /// <summary>
        /// On pins 0 to 15 the analog-enable bit is read first and cleared only when set, so a pin
        /// already digital costs one read and no extra write.
        /// </summary>
        Status ljWriteDigital(U3 u3, string registerName, double value)
        {
            if (ljCanAnalog(registerName))
            {
                double c = ljGet(LJUD.IO.GET_ANALOG_ENABLE_BIT, registerName, 0);
                if (c != 0)
                {//is analog, switch to digital
                    ljPut(LJUD.IO.PUT_ANALOG_ENABLE_BIT, registerName, 0, 0);
                }
            }
            ljPut(LJUD.IO.PUT_DIGITAL_BIT, registerName, value, 0);

            return Status.Ok;
        }
        /// <summary>
        /// Clears the pin's analog-enable bit and then reads its digital state; the state read is
        /// discarded.
        /// </summary>
        Status ljConfigAsDigitalInput(U3 u3, string registerName)
        {
            ljPut(LJUD.IO.PUT_ANALOG_ENABLE_BIT, registerName, 0, 0);//0 = digital, 1 = analog
            ljGet(LJUD.IO.GET_DIGITAL_BIT, registerName, 0);
            return Status.Ok;
        }
        /// <summary>
        /// Pins 16 to 19 cannot be analog and return NotSupported without a driver call.
        /// </summary>
        Status ljConfigAsAnalogInput(U3 u3, string registerName)
        {
            if (!ljCanAnalog(registerName))
            {
                return Status.NotSupported;
            }
            ljPut(LJUD.IO.PUT_ANALOG_ENABLE_BIT, registerName, 1, 0);//0 = digital, 1 = analog
            return Status.Ok;
        }

        /// <summary>
        /// Takes the counter on this pin by setting the timer/counter pin offset to the channel
        /// number and enabling counter 0, which is also the counter ljRead uses for Mode 4.
        /// </summary>
        Status ljConfigAsCounter(U3 u3, string registerName)
        {
            double c = ljToChannel(registerName);

            // Only channels 4 to 8 can be set as counter pins.
            if (c < 4 || c > 8)
            {
                return Status.InvalidParameter;
            }

            int numAvail = 0, numIn = 0;
            foreach (LorvedorRegisterName name in Enum.GetValues(typeof(LorvedorRegisterName)))
            {
                // Names 31 to 50 map to LabJack channels 0 to 19; the same range is used by
                // ljToChannel.
                if ((int)name >= 31 && (int)name <= 50)
                {
                    // Only pins already written have an entry; pins never configured do not count
                    // against the counter.
                    if (labJacks_[(int)name - 31] != null)
                    {
                        if (labJacks_[(int)name-31]["Mode"] == 3)
                        {//analogOut
                            numAvail++;
                        }
                        // The pin being configured is left out, so writing counter mode again on
                        // the same pin passes this check. For example, configuring channel 5 while
                        // channel 6 is stored as a counter gives numIn 1.
                        if ((int)name - 31 != c && labJacks_[(int)name - 31]["Mode"] == 4)
                        {//counter
                            numIn++;
                        }
                    }
                }
            }

            // The counter is configured only when no other pin is using analog-out or counter
            // mode. Any other case throws.
            if (numAvail == 0 && numIn == 0)
            {
                //counterPinOffsetConfig
                ljPut(LJUD.IO.PUT_CONFIG, (int)LJUD.CHANNEL.TIMER_COUNTER_PIN_OFFSET, c, 0);
                //counter enabled
                ljPut(LJUD.IO.PUT_COUNTER_ENABLE, 0, 1, 0);
                return Status.Ok;
            }

            throw new LabJackUDException("Not implemented");
        }

        /// <summary>
        /// Maps a register name to a LabJack channel, or -1. Enum.TryParse also accepts numeric
        /// text, so "35" maps to channel 4, and a name with enum value 31 maps to channel 0.
        /// </summary>
        int ljToChannel(string registerName)
        {
            LorvedorRegisterName d;
            if (Enum.TryParse(registerName, out d))
            {
                if ((int)d >= 31 && (int)d <= 50)
                {
                    return (int)d- 31;
                }
            }
            return -1;
        }

        /// <summary>
        /// A null name uses channel 0. Otherwise the channel comes from ljToChannel, so a name
        /// outside the LabJack range would pass -1 to the driver.
        /// </summary>
        double ljGet(LJUD.IO ioType, string registerName, int x1)
        {
            int ch = 0;
            if (registerName != null)
            {
                ch = ljToChannel(registerName);
            }
            return ljGet(ioType, ch, x1);
        }
        /// <summary>
        /// Any driver error becomes a LabJackUDException, which every caller in this class catches
        /// and reports as RegisterLocalError.
        /// </summary>
        double ljGet(LJUD.IO ioType, int channel, int x1)
        {
            double retVal = double.NaN;
            LJUD.LJUDERROR err = LJUD.eGet(u3_.ljhandle, ioType, channel, ref retVal, x1);
            if (err != LJUD.LJUDERROR.NOERROR)
            {
                throw new LabJackUDException(err);
            }
            return retVal;
        }
        /// <summary>
        /// A null name uses channel 0, as in ljGet.
        /// </summary>
        void ljPut(LJUD.IO ioType, string registerName, double val, int x1)
        {
            int ch = 0;
            if (registerName != null)
            {
                ch = ljToChannel(registerName);
            }
            ljPut(ioType, ch, val, x1);
        }
        /// <summary>
        /// Any driver error becomes a LabJackUDException, so every put must run inside a try that
        /// catches it.
        /// </summary>
        void ljPut(LJUD.IO ioType, int channel, double val, int x1)
        {
            LJUD.LJUDERROR err = LJUD.ePut(u3_.ljhandle, ioType, channel, val, x1);
            if (err != LJUD.LJUDERROR.NOERROR)
            {
                throw new LabJackUDException(err);
            }
        }
        bool ljCanAnalog(string registerName)
        {
            LorvedorRegisterName d;
            if (Enum.TryParse(registerName, out d))
            {
                // Only channels 0 to 15, names 31 to 46, can be analog.
                if ((int)d >= 31 && (int)d <= 46)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads the analog-enable bit from the hardware; any nonzero value counts as analog.
        /// </summary>
        bool ljIsAnalog(U3 u3, string registerName)
        {
            if (!ljCanAnalog(registerName))
            {
                return false;
            }
            int ch = ljToChannel(registerName);
            return Convert.ToBoolean(ljGet(LJUD.IO.GET_ANALOG_ENABLE_BIT, ch, 0));
        }

        /// <summary>
        /// Combines both reads into one number: -1 analog, 0 output, 1 input.
        /// </summary>
        double ljGetDigitalDir(U3 u3, string registerName)
        {
            bool analog = ljIsAnalog(u3, registerName);
            if (analog)
            {
                return -1;
            }

            // GET_DIGITAL_BIT_DIR returns 1 for output, so this gives 0 for output and 1 for
            // input. Analog pins give -1.
            return 1 - ljGet(LJUD.IO.GET_DIGITAL_BIT_DIR, registerName, 0);
        }

        //////////////////////////////////////////////////////////////////////////
        // LFU - linear force unit
        //////////////////////////////////////////////////////////////////////////

        public string lfuPortName { get; set; }
        /// <summary>
        /// Opens the LFU port at 115200 baud, 8 data bits, even parity, one stop bit, with a 1500
        /// ms read timeout. Failure, including an empty lfuPortName, which the SerialPort setter
        /// rejects, raises an info event and returns null.
        /// </summary>
        SerialPort lfuOpenSerialPort()
        {
            try
            {
                SerialPort serialPort = new SerialPort
                {
                    PortName = lfuPortName,
                    BaudRate = 115200,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.Even,
                    ReadTimeout = 1500
                };
                serialPort.Open();
                return serialPort;
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "LFU: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Collects characters up to the first '\n', which is dropped from the line. When the
        /// two-second limit ends the loop, the partial line is still returned as success, and the
        /// response parser decides whether it is usable.
        /// </summary>
        bool lfuReadLine(SerialPort serialPort, out string line)
        {
            line = "";
            try
            {
                char c = (char)serialPort.ReadChar();
                // The 2-second limit is checked only between characters; each ReadChar can still
                // wait up to the 1500 ms port timeout.
                long t = DateTime.Now.Add(TimeSpan.FromSeconds(2)).Ticks;
                while (c != '\n' && DateTime.Now.Ticks < t)
                {
                    line += c.ToString();
                    c = (char)serialPort.ReadChar();
                }
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "LFU: " + e.Message);
                return false;
            }
            return true;
        }
        void lfuCloseSerialPort(SerialPort serialPort)
        {
            serialPort.Close();
        }
        /// <summary>
        /// Reads and checks one reply while discarding the status and position, for commands whose
        /// reply carries no data.
        /// </summary>
        bool lfuReadResponse(SerialPort serialPort)
        {
            double status, position;
            return lfuReadResponse(serialPort, out status, out position);
        }
        /// <summary>
        /// Parses one LFU reply. Both out values are 0 unless a payload was parsed, and false means
        /// the reply was missing, malformed or a noack.
        /// </summary>
        bool lfuReadResponse(SerialPort serialPort, out double status, out double position)
        {
            status = position = 0;

            string line;
            if (!lfuReadLine(serialPort, out line))
            {
                return false;
            }

            if (!line.StartsWith("LP01"))
            {
                raiseInfoEvent(Status.RegisterLocalError, "LFU: response " + line);
                return false;
            }
            // A reply is "LP01", then "ackno" or "noack", then an optional payload. noack fails
            // without raising an event.
            line = line.Substring("LP01".Length);
            // A noack reply leaves the command's result to the caller, which then returns Unknown.
            if (line.StartsWith("noack"))
            {
                return false;
            }
            if (!line.StartsWith("ackno"))
            {
                raiseInfoEvent(Status.RegisterLocalError, "LFU: response LP01" + line);
                return false;
            }
            line = line.Substring("ackno".Length);

            // An "ackno" reply with nothing after it is a plain acknowledgement, as sent for
            // calibration and setting values.
            if (line.Length == 0)
            {
                return true;
            }
            
            // For example, "LP01ackno20|105.5" gives status 20 and raw position 105.5; with an
            // offset of 5 and Invert 0 the result is 100.5. The status is parsed in the current
            // culture.
            string[] items = line.Split('|');
            // Two fields are status|position. The position uses a decimal dot, whatever the
            // machine's culture. The raw position is then shifted by the offset and optionally
            // inverted, the reverse of lfuGoAbs.
            if (items.Length == 2 && double.TryParse(items[0], out status) && double.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out position))
            {
                position = position - lfuOffset_["LfuOffset [mm]"];
                if (lfuOffset_["Invert"] > 0)
                {
                    position = -position;
                }
                return true;
            }
            // Three fields carry a checksum and are not offset-corrected.
            if (items.Length == 3 && double.TryParse(items[0], out status) && double.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out position) && lfuGetChecksum(items[0] + items[1]) == items[2])
            {
                return true;
            }
            raiseInfoEvent(Status.RegisterLocalError, "LFU: response LP01ackno" + line);

            return false;
        }
        string lfuGetChecksum(string value)
        {
            // The checksum is the sum of the decimal digits, and other characters are skipped. For
            // "12.5" it is 1+2+5 = 8.
            int sum = 0;
            for (int i = 0; i< value.Length; i++)
            {
                byte b;
                if (byte.TryParse(value.Substring(i, 1), out b)){
                    sum += b;
                }
            }

            // The sum is returned as plain decimal text with no padding, so "99.9" gives "27".
            return sum.ToString();
        }

        /// <summary>
        /// Opens the port, sends one status request, and closes the port again, all under the LFU
        /// lock; the port is closed on every path once it was opened.
        /// </summary>
        public Status lfuReadStatus(out double status, out double position)
        {
            // The LFU port is opened and closed around each command, and locking on the port name
            // keeps commands from different threads apart. The name string must not be null.
            lock (lfuPortName)
            {
                status = position = 0;
                SerialPort serialPort = lfuOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }
                Status r = lfuReadStatus(serialPort, out status, out position);
                lfuCloseSerialPort(serialPort);
                return r;
            }
        }
        /// <summary>
        /// Sends a status request on a port the caller already opened and reads one reply. It does
        /// not lock or close the port, which lets lfuGoAbs poll repeatedly on one port.
        /// </summary>
        public Status lfuReadStatus(SerialPort serialPort, out double status, out double position)
        {
            status = position = 0;

            string cmd = "LP01rstat\n";
            try
            {
                serialPort.Write(cmd);
            }
            catch(Exception e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "LFU: " + e.Message);
                return Status.RegisterLocalError;
            }

            if (!lfuReadResponse(serialPort, out status, out position))
            {
                // A missing or rejected reply gives Unknown, while a failed write gives
                // RegisterLocalError.
                return Status.Unknown;
            }

            return Status.Ok;
        }

        /// <summary>
        /// Sends the calibration command and waits for one acknowledgement; the port is closed on
        /// every path once it was opened.
        /// </summary>
        Status lfuCalibrate()
        {
            lock (lfuPortName)
            {
                SerialPort serialPort = lfuOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }

                string cmd = "LP01calib\n";
                try
                {
                    serialPort.Write(cmd);
                }
                catch (Exception e)
                {
                    raiseInfoEvent(Status.RegisterLocalError, "LFU: " + e.Message);
                    lfuCloseSerialPort(serialPort);
                    return Status.RegisterLocalError;
                }

                if (!lfuReadResponse(serialPort))
                {
                    lfuCloseSerialPort(serialPort);
                    return Status.Unknown;
                }

                lfuCloseSerialPort(serialPort);
                return Status.Ok;
            }
        }
        /// <summary>
        /// Sends "LP01", the command word, the value and a checksum. For example, maxve with 12.34
        /// sends "LP01maxve12.3|6\n", because the digits of "12.3" add up to 6.
        /// </summary>
        Status lfuSetVar(string cmd, double value)
        {
            lock (lfuPortName)
            {
                SerialPort serialPort = lfuOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }

                string cmd2 = "LP01";
                // The value is formatted with one decimal and always a dot: 12.34 becomes "12.3".
                string val_s = value.ToString("F1", new CultureInfo("de-de")).Replace(",", ".");
                // The checksum is taken over the formatted text, so a negative value such as -5
                // sends "-5.0|5", the minus sign adding nothing.
                cmd2 = cmd2 + cmd + val_s + "|" + lfuGetChecksum(val_s) + "\n";
                try
                {
                    serialPort.Write(cmd2);
                }
                catch (Exception e)
                {
                    raiseInfoEvent(Status.RegisterLocalError, "LFU: " + e.Message);
                    lfuCloseSerialPort(serialPort);
                    return Status.RegisterLocalError;
                }

                if (!lfuReadResponse(serialPort))
                {
                    lfuCloseSerialPort(serialPort);
                    return Status.Unknown;
                }

                lfuCloseSerialPort(serialPort);
                return Status.Ok;
            }
        }

        /// <summary>
        /// The velocity is sent unchanged; only position values go through the offset and invert
        /// conversion.
        /// </summary>
        public Status lfuSetMaxVelocity(double velocity)
        {
            return lfuSetVar("maxve", velocity);
        }
        /// <summary>
        /// For example, with Invert 1 and an offset of 100, a user limit of 20 becomes -20 + 100 =
        /// 80 in drive coordinates.
        /// </summary>
        public Status lfuSetMaxPosition(double position)
        {
            // Limits given to the user are turned into drive coordinates: first inverted if
            // needed, then shifted by the offset. This is the reverse of lfuReadResponse.
            if (lfuOffset_["Invert"] > 0)
            {
                position = -position;
            }
            position += lfuOffset_["LfuOffset [mm]"];
            return lfuSetVar("opmax", position);
        }
        /// <summary>
        /// Converted the same way as the maximum, so with Invert set the user's minimum lands on
        /// the drive's other side of the offset.
        /// </summary>
        public Status lfuSetMinPosition(double position)
        {
            if (lfuOffset_["Invert"] > 0)
            {
                position = -position;
            }
            position += lfuOffset_["LfuOffset [mm]"];
            return lfuSetVar("opmin", position);
        }
        public Status lfuSetRampAcceleration(double acceleration)
        {
            return lfuSetVar("rampa", acceleration);
        }
        public Status lfuSetRampDeceleration(double deceleration)
        {
            return lfuSetVar("rampd", deceleration);
        }
        
        /// <summary>
        /// Moves the LFU to a position in user coordinates and blocks until it stops. With Invert 1
        /// and offset 100, target 20 is sent as 80, and a reported 80 reads back as -(80 - 100) =
        /// 20, which passes the 1 mm check.
        /// </summary>
        public Status lfuGoAbs(double position)
        {
            double pos = position;
            if (lfuOffset_["Invert"] > 0)
            {
                pos = -pos;
            }
            pos += lfuOffset_["LfuOffset [mm]"];

            // The result of the move command is replaced by the polling result below.
            Status r = lfuSetVar("goabs", pos);

            //blocking wait

            lock (lfuPortName)
            {
                // The move command was sent and its port closed by lfuSetVar; polling then uses a
                // port of its own held for the whole wait.
                SerialPort serialPort = lfuOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }

                // Status is polled every 250 ms for up to one minute. The ones digit reports limit
                // switches and limits, the tens digit reports the drive state.
                long t = DateTime.Now.Add(TimeSpan.FromMinutes(1)).Ticks;
                while (DateTime.Now.Ticks < t)
                {
                    // The first status request follows 250 ms after the move command, and each
                    // later one 250 ms after the previous.
                    Thread.Sleep(250);

                    double lfuStatus;
                    double position_;
                    r = lfuReadStatus(serialPort, out lfuStatus, out position_);
                    if (r != Status.Ok)
                    {
                        lfuCloseSerialPort(serialPort);
                        return r;
                    }

                    // Ones digits 1 to 4 end the move with an error event at once, before the tens
                    // digit is looked at.
                    if (lfuStatus % 10 == 1)
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "Positiver Endschalter");
                        return Status.RegisterLocalError;
                    }
                    if (lfuStatus % 10 == 2)
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "Negativer Endschalter");
                        return Status.RegisterLocalError;
                    }
                    if (lfuStatus % 10 == 3)
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "Max Poslimit erreicht");
                        return Status.RegisterLocalError;
                    }
                    if (lfuStatus % 10 == 4)
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "Min Poslimit erreicht");
                        return Status.RegisterLocalError;
                    }
                    // For example, status 20 gives a tens digit of 2 and counts as standstill.
                    if ((lfuStatus / 10) % 10 == 2) //standstill -> busy=0
                    {
                        // A standstill counts as success only within 1 mm of the target, in user
                        // coordinates.
                        if (Math.Abs(position_ - position) < 1)
                        {
                            lfuCloseSerialPort(serialPort);
                            return Status.Ok;
                        }
                        else
                        {
                            lfuCloseSerialPort(serialPort);
                            raiseInfoEvent(Status.RegisterLocalError, "Drive stands still");
                            return Status.RegisterLocalError;
                        }
                    }
                    if ((lfuStatus / 10) % 10 == 3) //error
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "General error");
                        return Status.RegisterLocalError;
                    }
                    if ((lfuStatus / 10) % 10 == 4) //disabled
                    {
                        lfuCloseSerialPort(serialPort);
                        raiseInfoEvent(Status.RegisterLocalError, "Drive disabled");
                        return Status.RegisterLocalError;
                    }
                }

                // Reaching this point means a full minute passed with the drive neither stopping
                // nor reporting an error.
                lfuCloseSerialPort(serialPort);
                raiseInfoEvent(Status.Timeout, "LFU: Position not reached within timeout");
                return Status.Timeout;
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // Crockets et al
        //////////////////////////////////////////////////////////////////////////
        SerialPort crkOpenSerialPort()
        {
            // Opens the Crk port at 19200 baud, 8 data bits, no parity, one stop bit, with a 1500
            // ms read timeout; failure raises an info event and returns null.
            try
            {
                SerialPort serialPort = new SerialPort
                {
                    PortName = "COM" + crkPortname_["CrkPortname"],
                    BaudRate = 19200,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    ReadTimeout = 1500
                };
                serialPort.Open();
                return serialPort;
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "Crk: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Sends a command and checks the echo while discarding the response byte.
        /// </summary>
        Status crkSendCommandReadResponse(SerialPort serialPort, byte[] cmd)
        {
            byte response;
            return crkSendCommandReadResponse(serialPort, cmd, out response);
        }
        /// <summary>
        /// Writes the 4-byte command and expects 4 bytes back: the bitwise inverse of the command
        /// code, address 0x01, a response byte and their XOR. For command 0x02 and response 0x0A
        /// the unit must send FD 01 0A F6.
        /// </summary>
        Status crkSendCommandReadResponse(SerialPort serialPort, byte[] cmd, out byte response)
        {
            response = 0;
            try
            {
                serialPort.Write(cmd, 0, cmd.Length);
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "Crk: " + e.Message);
                return Status.RegisterLocalError;
            }

            try
            {
                byte cmd_echo = (byte)serialPort.ReadByte();
                byte addr_echo = (byte)serialPort.ReadByte();
                byte response_ = (byte)serialPort.ReadByte();
                byte chksum = (byte)serialPort.ReadByte();
                
                //~cmd
                if (cmd_echo != (byte)~cmd[0])
                {
                    raiseInfoEvent(Status.RegisterLocalError, "Wrong command code");
                    return Status.RegisterLocalError;
                }

                if (addr_echo != 0x01)
                {
                    raiseInfoEvent(Status.RegisterLocalError, "Wrong address");
                    return Status.RegisterLocalError;
                }

                //cmd ^ addr ^ response
                if (chksum != (byte)(cmd_echo ^ addr_echo ^ response_))
                {
                    raiseInfoEvent(Status.RegisterLocalError, "Wrong checksum");
                    return Status.RegisterLocalError;
                }

                // The response is handed out only after all three checks pass; on any failure it
                // stays 0.
                response = response_;
            }
            catch (InvalidOperationException e)
            {
                raiseInfoEvent(Status.RegisterLocalError, "Crk: " + e.Message);
                return Status.RegisterLocalError;
            }
            catch (TimeoutException e)
            {
                raiseInfoEvent(Status.Timeout, "Crk: " + e.Message);
                return Status.Timeout;
            }

            return Status.Ok;
        }
        void crkCloseSerialPort(SerialPort serialPort)
        {
            serialPort.Close();
        }

        /// <summary>
        /// Sends the init command once and returns the exchange status; the response byte is not
        /// used.
        /// </summary>
        Status crkInit()
        {
            if (crkPortname_ == null)
            {
                return Status.NotConfigured;
            }
            lock (crkPortname_)
            {
                SerialPort serialPort = crkOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }

                // The checksum byte stays 0 here, which equals the XOR of these bytes.
                byte[] cmd = { 0x01, 0x01, 0x00, 0x00 };


                byte response;
                Status r = crkSendCommandReadResponse(serialPort, cmd, out response);

                // The port is closed whether or not the exchange succeeded.
                crkCloseSerialPort(serialPort);

                return r;
            }
        }

        /// <summary>
        /// Asks the unit for its status byte and decodes the position of both pan-tilt pairs from
        /// it. The port is closed on every path once opened.
        /// </summary>
        Status crkReadStatus(out int leftRight0, out int upDown0, out int leftRight1, out int upDown1)
        {
            leftRight0 = upDown0 = leftRight1 = upDown1 = 0;//0=unbestimmt
            if (crkPortname_ == null)
            {
                return Status.NotConfigured;
            }
            lock (crkPortname_)
            {
                SerialPort serialPort = crkOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }

                Status r;

                byte[] cmd = { 0x02, 0x01, 0x00, 0x00 };
                // The last byte is the XOR of the first three: 0x02 ^ 0x01 ^ 0x00 = 0x03.
                cmd[3] = (byte)(cmd[0] ^ cmd[1] ^ cmd[2]);

                byte response;
                r = crkSendCommandReadResponse(serialPort, cmd, out response);
                if (r != Status.Ok)
                {
                    crkCloseSerialPort(serialPort);
                    return r;
                }

                // Each axis uses two bits: a valid bit (bits 1, 3, 5, 7) and a direction bit below
                // it. An axis whose valid bit is clear stays 0.
                if ((response & (1 << 1)) > 0)
                {
                    // For example, response 0x0B has bits 0, 1 and 3 set, giving leftRight0 = 1,
                    // upDown0 = -1, and 0 for both axes of the second pair.
                    leftRight0 = ((response & (1 << 0)) != 0) ? (1) : (-1);
                }
                if ((response & (1 << 3)) > 0)
                {
                    upDown0 = ((response & (1 << 2)) != 0) ? (1) : (-1);
                }
                if ((response & (1 << 5)) > 0)
                {
                    leftRight1 = ((response & (1 << 4)) != 0) ? (1) : (-1);
                }
                if ((response & (1 << 7)) > 0)
                {
                    upDown1 = ((response & (1 << 6)) != 0) ? (1) : (-1);
                }

                crkCloseSerialPort(serialPort);
                return Status.Ok;
            }
        }
        /// <summary>
        /// Sends one or two commands per axis in the order leftRight0, upDown0, leftRight1,
        /// upDown1, and stops at the first failed exchange, closing the port before returning its
        /// status.
        /// </summary>
        Status crkMovePanTiltUnit(int leftRight0, int upDown0, int leftRight1, int upDown1)
        {
            Status r;

            if (crkPortname_ == null)
            {
                return Status.NotConfigured;
            }
            lock (crkPortname_)
            {
                SerialPort serialPort = crkOpenSerialPort();
                if (serialPort == null)
                {
                    return Status.RegisterLocalError;
                }
                
                // For each axis, a negative value sends command 0x07 then 0x06, a positive value
                // sends 0x06 twice, and 0 sends 0x07 on the second bit only. The two bits per axis
                // are 0x01/0x02, 0x04/0x08, 0x10/0x20 and 0x40/0x80.
                if (leftRight0 < 0)
                {//links
                    // With the XOR rule this frame is 07 01 01 07.
                    byte[] cmd1 = { 0x07, 0x01, 0x01, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    // This frame is 06 01 02 05; every frame here ends with the XOR of its first
                    // three bytes.
                    byte[] cmd2 = { 0x06, 0x01, 0x02, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else if (leftRight0 > 0)
                {//rechts
                    byte[] cmd1 = { 0x06, 0x01, 0x01, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x02, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else
                {
                    // A zero value sends only the 0x07 command, on the second bit of the axis.
                    byte[] cmd1 = { 0x07, 0x01, 0x02, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }

                if (upDown0 < 0)
                {//unten
                    // The up-down axis of the first pair uses bits 0x04 and 0x08, with the same
                    // 0x07/0x06 pattern as the left-right axis.
                    byte[] cmd1 = { 0x07, 0x01, 0x04, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x08, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else if (upDown0 > 0)
                {//hoch
                    byte[] cmd1 = { 0x06, 0x01, 0x04, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x08, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else
                {
                    byte[] cmd1 = { 0x07, 0x01, 0x08, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }

                if (leftRight1 < 0)
                {
                    // The second pair repeats the same pattern on bits 0x10 and 0x20, then 0x40
                    // and 0x80.
                    byte[] cmd1 = { 0x07, 0x01, 0x10, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x20, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else if (leftRight1 > 0)
                {
                    byte[] cmd1 = { 0x06, 0x01, 0x10, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x20, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else
                {
                    byte[] cmd1 = { 0x07, 0x01, 0x20, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }

                if (upDown1 < 0)
                {
                    byte[] cmd1 = { 0x07, 0x01, 0x40, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x80, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else if (upDown1 > 0)
                {
                    byte[] cmd1 = { 0x06, 0x01, 0x40, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }

                    byte[] cmd2 = { 0x06, 0x01, 0x80, 0x00 };
                    cmd2[3] = (byte)(cmd2[0] ^ cmd2[1] ^ cmd2[2]);
                    r = crkSendCommandReadResponse(serialPort, cmd2);
                    if (r != Status.Ok)
                    {
                        crkCloseSerialPort(serialPort);
                        return r;
                    }
                }
                else
                {
                    byte[] cmd1 = { 0x07, 0x01, 0x80, 0x00 };
                    cmd1[3] = (byte)(cmd1[0] ^ cmd1[1] ^ cmd1[2]);
                    // The last command's result is returned without an early close, and the port
                    // is closed just below.
                    r = crkSendCommandReadResponse(serialPort, cmd1);
                }

                crkCloseSerialPort(serialPort);
            }
            return r;
        }

        //////////////////////////////////////////////////////////////////////////
        // panTilt
        //////////////////////////////////////////////////////////////////////////
        public enum PanTiltCommand
        {
            /// <summary>
            /// None is not handled in panTiltCommand's switch, so its two data bytes stay 0.
            /// </summary>
            None = -1,
            Stop = 0,

            /// <summary>
            /// Directions are bit values and combine by addition: LeftUp is Left 4 plus Up 8,
            /// RightDown is Right 2 plus Down 16.
            /// </summary>
            Up = 8,
            Down = 16,
            Left = 4,
            Right = 2,

            LeftUp = 12,
            RightUp = 10,
            LeftDown = 20,
            RightDown = 18,

            /// <summary>
            /// The preset commands carry the preset number in the second data byte.
            /// </summary>
            SetPreset = 3,
            ClearPreset = 5,
            GoToPreset = 7,

            /// <summary>
            /// The two queries are the only commands that wait for and store a reply.
            /// </summary>
            QueryPanPosition = 0x51,
            QueryTiltPosition = 0x53
        };
        
        /// <summary>
        /// Unlike the LFU and Crk ports, this port stays open between commands until
        /// PanTiltPortname is written as 0 or another port is opened.
        /// </summary>
        SerialPort serialPortPanTilt_;

        /// <summary>
        /// Opens the pan-tilt port at 9600 baud, 8 data bits, no parity, one stop bit, with a 500
        /// ms read timeout. A failure returns null without an info event and leaves the field
        /// holding the unopened port object.
        /// </summary>
        SerialPort panTiltOpenSerialPort()
        {
            lock (panTiltPortname_)
            {
                try
                {
                    serialPortPanTilt_ = new SerialPort
                    {
                        PortName = "COM" + panTiltPortname_["SerialPort"],
                        BaudRate = 9600,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        Parity = Parity.None,
                        ReadTimeout = 500
                    };
                    serialPortPanTilt_.Open();
                    return serialPortPanTilt_;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// With no port created yet there is nothing to close and Ok is returned.
        /// </summary>
        Status panTiltCloseSerialPort()
        {
            lock (panTiltPortname_)
            {
                try
                {
                    serialPortPanTilt_?.Close();
                }
                catch (IOException e)
                {
                    raiseInfoEvent(Status.RegisterLocalError, "PanTilt: " + e.Message);
                    return Status.RegisterLocalError;
                }
                return Status.Ok;
            }
        }
        /// <summary>
        /// Builds a 7-byte frame from the register's Address, Command, Value1 and Value2 fields.
        /// Queries are sent and answered under the lock on this thread, while other commands are
        /// queued to the thread pool and Ok is returned at once.
        /// </summary>
        Status panTiltCommand(LorvedorRegister regPanTilt)
        {
            byte[] cmd = new byte[7];
            // The frame is 7 bytes: sync 0xff, address, 0, command, two data bytes, and a
            // checksum.
            cmd[0] = 0xff;
            cmd[1] = (byte)regPanTilt["Address"];
            cmd[2] = 0x00;
            cmd[3] = (byte)regPanTilt["Command"];
            // Commands not listed in the switch keep both data bytes at 0.
            switch((PanTiltCommand)(int)regPanTilt["Command"])
            {
                case PanTiltCommand.Left:
                case PanTiltCommand.Right:
                case PanTiltCommand.Up:
                case PanTiltCommand.LeftUp:
                case PanTiltCommand.RightUp:
                case PanTiltCommand.Down:
                case PanTiltCommand.LeftDown:
                case PanTiltCommand.RightDown:
                    cmd[4] = (byte)regPanTilt["Value1"];
                    cmd[5] = (byte)regPanTilt["Value2"];
                    break;
                case PanTiltCommand.Stop:
                    cmd[4] = 0x00;
                    cmd[5] = 0x00;
                    break;
                case PanTiltCommand.SetPreset:
                case PanTiltCommand.ClearPreset:
                case PanTiltCommand.GoToPreset:
                    cmd[4] = 0x00;
                    cmd[5] = (byte)regPanTilt["Value1"];
                    break;
                case PanTiltCommand.QueryPanPosition:
                    cmd[4] = 0x00;
                    cmd[5] = 0x00;
                    break;
                case PanTiltCommand.QueryTiltPosition:
                    cmd[4] = 0x00;
                    cmd[5] = 0x00;
                    break;
            }
            // The checksum takes the sum of bytes 1 to 5 modulo 0x100. For example, 1+0+8+0x20+0 =
            // 41.
            cmd[6] = (byte)((cmd[1]+cmd[2]+cmd[3]+cmd[4]+cmd[5])%0x100);

            if ((int)regPanTilt["Command"] == (int)PanTiltCommand.QueryPanPosition || (int)regPanTilt["Command"] == (int)PanTiltCommand.QueryTiltPosition)
            {
                lock (panTiltPortname_)
                {
                    if (serialPortPanTilt_ == null || !serialPortPanTilt_.IsOpen)
                    {
                        return Status.RegisterLocalError;
                    }

                    serialPortPanTilt_.Write(cmd, 0, cmd.Length);
                    byte[] b = new byte[7];
                    // The query reply carries the position in its two data bytes; PanTiltResponse
                    // reads it from here.
                    try
                    {
                        serialPortPanTilt_.Read(b, 0, 7);
                    }
                    catch (TimeoutException e)
                    {
                        raiseInfoEvent(Status.Timeout, "PanTilt: " + e.Message);
                        return Status.Timeout;
                    }
                    panTiltResponse_ = newLorvedorRegister(LorvedorRegisterName.PanTiltResponse.ToString());
                    // For example, reply data bytes 0x01 and 0x2C give a stored value of 300.
                    panTiltResponse_.rawValue = (ulong)(b[4] << 8 | b[5]);
                }
            }
            else
            {
                if (serialPortPanTilt_ == null || !serialPortPanTilt_.IsOpen)
                {
                    return Status.RegisterLocalError;
                }

                // Motion commands are written on the thread pool so the caller is not blocked. The
                // lock keeps writes in order with open and close.
                ThreadPool.QueueUserWorkItem((object o) => {
                    lock (panTiltPortname_)
                    {
                        try
                        {
                            serialPortPanTilt_.Write(cmd, 0, cmd.Length);
                        }
                        catch (Exception e)
                        {
                            raiseInfoEvent(Status.RegisterLocalError, "PanTilt: " + e.Message);
                        }
                    }
                });
            }

            return Status.Ok;
        }

        //////////////////////////////////////////////////////////////////////////
        // protected methods
        //////////////////////////////////////////////////////////////////////////
        public string errorMessageFromConstructor = "";
        /// <summary>
        /// Loads the device-type lists from the native library, collects any load errors in
        /// errorMessageFromConstructor instead of throwing, and sets default LfuOffset and
        /// DummyRegister values.
        /// </summary>
        public JalveTia()
        {
            // An empty port name makes every LFU command fail to open its port, until lfuPortName
            // is set.
            lfuPortName = "";

            handle_ = IntPtr.Zero;
            deviceInfoMonitor_ = null;
            // With no device info yet this gives the default ignore lists.
            calcValuesToIgnore();

            // Room for 30 device types; dtNum tells the native call how many fit.
            ushort[] genericDeviceTypes = new ushort[30];
            uint dtNum = (uint)genericDeviceTypes.Length;

            //first, fill all device types known by the dll
            deviceTypesSelectable_.AddRange(LorvedorTofApiHelper.deviceTypesGeneric);

            try
            {
                uint a = 0, b = 0, c = 0;
                //wenn die LorvedorTofApi.dll nicht da ist, kommt gleich eine DllNotFoundException exception
                if (LorvedorTofApi.getVersion(ref a, ref b, ref c, IntPtr.Zero, 0, genericDeviceTypes, ref dtNum) == Status.Ok)
                {
                    for (int i = 0; i < dtNum; i++)
                    {
                        // Only the first dtNum entries are valid; the native call sets dtNum to
                        // the count it filled.
                        deviceTypesSelectable_.Add((DeviceType)genericDeviceTypes[i]);
                        deviceTypesSupported_.Add((DeviceType)genericDeviceTypes[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // If the native DLL is missing, both lists are emptied, including the generic
                // types added above, so nothing is offered for selection.
                deviceTypesSupported_.Clear();
                deviceTypesSelectable_.Clear();
                errorMessageFromConstructor += "LorvedorTofApi.dll could not be loaded." + Environment.NewLine;
                errorMessageFromConstructor += "Either the file or one of its dependencies is missing. For example:" + Environment.NewLine;
                errorMessageFromConstructor += " - Microsoft Visual C++ Redistributable for Visual Studio 2015 (from the Microsoft homepage)" + Environment.NewLine;
                errorMessageFromConstructor += e.Message + Environment.NewLine;
                errorMessageFromConstructor += e.StackTrace + Environment.NewLine;

                if (Debugger.IsAttached) Debugger.Break();
            }


            // The helper's init message is appended after any DLL error, separated by a blank
            // line.
            string s = LorvedorTofApiHelper.init();
            if (!string.IsNullOrWhiteSpace(errorMessageFromConstructor))
            {
                errorMessageFromConstructor += Environment.NewLine;
            }
            errorMessageFromConstructor += s;

            // The default LfuOffset has Initialized as 0, so moving the LFU is refused until the
            // offset has been written once.
            lfuOffset_ = newLorvedorRegister(LorvedorRegisterName.LfuOffset.ToString(), new double[] { 0, 0, 1, 0, 4000 });
            // Both registers are looked up with device type NotConnected, because no device info
            // exists at construction.
            dummyRegister_ = newLorvedorRegister(LorvedorRegisterName.DummyRegister.ToString(), new double[] { 0 });
        }
        /// <summary>
        /// Runs for as long as the camera is open and keeps deviceInfoMonitor_ and valuesToIgnore_
        /// in step with the connection state. It polls isConnected every 250 ms, so a state change
        /// is noticed after up to a quarter second.
        /// </summary>
        void connectionMonitorRunFunction()
        {
            try
            {
                // Starting with no device info means the first connection-mode event is raised
                // before any device type is known.
                deviceInfoMonitor_ = null;
                calcValuesToIgnore();

                while (true)
                {
                    // State machine: while connected, the device info is fetched once, retrying
                    // every second until it is non-null. After that the loop waits for a
                    // disconnect. Each transition raises a connection-mode event.
                    if (isConnected)
                    {
                        raiseConnectionModeChangedEvent();
                        while (isConnected)
                        {
                            // getDeviceInfo also rebuilds valuesToIgnore_ each time it gets device
                            // info.
                            getDeviceInfo();
                            if (deviceInfoMonitor_ == null)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            // This second event is raised once device info is known, so listeners
                            // see the real device type and not NotConnected.
                            raiseConnectionModeChangedEvent();
                            break;
                        }
                        while (isConnected)
                        {
                            Thread.Sleep(250);
                        }
                    }
                    else
                    {
                        // On disconnect the ignore lists fall back to the default device type.
                        deviceInfoMonitor_ = null;
                        calcValuesToIgnore();

                        raiseConnectionModeChangedEvent();
                        while (!isConnected)
                        {
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Any other exception ends the thread; no new monitor thread is started until the
                // next open.
                raiseInfoEvent(Status.RuntimeError, "JalveTia: connectionMonitorRunFunction stopped: " + e.Message + Environment.NewLine + e.StackTrace);
                if (Debugger.IsAttached) Debugger.Break();
            }
        }
        /// <summary>
        /// Queries the native library for its version, build date text and supported device types.
        /// All out values are set before the call, so a failed query returns zeros, an empty string
        /// and an empty list.
        /// </summary>
        public Status getVersion(out uint verMaj, out uint verMin, out uint verNonFunc, out string buildDateTime, out List<ushort> supportedDeviceTypes)
        {
            verMaj = 0;
            verMin = 0;
            verNonFunc = 0;
            buildDateTime = "";
            supportedDeviceTypes = new List<ushort>();

            const uint bufLen = 750;
            // The build date arrives as an ANSI string in this 750-byte buffer.
            IntPtr buf = Marshal.AllocHGlobal((int)bufLen);

            ushort[] deviceTypesGeneric = new ushort[50];
            uint dtNum = (uint)deviceTypesGeneric.Length;

            Status s = LorvedorTofApi.getVersion(ref verMaj, ref verMin, ref verNonFunc, buf, bufLen, deviceTypesGeneric, ref dtNum);
            if (s == Status.Ok)
            {
                buildDateTime = Marshal.PtrToStringAnsi(buf);
                Marshal.FreeHGlobal(buf);
                // Only the first dtNum entries are copied, the count the native call reports, with
                // room for up to 50.
                for (int i = 0; i < dtNum; i++)
                {
                    supportedDeviceTypes.Add(deviceTypesGeneric[i]);
                }
            }

            return s;
        }
        public delegate void DeviceFound(IntPtr handle, DeviceInfo deviceInfo);
        /// <summary>
        /// Starts a native discovery run and reports each found device through deviceFound; a run
        /// already in progress is stopped first.
        /// </summary>
        public Status startDiscovery(DiscoveryConfig config, DeviceFound deviceFound)
        {
            if (discoveryHandle_ != IntPtr.Zero)
            {
                stopDiscovery();
            }

            // The discovery callbacks are also kept in fields for the whole discovery run, for the
            // same reason as in open.
            discoveryDeviceFoundReceiver_ = (IntPtr handle, ref LorvedorTofApi.DeviceInfoC deviceInfoC) =>
            {
                if (deviceFound != null)
                {
                    // Each native device info is turned into a managed DeviceInfo before the
                    // callback; a null deviceFound drops the result.
                    DeviceInfo deviceInfo = LorvedorTofApi.toJalveTiaDeviceInfo(deviceInfoC);
                    deviceFound(handle, deviceInfo);
                }
            };
            discoveryInfoEventReceiver_ = (eventId, msg) =>
            {
                // Discovery events are passed on with the same number as a Status.
                raiseInfoEvent((Status)eventId, msg);
            };


            return LorvedorTofApi.startDiscovery(config, discoveryDeviceFoundReceiver_, discoveryInfoEventReceiver_, ref discoveryHandle_);
        }
        /// <summary>
        /// Stopping without a running discovery raises an event and returns IllegalOperation.
        /// </summary>
        public Status stopDiscovery()
        {
            if (discoveryHandle_ == IntPtr.Zero)
            {
                raiseInfoEvent(Status.IllegalOperation, "Discovery is not in progress");
                return Status.IllegalOperation;
            }

            return LorvedorTofApi.stopDiscovery(ref discoveryHandle_);
        }
        /// <summary>
        /// Opens the camera given by config. A second open while a handle is held is refused with
        /// IllegalOperation; call close first.
        /// </summary>
        public Status open(Config config)
        {
            if (handle_ != IntPtr.Zero)
            {
                return Status.IllegalOperation;
            }
            interfaceConnected_ = config.deviceType;

            // The delegates are kept in fields so they are not garbage-collected while the native
            // library still holds their function pointers. Dropping these fields would crash the
            // next native callback.
            infoEventExReceiver_ = new LorvedorTofApi.InfoEventExFunctionPointer(infoEventExReceiver);
            frameArrivedExReceiver_ = new LorvedorTofApi.FrameArrivedExFunctionPointer(frameArrivedExReceiver);
            // Any callbacks the caller put into config are replaced by this class's own receivers.
            config.infoEventEx = infoEventExReceiver_;
            config.frameArrivedEx = frameArrivedExReceiver_;

            IntPtr lorvedorTofApiConfig = LorvedorTofApi.toLorvedorTofApiConfig(config);

            Status s = LorvedorTofApi.open(lorvedorTofApiConfig, ref handle_);
            // The native config is freed right after open, whether open succeeded or not.
            LorvedorTofApi.freeLorvedorTofApiConfig(lorvedorTofApiConfig);

            if (s != Status.Ok)
            {
                // On failure the handle is reset and no threads are started.
                handle_ = IntPtr.Zero;
                return s;
            }

            connectionMonitorThread_ = new Thread(new ThreadStart(connectionMonitorRunFunction));
            connectionMonitorThread_.Name = "connectionMonitorThread";
            connectionMonitorThread_.Start();

            // The polling thread runs only when config asks for it; the converter thread is
            // started either way.
            if (config.pollViaGetFrame)
            {
                pollFramesThread_ = new Thread(new ThreadStart(pollFramesRunFunction));
                pollFramesThread_.Name = "pollFramesThread";
                pollFramesThread_.Start();
            }

            framesConverterThread_ = new Thread(new ThreadStart(framesConverterRunFunction));
            framesConverterThread_.Name = "framesConverterThread";
            framesConverterThread_.Start();

            return Status.Ok;
        }
        /// <summary>
        /// Closing when nothing is open returns Ok at once.
        /// </summary>
        public Status close()
        {
            if (handle_ == IntPtr.Zero)
            {
                return Status.Ok;
            }
            //close connection monitor thread
            if (connectionMonitorThread_ != null)
            {
                // Thread.Abort raises ThreadAbortException, and each run function catches it as
                // its normal way to stop. Only the poll thread is waited on, because it calls
                // getFrame on handle_, which is cleared below.
                connectionMonitorThread_.Abort();
            }
            if (framesConverterThread_ != null)
            {
                framesConverterThread_.Abort();
            }
            if (pollFramesThread_ != null)
            {
                pollFramesThread_.Abort();
                while (pollFramesThread_.IsAlive)
                {
                    Thread.Sleep(2);
                }
                pollFramesThread_ = null;
            }

            // handle_ is cleared before the native close, so isConnected already reports false to
            // the monitor thread and to other callers while the close runs.
            IntPtr h = handle_;
            handle_ = IntPtr.Zero;

            // The native close gets a local copy, so handle_ is already zero whatever the call
            // does.
            Status s = LorvedorTofApi.close(ref h);

            deviceInfoMonitor_ = null;
            // Ignore lists fall back to the defaults right away, without waiting for the monitor
            // thread.
            calcValuesToIgnore();

            if (s != Status.Ok)
            {
                raiseInfoEvent(s, "Error in LorvedorTofApi::close!!!");
                return s;
            }
            // The connection-mode event is raised only when the native close succeeded.
            raiseConnectionModeChangedEvent();
            return Status.Ok;
        }
        /// <summary>
        /// Returns null when the native call fails, leaving deviceInfoMonitor_ at its previous
        /// value.
        /// </summary>
        public DeviceInfo getDeviceInfo()
        {
            // The native library allocates the device info, so it must be released with
            // freeDeviceInfo after the managed copy has been made.
            IntPtr deviceInfoCPtr = new IntPtr();
            if (LorvedorTofApi.getDeviceInfo(handle_, ref deviceInfoCPtr) != Status.Ok)
            {
                return null;
            }

            // The native struct is marshalled into a managed struct and then converted, so nothing
            // still points into native memory when it is freed.
            LorvedorTofApi.DeviceInfoC deviceInfoC = (LorvedorTofApi.DeviceInfoC)Marshal.PtrToStructure(deviceInfoCPtr, typeof(LorvedorTofApi.DeviceInfoC));
            deviceInfoMonitor_ = LorvedorTofApi.toJalveTiaDeviceInfo(deviceInfoC);
            LorvedorTofApi.freeDeviceInfo(deviceInfoCPtr);

            // The ignore lists depend on the device type, so they are rebuilt every time device
            // info is refreshed.
            calcValuesToIgnore();

            return deviceInfoMonitor_;

        }

        /// <summary>
        /// Converts the grabbing config to its native form for the call and frees it afterwards.
        /// </summary>
        public Status startGrabbing(GrabbingConfig config)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }

            LorvedorTofApi.GrabbingConfigC tmp = LorvedorTofApi.toLorvedorTofApiGrabbingConfig(config);
            Status s = LorvedorTofApi.startGrabbing(handle_, ref tmp);
            LorvedorTofApi.freeLorvedorTofApiGrabbingConfig(tmp);
            return s;
        }
        public Status stopGrabbing()
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.stopGrabbing(handle_);
        }
        /// <summary>
        /// Checked at the start of most public methods and polled by the monitor thread, so each
        /// read is a native call.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (handle_ == IntPtr.Zero)
                {
                    return false;
                }
                // The native library is asked every time; a non-zero handle alone does not mean
                // connected.
                return (LorvedorTofApi.isConnected(handle_) > 0);
            }
        }
        /// <summary>
        /// Asks the native library on each read; with no open handle it reports false.
        /// </summary>
        public bool isRunning
        {
            get
            {
                if (handle_ == IntPtr.Zero)
                {
                    return false;
                }
                return LorvedorTofApi.isRunning(handle_) > 0;
            }
        }
        /// <summary>
        /// Passes the frame mode straight to the native library once connected.
        /// </summary>
        public Status setFrameMode(FrameMode frameMode)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.setFrameMode(handle_, frameMode);
        }

        /// <summary>
        /// Runs on the thread on which the native library calls back, and must return quickly: it
        /// only clones the frame and queues it, leaving conversion to the converter thread.
        /// </summary>
        void frameArrivedExReceiver(IntPtr handle, ref LorvedorTofApi.FrameC frame)
        {
            try
            {
                // Frames that arrive while more than 12 are queued are dropped, so a slow
                // converter cannot make the queue grow without bound. Count is read outside the
                // lock, so the limit is approximate.
                if (framesToConvertQueue_.Count <= 12)
                {
                    IntPtr clonedFrame = IntPtr.Zero;
                    // The native frame is cloned because it belongs to the callback; the clone
                    // belongs to the queue and is freed by the converter thread after conversion.
                    Status s = LorvedorTofApi.cloneFrame(ref frame, ref clonedFrame);

                    // A frame whose clone fails is dropped without an event.
                    if (s != Status.Ok)
                    {
                        return;
                    }

                    lock (framesToConvertQueue_)
                    {
                        framesToConvertQueue_.Enqueue(clonedFrame);
                    }
                    // One release per enqueued frame. The converter also polls every 1000 ms, so a
                    // missed signal only adds delay.
                    framesToConvertSemaphore_.Release();
                }
            }
            catch (OutOfMemoryException)
            {
            }
        }
        /// <summary>
        /// Pulls frames from the native library with a one-second timeout and converts each on this
        /// thread, as an alternative to frames arriving through the callback.
        /// </summary>
        void pollFramesRunFunction()
        {
            try
            {
                while (true)
                {
                    IntPtr f = IntPtr.Zero;
                    if (LorvedorTofApi.getFrame(handle_, ref f, 1000) != Status.Ok)
                    {
                        continue;
                    }

                    // Each polled frame is freed right after conversion; getFrame failures and
                    // timeouts simply retry.
                    LorvedorFrame frame = LorvedorTofApi.toLorvedorFrame(f, valuesToIgnore_, calcPhaseAmplitude, intData, alignWhiteWall);

                    LorvedorTofApi.freeFrame(ref f);

                    if (frame != null)
                    {
                        // Statistics are fed before the frame itself, in each of the three places
                        // frames are delivered.
                        feedStatistics(frame);
                        feed(frame);
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RuntimeError, "JalveTia: pollFramesRunFunction stopped: " + e.Message + Environment.NewLine + e.StackTrace);
                if (Debugger.IsAttached) Debugger.Break();
            }

        }
        /// <summary>
        /// Takes cloned frames from the queue one at a time, converts them with the current ignore
        /// lists and settings, frees the clone and passes the frame on.
        /// </summary>
        void framesConverterRunFunction()
        {
            try
            {
                while (true)
                {
                    // Waiting happens only when the queue looks empty. The lock below checks
                    // again, because the count can change between these two points.
                    if (framesToConvertQueue_.Count == 0)
                    {
                        // The wait result is not used; a timeout and a signal both lead to the
                        // same queue check below.
                        framesToConvertSemaphore_.WaitOne(1000);
                    }

                    IntPtr f;
                    lock (framesToConvertQueue_)
                    {
                        if (framesToConvertQueue_.Count == 0)
                        {
                            // This continue is still inside the while loop, so it re-enters the
                            // wait instead of leaving the thread.
                            continue;
                        }

                        f = framesToConvertQueue_.Dequeue();
                    }


                    LorvedorFrame frame = LorvedorTofApi.toLorvedorFrame(f, valuesToIgnore_, calcPhaseAmplitude, intData, alignWhiteWall);

                    // The frame has already been converted to a managed frame, so the native clone
                    // can be freed before the frame is handed on.
                    LorvedorTofApi.freeFrame(ref f);

                    if (frame != null)
                    {
                        feedStatistics(frame);
                        feed(frame);
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                raiseInfoEvent(Status.RuntimeError, "JalveTia: framesConverterRunFunction stopped: " + e.Message + Environment.NewLine + e.StackTrace);
                if (Debugger.IsAttached) Debugger.Break();
            }
        }
        /// <summary>
        /// Receives native info events and passes each on as the Status with the same number.
        /// </summary>
        public void infoEventExReceiver(IntPtr handle, EventId eventId, string msg)
        {
            raiseInfoEvent((Status)eventId, msg);
        }
        /// <summary>
        /// Address text is tried first. For example, "0x1A" and "26" both go to address 26, while
        /// "-5" and plain names fall through to the name lookup, which returns null when no
        /// configuration has that name.
        /// </summary>
        public static LorvedorRegister newLorvedorRegister(string nameOrAddress, DeviceType deviceType)
        {
            // Strings that parse as a number or a 0x address are treated as an address. Anything
            // else is treated as a register name.
            int address = stringToRegisterAddress(nameOrAddress);
            if (address >= 0)
            {
                return newLorvedorRegister(address, deviceType);
            }

            LorvedorRegisterConfiguration brc = LorvedorTofApiHelper.getRegisterConfiguration(deviceType, nameOrAddress);
            if (brc == null)
            {
                return null;
            }
            return new LorvedorRegister(brc);
        }
        /// <summary>
        /// A valid address without a configuration still gives a bare register holding that
        /// address, so unknown addresses can be read and written raw.
        /// </summary>
        public static LorvedorRegister newLorvedorRegister(int registerAddress, DeviceType deviceType)
        {
            if (registerAddress < 0)
            {
                return null;
            }

            LorvedorRegisterConfiguration brc = LorvedorTofApiHelper.getRegisterConfiguration(deviceType, registerAddress);
            if (brc == null)
            {
                return new LorvedorRegister(registerAddress);
            }
            return new LorvedorRegister(brc);
        }
        /// <summary>
        /// Resolves a name or address for the device type known at this moment. Without an open
        /// handle, text such as "0x10" is only found if a configuration carries that exact name.
        /// </summary>
        public LorvedorRegister newLorvedorRegister(string nameOrAddress)
        {
            LorvedorRegisterConfiguration brc = null;

            // Plain numbers and 0x addresses are resolved only when a device is open. Without a
            // handle they are looked up as names.
            if (handle_ != IntPtr.Zero)
            {
                int address = stringToRegisterAddress(nameOrAddress);
                if (address >= 0)
                {
                    return newLorvedorRegister(address);
                }
            }

            brc = LorvedorTofApiHelper.getRegisterConfiguration(deviceType, nameOrAddress);
            if (brc == null)
            {
                return null;
            }
            return new LorvedorRegister(brc);
        }
        /// <summary>
        /// An unknown name raises an event and returns null, and the values are parsed into the new
        /// register in the order of its fields.
        /// </summary>
        public LorvedorRegister newLorvedorRegister(string name, double[] values)
        {
            LorvedorRegisterConfiguration brc = LorvedorTofApiHelper.getRegisterConfiguration(deviceType, name);
            if (brc == null)
            {
                raiseInfoEvent(Status.InvalidParameter, "LorvedorTofApiHelper: getRegisterConfiguration: " + name + " is not a supported register (device type " + deviceType + ")");
                return null;
            }

            LorvedorRegister r = new LorvedorRegister(brc);
            r.parse(values);
            return r;
        }
        /// <summary>
        /// Needs an open handle; without one, every address gives null.
        /// </summary>
        public LorvedorRegister newLorvedorRegister(int registerAddress)
        {
            if (handle_ == IntPtr.Zero)
            {
                return null;
            }

            if (registerAddress < 0)
            {
                return null;
            }
            LorvedorRegisterConfiguration brc = LorvedorTofApiHelper.getRegisterConfiguration(deviceType, registerAddress);
            if (brc == null)
            {
                return new LorvedorRegister(registerAddress);
            }
            return new LorvedorRegister(brc);
        }

        /// <summary>
        /// Reads a register file and returns one register per data line, in file order. Any error
        /// throws with the 1-based line number, and no registers are returned.
        /// </summary>
        public List<LorvedorRegister> parseBltregFile(string filename)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(filename);
            }
            catch
            {
                throw;
            }

            List<LorvedorRegister> brs = new List<LorvedorRegister>();
            int lineCount = 0;
            while (lineCount < lines.Length)
            {
                string line = lines[lineCount].Trim();
                lineCount++;

                // File format: one "address value" pair per line. The address is decimal or
                // 0x-prefixed hex, the value is always hex, and everything after # is ignored.
                if (line.Contains("#"))
                {
                    // For example, "0x0010  0x00ff # gain" becomes "0x0010  0x00ff" here.
                    line = line.Substring(0, line.IndexOf("#"));
                }
                line = line.Trim();

                // Runs of spaces shrink to one, so the first space always separates the address
                // from the value.
                while (line.Contains("  "))
                {
                    line = line.Replace("  ", " ");
                }
                if (line == "")
                {
                    continue;
                }

                // Only spaces count as separators, so a line separated by a tab fails here.
                if (!line.Contains(" "))
                {
                    throw new Exception("Parse error: no whitespace to separate tag and value, line " + lineCount);
                }

                string tag = line.Substring(0, line.IndexOf(" "));
                
                int addr;
                // Only a lowercase "0x" prefix marks a hex address; "0X10" goes to the decimal
                // check and fails.
                if (tag.StartsWith("0x"))
                {
                    try
                    {
                        addr = Convert.ToInt32(tag, 16);
                    }
                    catch
                    {
                        throw new Exception("Parse error: not a hexadecimal literal (address), line " + lineCount);
                    }
                }
                else if (!Int32.TryParse(tag, out addr))
                {
                    throw new Exception("Parse error: not a decimal literal (address), line " + lineCount);
                }
               
                uint val;
                try
                {
                    // Convert.ToUInt32 with base 16 accepts text with or without a "0x" prefix, so
                    // "0x00ff" and "ff" both give 255.
                    val = Convert.ToUInt32(line.Substring(line.IndexOf(" ") + 1), 16);
                }
                catch
                {
                    throw new Exception("Parse error: not a hexadecimal literal (value), line " + lineCount);
                }

                // Needs an open handle; without one every line fails as an invalid address.
                LorvedorRegister reg = newLorvedorRegister(addr);
                if (reg == null)
                {
                    throw new Exception("Register address 0x" + addr.ToString("x4") + " is not valid for the current device");
                }
                try
                {
                    reg.rawValue = val;
                }
                catch (Exception e)
                {
                    throw new Exception("Parse error on line " + lineCount + ":" + Environment.NewLine + e.Message);
                }
                brs.Add(reg);
            }

            return brs;
        }

        /// <summary>
        /// Turns register text into an address, or -1 when it is not a number. For example,
        /// "26:gain" gives 26 and "abc" gives -1; a negative number such as "-5" is returned as it
        /// is, and callers treat any value below 0 as not an address.
        /// </summary>
        static int stringToRegisterAddress(string text)
        {
            text = text.Trim();

            int registerAddress;
            if (text.StartsWith("0x"))
            {
                text = text.Substring("0x".Length);
                // A suffix after a colon is cut off, so "0x1A:name" gives 0x1A. A hex value that
                // does not parse gives -1.
                text = text.Split(':')[0];
                // The hex part is parsed in the current culture, which does not change how hex
                // digits are read.
                if (int.TryParse(text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out registerAddress))
                {
                    return registerAddress;
                }
                return -1;
            }
            else
            {
                text = text.Split(':')[0];
                int i;
                if (int.TryParse(text, out i))
                {
                    return i;
                }
                return -1;
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // public methods
        //////////////////////////////////////////////////////////////////////////
        public Status getFrame(uint millisecondsTimeout)
        {
            // getFrame delivers the frame through feed rather than returning it; the status only
            // tells whether one was fetched.
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            IntPtr frameCPtr = IntPtr.Zero;
            Status s = LorvedorTofApi.getFrame(handle_, ref frameCPtr, millisecondsTimeout);
            if (s != Status.Ok)
            {
                return s;
            }
            LorvedorFrame frame = LorvedorTofApi.toLorvedorFrame(frameCPtr, valuesToIgnore_, calcPhaseAmplitude, intData, alignWhiteWall);
            // The native frame is freed whether or not conversion produced a frame.
            LorvedorTofApi.freeFrame(ref frameCPtr);
            if (frame != null)
            {
                feedStatistics(frame);
                feed(frame);
            }

            return Status.Ok;
        }
        /// <summary>
        /// This getter and the setters and getters that follow down to setGlobalOffset all check
        /// isConnected first, raising and returning NotConnected; otherwise the native result is
        /// returned unchanged.
        /// </summary>
        public Status getIntegrationTime(ref uint integrationTime)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.getIntegrationTime(handle_, ref integrationTime);
        }
        public Status setIntegrationTime(uint integrationTime)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.setIntegrationTime(handle_, integrationTime);
        }
        /// <summary>
        /// The out value is set to 0 before the connection check, so it is defined on every path.
        /// </summary>
        public Status getFrameRate(out float frameRate)
        {
            frameRate = 0;
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.getFrameRate(handle_, ref frameRate);
        }
        public Status setFrameRate(float frameRate)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.setFrameRate(handle_, frameRate);
        }
        public Status getModulationFrequency(out uint modulationFrequency)
        {
            modulationFrequency = 0;

            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }

            return LorvedorTofApi.getModulationFrequency(handle_, ref modulationFrequency);
        }
        public Status setModulationFrequency(uint modulationFrequency)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.setModulationFrequency(handle_, modulationFrequency);
        }
        public Status getGlobalOffset(out float offset)
        {
            offset = 0;
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.getGlobalOffset(handle_, ref offset);
        }
        public Status setGlobalOffset(float offset)
        {

            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.setGlobalOffset(handle_, offset);
        }

        /// <summary>
        /// Reads one word at an address. Without an open handle no register can be built and
        /// InvalidParameter is returned; the raw value is set only when the native read succeeds.
        /// </summary>
        public Status readRegister(int address, out LorvedorRegister register)
        {
            register = newLorvedorRegister(address);
            if (register == null)
            {
                return Status.InvalidParameter;
            }

            uint[] registerValues = new uint[1];
            uint numRegistersRead = 1;
            // The count the native call reports back is not used; a single word is expected.
            Status s = LorvedorTofApi.readRegister(handle_, (uint)address, registerValues, ref numRegistersRead);
            if (s == Status.Ok)
            {
                register.rawValue = registerValues[0];
            }
            return s;
        }
        public Status readRegister(LorvedorRegisterName name, out LorvedorRegister register)
        {
            return readRegister(name.ToString(), out register);
        }
        /// <summary>
        /// For example, a name with enum value 5 is read as a library parameter, one with value 20
        /// from the local devices, and value 15 or 16, or a name outside the enum, by the
        /// register's address.
        /// </summary>
        public Status readRegister(string nameOrAddress, out LorvedorRegister register)
        {
            register = newLorvedorRegister(nameOrAddress);
            if (register == null)
            {
                return Status.InvalidParameter;
            }

            LorvedorRegisterName brn;
            if (Enum.TryParse(register.name, out brn))
            {
                if ((int)brn >= 0 && (int)brn < 15)
                {
                    if (!isConnected)
                    {
                        return Status.NotConnected;
                    }
                    //libParam
                    float val;
                    // The library-parameter id is passed as the enum's integer value cast to a
                    // pointer. Names 0 to 14 are library parameters; 15 and 16 fall through to
                    // address handling.
                    Status s = LorvedorTofApi.getLibParam(handle_, (IntPtr)((int)brn), out val);
                    if (s == Status.Ok)
                    {
                        register.value = val;
                    }
                    return s;
                }
                else if ((int)brn > 16 && (int)brn < 53)
                {
                    // The local read replaces the register created above with its own result.
                    return readRegisterLocal(register.name, out register);
                }
            }

            int address = register.address;
            if (address < 0)
            {
                // A register with no address, such as an unknown local name, cannot be read.
                return Status.NotSupported;
            }

            return readRegister(address, out register);
        }

        /// <summary>
        /// Reads count consecutive words starting at address; for example, address 0x20 with count
        /// 3 reads 0x20, 0x21 and 0x22.
        /// </summary>
        public Status readRegisters(int address, int count, out LorvedorRegister[] registers)
        {
            // Zero or negative counts are refused before any buffer is allocated.
            if (count < 1)
            {
                registers = null;
                return Status.IllegalOperation;
            }

            uint[] registerValues = new uint[count];
            uint numRegistersRead = (uint)count;
            Status s = LorvedorTofApi.readRegister(handle_, (uint)address, registerValues, ref numRegistersRead);

            // The result array is sized from the count the native call actually read, which can be
            // smaller than the count requested.
            registers = new LorvedorRegister[numRegistersRead];
            if (s == Status.Ok)
            {
                for (int i = 0; i < numRegistersRead; i++)
                {
                    registers[i] = newLorvedorRegister(address + i);
                    registers[i].rawValue = registerValues[i];
                }
            }
            return s;
        }

        public Status writeRegister(LorvedorRegisterName name, double[] values)
        {
            return writeRegister(name.ToString(), values);
        }
        /// <summary>
        /// Builds the register from name or address text; values that do not fit its fields give
        /// InvalidParameter, and text that matches no register gives NotSupported.
        /// </summary>
        public Status writeRegister(string name, double[] values)
        {
            LorvedorRegister register = newLorvedorRegister(name);
            if (register != null)
            {
                try
                {
                    register.parse(values);
                }
                catch
                {
                    return Status.InvalidParameter;
                }
                return writeRegister(register);
            }
            return Status.NotSupported;
        }
        public Status writeRegister(LorvedorRegisterName name, ulong rawValue)
        {
            return writeRegister(name.ToString(), rawValue);
        }
        /// <summary>
        /// Same as the values overload, but the whole raw value is set at once.
        /// </summary>
        public Status writeRegister(string name, ulong rawValue)
        {
            LorvedorRegister register = newLorvedorRegister(name);
            if (register != null)
            {
                try
                {
                    register.rawValue = rawValue;
                }
                catch
                {
                    return Status.InvalidParameter;
                }
                return writeRegister(register);
            }
            return Status.NotSupported;
        }

        /// <summary>
        /// Writes one 32-bit word to an address with no connection check; the native result is
        /// returned.
        /// </summary>
        public Status writeRegister(uint address, ulong rawValue)
        {
            // Values wider than 32 bits are rejected rather than cut off.
            if (rawValue > uint.MaxValue)
            {
                return Status.InvalidParameter;
            }

            //da steckt eine falle drin, wenn rawValue ein UintRegister mit an index is.
            uint[] v = { (uint)rawValue };
            uint n = 1;

            return LorvedorTofApi.writeRegister(handle_, address, v, ref n);
        }
        /// <summary>
        /// Routes a register write: local registers first, then library parameters once connected,
        /// and everything else by its address.
        /// </summary>
        public Status writeRegister(LorvedorRegister register)
        {
            if (register == null)
            {
                return Status.InvalidParameter;
            }

            LorvedorRegisterName brn;
            if (Enum.TryParse(register.name, out brn))
            {
                // Local registers are checked before library parameters, and with no handle check,
                // so bench equipment works without a camera.
                if ((int)brn > 16 && (int)brn < 53)
                {//localregister, no handle_ check
                    return writeRegisterLocal(register);
                }

                else if ((int)brn >= 0 && (int)brn < 15)
                {//libparam

                    if (!isConnected)
                    {
                        raiseInfoEvent(Status.NotConnected, "Not connected");
                        return Status.NotConnected;
                    }

                    // Library parameters go as a float, so values that need more precision are
                    // rounded.
                    return LorvedorTofApi.setLibParam(handle_, (IntPtr)((int)brn), (float)register.value);
                }
            }

            int address = register.address;
            if (address < 0)
            {
                return Status.NotSupported;
            }
            // The raw value is cut to 32 bits, matching the single-word native write.
            return writeRegister((uint)address, (uint)register.rawValue);
        }

        /// <summary>
        /// Writes all registers in one native call, with no connection check. Each raw value is cut
        /// to 32 bits, and a gap in the addresses stops the write before anything is sent.
        /// </summary>
        public Status writeRegisters(LorvedorRegister[] registers)
        {
            if (registers == null)
            {
                return Status.InvalidParameter;
            }

            // An empty array throws IndexOutOfRangeException here. Registers must form a run of
            // consecutive addresses starting at the first one, for example 0x10, 0x11, 0x12.
            int address = registers[0].address;
            if (address < 0)
            {
                return Status.NotSupported;
            }

            uint[] registerValues = new uint[registers.Length];

            for (int i = 0; i < registers.Length; i++)
            {
                if (registers[i].address != address + i)
                {
                    return Status.InvalidParameter;
                }

                registerValues[i] = (uint)registers[i].rawValue;
            }
            uint numRegistersWritten = (uint)registers.Length;
            return LorvedorTofApi.writeRegister(handle_, (uint)address, registerValues, ref numRegistersWritten);
        }

        /// <summary>
        /// Sends a reset to the camera once connected.
        /// </summary>
        public Status sendReset()
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.sendReset(handle_);
        }

        public delegate void ProgressReport(Status status, byte percentage);

        /// <summary>
        /// Packs each register into 4 bytes and flashes them as the factory config, with progress
        /// going to progressReport. Only the low 16 bits of each address and value are kept.
        /// </summary>
        public Status flashUpdateFactoryConfigBf537(IEnumerable<LorvedorRegister> registers, ProgressReport progressReport)
        {
            List<byte> data = new List<byte>();

            foreach (LorvedorRegister reg in registers)
            {
                // Each register is packed as 4 little-endian bytes, with the low 16 bits of the
                // address followed by the low 16 bits of the value. For example, address 0x0102
                // with value 0x0304 becomes 02 01 04 03.
                data.Add((byte)(reg.address & 0xff));
                data.Add((byte)((reg.address >> 8) & 0xff));
                data.Add((byte)(reg.rawValue & 0xff));
                data.Add((byte)((reg.rawValue >> 8) & 0xff));
            }
            FlashConfig flashUpdateConfig = new FlashConfig();
            flashUpdateConfig.target = FlashTarget.FactoryConfig;
            flashUpdateConfig.data = data.ToArray();
            return flashUpdate(flashUpdateConfig, progressReport);
        }
        /// <summary>
        /// Flashes the given data to the target in flashUpdateConfig once connected. When not
        /// connected, the callback still receives NotConnected with 0 percent.
        /// </summary>
        public Status flashUpdate(FlashConfig flashUpdateConfig, ProgressReport progressReport)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                if (progressReport != null)
                {
                    progressReport(Status.NotConnected, 0);
                }
                return Status.NotConnected;
            }

            LorvedorTofApi.ProgressReportFunctionPointer reportFn = null;
            // The wrapper lambda is created only when a callback was given, so the native side
            // gets a null pointer otherwise.
            if (progressReport != null)
            {
                reportFn = (Status status, byte percentage) =>
                {
                    progressReport(status, percentage);
                };
            }

            LorvedorTofApi.FlashUpdateConfigC lorvedorTofApiConfig = LorvedorTofApi.toLorvedorTofApiFlashConfig(flashUpdateConfig);
            Status s = LorvedorTofApi.flashUpdate(handle_, ref lorvedorTofApiConfig, reportFn);
            // The native config is freed after the call, whatever its result.
            LorvedorTofApi.freeLorvedorTofApiFlashConfig(lorvedorTofApiConfig);

            return s;


        }
        /// <summary>
        /// Copies the camera's intrinsic and extrinsic lens sets into managed lists. On failure
        /// both lists stay null and both buffers are freed.
        /// </summary>
        public unsafe Status getLensParameters(out List<IntrinsicData> intData, out List<ExtrinsicData> extData)
        {
            intData = null;
            extData = null;
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }

            
            // Room is allocated for up to 10 lens sets of each kind; on return numIntr and numExtr
            // hold how many were filled.
            uint numIntr = 10;
            IntPtr intPtr = Marshal.AllocHGlobal((int)numIntr * Marshal.SizeOf(typeof(LorvedorTofApi.IntrinsicDataC)));

            uint numExtr = 10;
            IntPtr extPtr = Marshal.AllocHGlobal((int)numExtr * Marshal.SizeOf(typeof(LorvedorTofApi.ExtrinsicDataC)));

            Status s = LorvedorTofApi.BTAgetLensParameters(handle_, intPtr, ref numIntr, extPtr, ref numExtr);
            if (s != Status.Ok)
            {
                Marshal.FreeHGlobal(intPtr);
                Marshal.FreeHGlobal(extPtr);
                return s;
            }

            LorvedorTofApi.IntrinsicDataC* intr = (LorvedorTofApi.IntrinsicDataC*)intPtr;
            intData = new List<IntrinsicData>();
            for (int i = 0; i < numIntr; i++)
            {
                // Each struct is copied out of the native buffer before the buffer is freed at the
                // end.
                LorvedorTofApi.IntrinsicDataC iC = intr[i];
                IntrinsicData iData = null;
                try
                {
                    // A failed IntrinsicData constructor still adds a null entry, so the list
                    // indexes stay aligned with the native array.
                    iData = new IntrinsicData((int)iC.xRes, (int)iC.yRes, iC.fx, iC.fy, iC.cx, iC.cy, iC.k1, iC.k2, iC.k3, iC.k4, iC.k5, iC.k6, iC.p1, iC.p2, (int)iC.lensId, double.NaN);
                }
                catch
                {
                }

                intData.Add(iData);
            }

            LorvedorTofApi.ExtrinsicDataC* extr = (LorvedorTofApi.ExtrinsicDataC*)extPtr;
            extData = new List<ExtrinsicData>();
            for (int i = 0; i < numExtr; i++)
            {

                LorvedorTofApi.ExtrinsicDataC ext = extr[i];

                // rot is stored row by row: element (r, c) is at index c + r*3.
                float[,] rotArray = new float[,] {
                    { ext.rot[0+0*3], ext.rot[1+0*3], ext.rot[2+0*3] }
                    ,{ ext.rot[0+1*3], ext.rot[1+1*3], ext.rot[2+1*3] }
                    ,{ ext.rot[0+2*3], ext.rot[1+2*3], ext.rot[2+2*3] } };

                float[,] trlArray = new float[,] {
                     { ext.trl[0] },
                     { ext.trl[1] },
                     { ext.trl[2] },
                    };


                // The 3 by 3 rotation and the 3 by 1 translation become Emgu CV matrices for
                // ExtrinsicData.
                Matrix<float> rot = new Matrix<float>(rotArray);
                Matrix<float> trl = new Matrix<float>(trlArray);

                extData.Add(new ExtrinsicData(rot, trl));
            }

            // Both buffers are freed only after all entries have been copied into managed objects.
            Marshal.FreeHGlobal(intPtr);
            Marshal.FreeHGlobal(extPtr);
            return Status.Ok;
        }

        /// <summary>
        /// Reads flash contents into flashUpdateConfig.data, growing the buffer until the native
        /// read fits.
        /// </summary>
        public Status flashRead(ref FlashConfig flashUpdateConfig, ProgressReport progressReport)
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                if (progressReport != null)
                {
                    progressReport(Status.NotConnected, 0);
                }
                return Status.NotConnected;
            }

            LorvedorTofApi.ProgressReportFunctionPointer reportFn = null;
            // Unlike flashUpdate, the wrapper is always created and checks for a null callback
            // itself.
            reportFn = (Status status, byte percentage) =>
            {
                if (progressReport != null)
                {
                    progressReport(status, percentage);
                }
            };

            // Cleared before the read, so on any failure after the connection check the caller
            // gets data as null.
            flashUpdateConfig.data = null;

            LorvedorTofApi.FlashUpdateConfigC lorvedorTofApiConfig = LorvedorTofApi.toLorvedorTofApiFlashConfig(flashUpdateConfig);
            // Reading starts with a 2 MiB buffer and doubles it each time the library reports
            // OutOfMemory: 2, 4, 8 MiB and so on.
            uint sz = 2 * 1024 * 1024;
            Status s;
            while (true)
            {
                lorvedorTofApiConfig.data = Marshal.AllocHGlobal((int)sz);
                lorvedorTofApiConfig.dataLen = sz;

                s = LorvedorTofApi.flashRead(handle_, ref lorvedorTofApiConfig, reportFn);

                if (s != Status.OutOfMemory)
                {
                    break;
                }
                // The buffer that was too small is freed before a bigger one is allocated. The
                // last buffer is released by freeLorvedorTofApiFlashConfig.
                Marshal.FreeHGlobal(lorvedorTofApiConfig.data);
                sz = sz * 2;
            }

            if (s != Status.Ok)
            {
                LorvedorTofApi.freeLorvedorTofApiFlashConfig(lorvedorTofApiConfig);
                return s;
            }

            IntPtr data = lorvedorTofApiConfig.data;
            // The managed array takes its size from the length the read reported, not from the
            // buffer size.
            flashUpdateConfig.data = new byte[lorvedorTofApiConfig.dataLen];
            // dataLen after the call is the number of bytes actually read. Each byte is read at
            // offset i from the base pointer.
            for (int i = 0; i < lorvedorTofApiConfig.dataLen; i++)
            {
                flashUpdateConfig.data[i] = Marshal.ReadByte(data, i);
                IntPtr.Add(data, 1);
            }

            LorvedorTofApi.freeLorvedorTofApiFlashConfig(lorvedorTofApiConfig);
            return Status.Ok;
        }

        /// <summary>
        /// Asks the camera to store its current register map in non-volatile memory, once
        /// connected.
        /// </summary>
        public Status writeRegMapToNvm()
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.writeCurrentConfigToNvm(handle_);
        }

        /// <summary>
        /// Asks the camera to restore its default register map, once connected.
        /// </summary>
        public Status restoreDefaultRegMap()
        {
            if (!isConnected)
            {
                raiseInfoEvent(Status.NotConnected, "Not connected");
                return Status.NotConnected;
            }
            return LorvedorTofApi.restoreDefaultConfig(handle_);
        }

        /// <summary>
        /// Sends a file path to the native library for an update; there is no connection check, and
        /// the native result is returned.
        /// </summary>
        public Status fpnUpdate(string filename)
        {
            // The path is passed as an ANSI string, so characters outside the code page are lost.
            // The buffer is freed after the call returns.
            IntPtr p = Marshal.StringToHGlobalAnsi(filename);
            Status stat = LorvedorTofApi.fpnUpdate(handle_, p);
            Marshal.FreeHGlobal(p);
            return stat;
        }
        /// <summary>
        /// Same pattern as fpnUpdate, for the fppn update.
        /// </summary>
        public Status fppnUpdate(string filename)
        {
            IntPtr p = Marshal.StringToHGlobalAnsi(filename);
            Status stat = LorvedorTofApi.fppnUpdate(handle_, p);
            Marshal.FreeHGlobal(p);
            return stat;
        }
        /// <summary>
        /// Same pattern as fpnUpdate, for the wiggling update.
        /// </summary>
        public Status wigglingUpdate(string filename)
        {
            IntPtr p = Marshal.StringToHGlobalAnsi(filename);
            Status stat = LorvedorTofApi.wigglingUpdate(handle_, p);
            Marshal.FreeHGlobal(p);
            return stat;
        }
    }
}
