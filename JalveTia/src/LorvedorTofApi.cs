using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;

namespace JalveTia
{
    internal class LorvedorTofApi
    {
        /// <summary>
        /// The library is loaded from a path relative to the process's DLL search location, and
        /// every import below goes through this one name.
        /// </summary>
        private const string BTA_LIB_NAME =
            @"LorvedorTofApi\LorvedorTofApi.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void FrameArrivedExFunctionPointer(IntPtr handle, ref FrameC frame);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void FrameArrivedFunctionPointer(ref FrameC frame);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DeviceFoundFunctionPointer(IntPtr handle, ref DeviceInfoC deviceInfoC);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void InfoEventFunctionPointer(EventId eventId, [MarshalAs(UnmanagedType.LPStr)]string msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void InfoEventExFunctionPointer(IntPtr handle, EventId eventId, [MarshalAs(UnmanagedType.LPStr)]string msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void ProgressReportFunctionPointer(Status status, byte percentage);

        // get config struct original
        // Original Description: Gets local environment specific config as array of pointers of ConfigStructOrg (SDK C enumeration of configuration parameters as strings).
        // DO NOT USE THIS! Use LorvedorTofApi.ConfigGetter!
        // StdCall = calling convention where the called function cleans the stack
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr BTAgetConfigStructOrg(ref uint fieldCount, ref byte bytesPerField);
        /// <summary>
        /// This returns the library's table of config field descriptors: fieldCount entries, each
        /// naming a field and whether it holds a pointer, plus the byte width of one field. The
        /// config marshalling relies on this table to find slot positions.
        /// </summary>
        internal static IntPtr getConfigStructOrg(ref uint fieldCount, ref byte bytesPerField)
        {
            return BTAgetConfigStructOrg(ref fieldCount, ref bytesPerField);
        }

        //get lib + FW version
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetVersion(ref uint verMaj, ref uint verMin, ref uint verNonFun,
            [MarshalAs(UnmanagedType.SysUInt)]IntPtr buildDateTime, ref uint buildDateTimeLen,
            [MarshalAs(UnmanagedType.LPArray)]ushort[] supportedDeviceTypes,
            ref uint supportedDeviceTypesLen);
        /// <summary>
        /// This function returns version information and built-date/-time of the DLL
        /// </summary>
        /// <example>
        /// If the function is called with <c>char* buildDateTime</c> not equal to NULL and <c>*buildDateTimeLen</c> equal to 0, <c>*buildDateTimeLen</c> will return the number of characters needed to store the build date/time. \n
        /// <c>char* buildDateTime = new char[32]; uint buildDateTimeLen = 32;</c> \n
        /// <c>BTAgetVersion(&verMaj, &verMin, &verNonFun, buildDateTime, &buildDateTimeLen, NULL, NULL);</c> \n\n
        /// The value returned in <c>buildDateTimeLen</c> should be used to allocate enough memory before the function is called a second time. \n
        /// <c>char* buildDateTime = new char[buildDateTimeLen];</c> \n
        /// <c>BTAgetVersion(&verMaj, &verMin, &verNonFun, buildDateTime, &buildDateTimeLen, supportedDeviceTypes, &supportedDeviceTypes);</c> \n\n
        /// This also works for the array <c>supportedDeviceTypes</c>. The length of the array should be checke first:\n
        /// <c> unsigned short *supportedDeviceTypes = new unsigned short[32]; uint supportedDeviceTypesLen = 32;</c> \n
        /// <c> BTAgetVersion(&verMaj, &verMin, &verNonFun, buildDateTime, &buildDateTimeLen, supportedDeviceTypes, &supportedDeviceTypesLen);</c> \n
        /// After this call, the variable <c>supportedDeviceTypesLen</c> contains the amount of elements in the array. Then the array is being allocated \n
        /// <c>unsigned short *supportedDeviceTypes = new unsigned short[supportedDeviceTypesLen];</c> \n
        /// <c> BTAgetVersion(&verMaj, &verMin, &verNonFun, buildDateTime, &buildDateTimeLen, supportedDeviceTypes, &supportedDeviceTypesLen);</c> \n
        /// </example>
        /// <param name="verMaj">[out] </param>
        /// <param name="verMin">[out] </param>
        /// <param name="verNonFun">[out] </param>
        /// <param name="buildDateTime">[out] pointer to char array for date/time as string (NULL terminated). NULL if the caller is not interested in the build time. If NULL is specified, <c>*buildDateTimeLen</c> will return the number of characters needed to store the build date/time. The value returned in <c>*buildDateTimeLen</c> should be used to allocate enough memory before the function is called a second time. See the example above.</param>
        /// <param name="buildDateTimeLen">[in, out] user must be specify the length of the buildDateTime array. Returns the number of characters needed to store the build date/time if <c>*buildDateTimeLen</c> is specified as NULL. See the example above.</param>
        /// <param name="supportedDeviceTypes">[in, out] Pointer to array of supported devices. The array  contains the bitmask that represents the device and its number. 1: EPC501, 2: EPC503, 4: EPC505, 8: EPC506, 16: EPC507, 32: EPC530K, 64: EPC530PCB, 128: EPC530E, 256: EPC530B · The version number and corresponding timestamp will be updated on stable releases only. They will not be updated for nightly builds. For every new official release the version number will be incremented automatically.</param>
        /// <param name="supportedDeviceTypesLen">[in, out] In: User must specify the length of the supportedDeviceTypes array. Use NULL if the user is not interested in the list of supported devices. OUT: Needed length of supportedDeviceTypes array if NULL is NOT specified (number of devices). If NULL is specified, <c>*buildDateTimeLen</c> will return the number of characters needed to store the build date/time. The value returned in <c>*buildDateTimeLen</c> should be used to allocate enough memory before the function is called a second time. See the example above.</param>
        internal static Status getVersion(ref uint verMaj, ref uint verMin, ref uint verNonFun,
            IntPtr buildDateTime, uint buildDateTimeLen,
            [MarshalAs(UnmanagedType.LPArray)]ushort[] supportedDeviceTypes, ref uint supportedDeviceTypesLen)
        {
            return BTAgetVersion(ref verMaj, ref verMin, ref verNonFun,
            buildDateTime, ref buildDateTimeLen,
            supportedDeviceTypes, ref supportedDeviceTypesLen
            );
        }

        /// <summary>
        /// This layout must match one entry of the native descriptor table, because it is stepped
        /// through with Marshal.SizeOf of this struct.
        /// </summary>
        internal struct ConfigStructOrg
        {
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr variableName;
            internal byte pointer;
        }

        // config functions
        // Original Description: Discovers devices in the network or at the COM port specified in the config. Callback function called when device is found.
        // DO NOT USE THIS! Use LorvedorTofApi.Discovery!
        internal unsafe struct DiscoveryConfigC
        {
            internal DeviceType deviceType;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr broadcastIpAddr;
            internal byte broadcastIpAddrLen;
            internal ushort broadcastPort;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr callbackIpAddr;
            internal byte callbackIpAddrLen;
            internal ushort callbackPort;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr uartPortName;
            internal uint uartBaudRate;
            internal byte uartDataBits;
            internal byte uartStopBits;
            internal byte uartParity;
            internal byte uartTransmitterAddress;
        };
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAinitDiscoveryConfig(ref DiscoveryConfigC config);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAstartDiscovery(ref DiscoveryConfigC config,
            DeviceFoundFunctionPointer deviceFound,
            InfoEventFunctionPointer infoEvent,
            ref IntPtr handle);
        /// <summary>
        /// This fills the native discovery config from the managed one, starting from library
        /// defaults. It allocates the address byte arrays for the duration of the call and frees
        /// them as soon as BTAstartDiscovery returns. The native side therefore has to copy them if
        /// it needs them later.
        /// </summary>
        internal static Status startDiscovery(DiscoveryConfig configExt,
            DeviceFoundFunctionPointer deviceFound, InfoEventFunctionPointer infoEvent, ref IntPtr handle)
        {
            DiscoveryConfigC config = new DiscoveryConfigC();
            Status status;

            // The defaults must be set first, because fields that are null or empty in configExt
            // are simply not assigned afterwards.
            BTAinitDiscoveryConfig(ref config);

            if (configExt.broadcastIpAddr != null)
            {
                // The length comes from the address family: 4 bytes for IPv4 and 16 for IPv6. It
                // is stored as a byte, which is enough for both.
                config.broadcastIpAddrLen = (byte) configExt.broadcastIpAddr.GetAddressBytes().Length;
                config.broadcastIpAddr = Marshal.AllocHGlobal(config.broadcastIpAddrLen);
                Marshal.Copy(configExt.broadcastIpAddr.GetAddressBytes(), 0, config.broadcastIpAddr, config.broadcastIpAddrLen);
            }
            config.broadcastPort = configExt.broadcastPort;
            if (configExt.callbackIpAddr != null)
            {
                config.callbackIpAddrLen = (byte) configExt.callbackIpAddr.GetAddressBytes().Length;
                config.callbackIpAddr = Marshal.AllocHGlobal(config.callbackIpAddrLen);
                Marshal.Copy(configExt.callbackIpAddr.GetAddressBytes(), 0, config.callbackIpAddr, config.callbackIpAddrLen);
            }
            config.callbackPort = configExt.callbackPort;

            config.deviceType = configExt.deviceType;

            if (!string.IsNullOrEmpty(configExt.uartPortName))
                config.uartPortName = Marshal.StringToHGlobalAnsi(configExt.uartPortName);
            config.uartBaudRate = configExt.uartBaudRate;
            config.uartDataBits = configExt.uartDataBits;
            config.uartStopBits = (byte) configExt.uartStopBits;
            config.uartParity = (byte) configExt.uartParity;
            config.uartTransmitterAddress = configExt.uartTransmitterAddress;
            
            status = BTAstartDiscovery(ref config, deviceFound, infoEvent, ref handle);

            // FreeHGlobal on IntPtr.Zero does nothing, so this is fine when an address was never
            // set.
            Marshal.FreeHGlobal(config.broadcastIpAddr);
            Marshal.FreeHGlobal(config.callbackIpAddr);

            return status;
        }

        // Original Description: Stops the currently running discovery.
        // DO NOT USE THIS! Use the member functions of LorvedorTofApi.Discovery!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAstopDiscovery(ref IntPtr handle);
        internal static Status stopDiscovery(ref IntPtr handle)
        {
            return BTAstopDiscovery(ref handle);
        }

        // device functions

        // Original Description: Initializes the Config struct with default values in order to avoid faulty memory output.
        // DO NOT USE THIS! Use LorvedorTofApi.Config!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAinitConfig([MarshalAs(UnmanagedType.SysUInt)]IntPtr config);
        internal static Status initConfig(IntPtr config)
        {
            return BTAinitConfig(config);
        }


        // Original Description: Connects to a to the device specified in the config parameters. The library checks which interface type will be used. If the port field is already set (IP-based interface) the library will try to connect. If the port field is not set the library will start a discovery for the device with the serial number specified in the configarameters.
        // DO NOT USE THIS! Use LorvedorTofApi.Device or LorvedorTofApi.SingleDevice!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAopen([MarshalAs(UnmanagedType.SysUInt)]IntPtr config, ref IntPtr handle);
        internal static Status open(IntPtr config, ref IntPtr handle)
        {
            return BTAopen(config, ref handle);
        }

        // Original Description: Disconnects and destroys connection object.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAclose(ref IntPtr handle);
        internal static Status close(ref IntPtr handle)
        {
            return BTAclose(ref handle);
        }

        // Original Description: Returns information about the device e.g. PON, SN, FW version.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetDeviceInfo(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]ref IntPtr deviceInfo);

        internal unsafe struct DeviceInfoC
        {
            internal DeviceType deviceType;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr productOrderNumber;
            internal uint serialNumber;
            internal uint firmwareVersionMajor;
            internal uint firmwareVersionMinor;
            internal uint firmwareVersionNonFunc;
            internal uint mode0;
            internal uint status;
            internal uint upTime;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr deviceMacAddr;
            internal uint deviceMacAddrLen;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr deviceIpAddr;
            internal uint deviceIpAddrLen;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr subnetMask;
            internal uint subnetMaskLen;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr gatewayIpAddr;
            internal uint gatewayIpAddrLen;
            internal ushort tcpControlPort;
            internal ushort tcpDataPort;
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr udpDataIpAddr;
            internal uint udpDataIpAddrLen;
            internal ushort udpDataPort;
            internal ushort udpControlPort;
        };
        // Original Description: Free memory of device info struct that was allocated by BTAgetDeviceInfo.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAfreeDeviceInfo([MarshalAs(UnmanagedType.SysUInt)]IntPtr deviceInfo);
        internal static Status getDeviceInfo(IntPtr handle, ref IntPtr deviceInfo)
        {
            return BTAgetDeviceInfo(handle, ref deviceInfo);
        }
        internal static Status freeDeviceInfo([MarshalAs(UnmanagedType.SysUInt)]IntPtr deviceInfo)
        {
            return BTAfreeDeviceInfo(deviceInfo);
        }


        // Original Description: Returns true if measurements are currently started.
        // DO NOT USE THIS! Use LorvedorTofApi.Device and wrap the return value into a boolean!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern byte BTAisRunning(IntPtr handle);
        internal static byte isRunning(IntPtr handle)
        {
            return BTAisRunning(handle);
        }

        // Original Description: Returns true if device is connected.
        // DO NOT USE THIS! Use LorvedorTofApi.Device and wrap the return value into a boolean!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern byte BTAisConnected(IntPtr handle);
        internal static byte isConnected(IntPtr handle)
        {
            return BTAisConnected(handle);
        }

        // Original Description: Sets the frame mode of the device.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetFrameMode(IntPtr handle, FrameMode frameMode);
        internal static Status setFrameMode(IntPtr handle, FrameMode frameMode)
        {
            return BTAsetFrameMode(handle, frameMode);
        }

        // Original Description: Gets the current integration time of the device [µs].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetIntegrationTime(IntPtr handle, ref uint integrationTime);
        internal static Status getIntegrationTime(IntPtr handle, ref uint integrationTime)
        {
            return BTAgetIntegrationTime(handle, ref integrationTime);
        }

        // Original Description: Sets the integration time of the device [µs].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetIntegrationTime(IntPtr handle, uint integrationTime);
        internal static Status setIntegrationTime(IntPtr handle, uint integrationTime)
        {
            return BTAsetIntegrationTime(handle, integrationTime);
        }

        // Original Description: Gets the current frame rate of the device [Hz].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetFrameRate(IntPtr handle, ref float frameRate);
        internal static Status getFrameRate(IntPtr handle, ref float frameRate)
        {
            return BTAgetFrameRate(handle, ref frameRate);
        }

        // Original Description: Sets the frame rate of the device [Hz].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetFrameRate(IntPtr handle, float frameRate);
        internal static Status setFrameRate(IntPtr handle, float frameRate)
        {
            return BTAsetFrameRate(handle, frameRate);
        }

        // Original Description: Gets the current modulation frequency of the device [Hz].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetModulationFrequency(IntPtr handle, ref uint modulationFrequency);
        internal static Status getModulationFrequency(IntPtr handle, ref uint modulationFrequency)
        {
            return BTAgetModulationFrequency(handle, ref modulationFrequency);
        }

        // Original Description: Sets the modulation frequency of the device [Hz].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetModulationFrequency(IntPtr handle, uint modulationFrequency);
        internal static Status setModulationFrequency(IntPtr handle, uint modulationFrequency)
        {
            return BTAsetModulationFrequency(handle, modulationFrequency);
        }

        // Original Description: Gets the current global offset [mm].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetGlobalOffset(IntPtr handle, ref float offset);
        internal static Status getGlobalOffset(IntPtr handle, ref float offset)
        {
            return BTAgetGlobalOffset(handle, ref offset);
        }

        // Original Description: Sets the global offset of the device [mm].
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetGlobalOffset(IntPtr handle, float offset);
        internal static Status setGlobalOffset(IntPtr handle, float offset)
        {
            return BTAsetGlobalOffset(handle, offset);
        }

        // Original Description: Reads from a device register. NOTE: Do no use this function directly!
        // Use the other functions like BTAgetIntegrationTime() etc. These take care of the register locks etc.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAreadRegister(IntPtr handle, uint address, [MarshalAs(UnmanagedType.LPArray)]uint[] data, ref uint length);
        internal static Status readRegister(IntPtr handle, uint address, uint[] data, ref uint length)
        {
            return BTAreadRegister(handle, address, data, ref length);
        }

        // Original Description: Writes to a device register. NOTE: Do no use this function directly!
        // Use the other functions like BTAsetIntegrationTime() etc. These take care of the register locks etc.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAwriteRegister(IntPtr handle, uint address, [MarshalAs(UnmanagedType.LPArray)]uint[] data, ref uint length);
        internal static Status writeRegister(IntPtr handle, uint address, uint[] data, ref uint length)
        {
            return BTAwriteRegister(handle, address, data, ref length);
        }

        // Original Description: Sets the library parameter value (e.g. depth of stack).
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsetLibParam(IntPtr handle, IntPtr libParam, float value);
        internal static Status setLibParam(IntPtr handle, IntPtr libParam, float value)
        {
            return BTAsetLibParam(handle, libParam, value);
        }

        // Original Description: Gets the library parameter value (e.g. depth of stack).
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetLibParam(IntPtr handle, IntPtr libParam, ref float value);
        /// <summary>
        /// value is set to 0 before the call, so the out parameter is defined even when the native
        /// call fails without writing it.
        /// </summary>
        internal static Status getLibParam(IntPtr handle, IntPtr libParam, out float value)
        {
            value = 0;
            return BTAgetLibParam(handle, libParam, ref value);
        }

        // Original Description: Sends a reset to the device.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAsendReset(IntPtr handle);
        internal static Status sendReset(IntPtr handle)
        {
            return BTAsendReset(handle);
        }

        // Original Description: Update flash memory.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [StructLayout(LayoutKind.Sequential)]
        internal struct FlashUpdateConfigC
        {
            internal FlashTarget target;
            internal FlashId flashId;
            internal uint address;
            /// Data of Flash to be updated
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr data;
            internal uint dataLen;
        };
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAflashUpdate(IntPtr handle, ref FlashUpdateConfigC config, ProgressReportFunctionPointer progressReport);
        internal static Status flashUpdate(IntPtr handle, ref FlashUpdateConfigC config, ProgressReportFunctionPointer progressReport)
        {
            return BTAflashUpdate(handle, ref config, progressReport);
        }

        // Original Description: This function can be used to update the firmware of the device. Reboot of the device is not required after the firmware update.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAfirmwareUpdate(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]IntPtr filename, ProgressReportFunctionPointer progressReport);
        internal static Status firmwareUpdate(IntPtr handle, IntPtr filename, ProgressReportFunctionPointer progressReport)
        {
            return BTAfirmwareUpdate(handle, filename, progressReport);
        }

        // Original Description: Reads flash memory.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAflashRead(IntPtr handle, ref FlashUpdateConfigC config, ProgressReportFunctionPointer progressReport);
        internal static Status flashRead(IntPtr handle, ref FlashUpdateConfigC config, ProgressReportFunctionPointer progressReport)
        {
            return BTAflashRead(handle, ref config, progressReport);
        }

        // frame functions

        internal unsafe struct MetadataC
        {
            internal MetadataId id;
            internal byte* data;
            internal uint dataLen;
        };
        /// <summary>
        /// data holds xRes*yRes elements in dataFormat, and metadata points to metadataLen metadata
        /// pointers.
        /// </summary>
        internal unsafe struct ChannelC
        {
            internal ChannelId id;
            internal ushort xRes;
            internal ushort yRes;
            internal DataFormat dataFormat;
            internal Unit unit;
            internal uint integrationTime;
            internal uint modulationFrequency;
            internal byte* data;
            internal uint dataLen;
            internal MetadataC** metadata;
            internal uint metadataLen;
        };
        /// <summary>
        /// The field order and types must match the native frame struct exactly, because frames are
        /// read through raw pointers. channels points to channelsLen channel pointers.
        /// </summary>
        internal unsafe struct FrameC
        {
            internal byte firmwareVersionMajor;
            internal byte firmwareVersionMinor;
            internal byte firmwareVersionNonFunc;
            internal float mainTemp;
            internal float ledTemp;
            internal float genericTemp;
            internal uint frameCounter;
            internal uint timeStamp;
            internal ChannelC** channels;
            internal byte channelsLen;
            internal byte sequenceCounter;
        };

        // grabbing functions

        // Original Description: Gets a frame from the device. This function is not intended to be used in a callback but to get a frame buffered inside the library instead. The library has a frameQueue that can be empties using this function. If it is empty (library not running or device not sending frames) this method will return ERROR_DEVICE_EMPTY after it timed out.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [StructLayout(LayoutKind.Sequential)]
        internal struct GrabbingConfigC
        {
            [MarshalAs(UnmanagedType.SysUInt)]
            internal IntPtr filename;
        };
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAgetFrame(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]ref IntPtr frame, uint millisecondsTimeout);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAwriteCurrentConfigToNvm(IntPtr handle);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTArestoreDefaultConfig(IntPtr handle);

        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAfreeFrame([MarshalAs(UnmanagedType.SysUInt)]ref IntPtr frame);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAcloneFrame(ref FrameC frameSrc, ref IntPtr frameDst);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        internal static unsafe extern Status BTAgetSerializedLength(FrameC* frame, uint* frameSerializedLen);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        internal static unsafe extern Status BTAserializeFrame(FrameC* frame, byte* frameSerialized, uint* frameSerializedLen);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAdeserializeFrame(ref IntPtr frame, [MarshalAs(UnmanagedType.LPArray)]byte[] frameSerialized, ref uint frameSerializedLen);

        internal static Status writeCurrentConfigToNvm(IntPtr handle)
        {
            return BTAwriteCurrentConfigToNvm(handle);
        }
        internal static Status restoreDefaultConfig(IntPtr handle)
        {
            return BTArestoreDefaultConfig(handle);
        }
        internal static Status getFrame(IntPtr handle, ref IntPtr frame, uint millisecondsTimeout)
        {
            return BTAgetFrame(handle, ref frame, millisecondsTimeout);
        }
        internal static Status freeFrame(ref IntPtr frame)
        {
            return BTAfreeFrame(ref frame);
        }
        internal static Status cloneFrame(ref FrameC frameSrc, ref IntPtr frameDst)
        {
            return BTAcloneFrame(ref frameSrc, ref frameDst);
        }
        internal static Status deserializeFrame(ref IntPtr frame, byte[] frameSerialized, ref uint frameSerializedLen)
        {
            return BTAdeserializeFrame(ref frame, frameSerialized, ref frameSerializedLen);
        }

        // Original Description: This function starts a grabbing session. It will try streaming the video as fast as possible from the network stream to disk drive.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAstartGrabbing(IntPtr handle, ref GrabbingConfigC config);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAstartGrabbing(IntPtr handle, IntPtr config);
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAinitGrabbingConfig(ref GrabbingConfigC config);
        internal static Status initGrabbingConfig(ref GrabbingConfigC config)
        {
            return BTAinitGrabbingConfig(ref config);
        }
        internal static Status startGrabbing(IntPtr handle, ref GrabbingConfigC config)
        {
            return BTAstartGrabbing(handle, ref config);
        }
        internal static Status stopGrabbing(IntPtr handle)
        {
            // Stopping reuses BTAstartGrabbing with a null config, which the native call takes as
            // the stop request.
            return BTAstartGrabbing(handle, IntPtr.Zero);
        }

        // Original Description: Update fixed pattern phase noise output map.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAfppnUpdate(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]IntPtr filename);
        // Original Description: Update fixed pattern noise correction.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAfpnUpdate(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]IntPtr filename);
        // Original Description: Update wiggling correction.
        // DO NOT USE THIS! Use LorvedorTofApi.Device!
        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        private static extern Status BTAwigglingUpdate(IntPtr handle, [MarshalAs(UnmanagedType.SysUInt)]IntPtr filename);
        internal static Status fpnUpdate(IntPtr handle, IntPtr filename)
        {
            return BTAfpnUpdate(handle, filename);
        }
        internal static Status fppnUpdate(IntPtr handle, IntPtr filename)
        {
            return BTAfppnUpdate(handle, filename);
        }
        internal static Status wigglingUpdate(IntPtr handle, IntPtr filename)
        {
            return BTAwigglingUpdate(handle, filename);
        }

        unsafe internal struct IntrinsicDataC
        {
            internal ushort xRes;
            internal ushort yRes;
            internal float fx;
            internal float fy;
            internal float cx;
            internal float cy;
            internal float k1;
            internal float k2;
            internal float k3;
            internal float k4;
            internal float k5;
            internal float k6;
            internal float p1;
            internal float p2;
            internal ushort lensId;
        };
        /// <summary>
        /// The rotation is stored as 9 floats and the translation as 3, matching the native
        /// fixed-size arrays.
        /// </summary>
        unsafe internal struct ExtrinsicDataC
        {
            internal fixed float rot[9];
            internal fixed float trl[3];
        };

        [DllImport(BTA_LIB_NAME, CallingConvention = CallingConvention.StdCall)]
        internal static extern Status BTAgetLensParameters(IntPtr handle, IntPtr intData, ref uint intDataLen,
            IntPtr extData, ref uint extDataLen);

        // struct to class conversion helper functions
        // Important! freeLorvedorTofApiConfig must be called on the object returned by toLorvedorTofApiConfig(), otherwise there will be memory leaks
        internal static IntPtr toLorvedorTofApiConfig(Config configExt) {
            uint configFields = 0;
            byte bytesPerField = 0;
            IntPtr configStructOrg = getConfigStructOrg(ref configFields, ref bytesPerField);
            if (configStructOrg == IntPtr.Zero || configFields == 0)
            {
                return IntPtr.Zero;
            }

            // The native config is a flat block of configFields slots, each bytesPerField wide.
            // BTAinitConfig fills the defaults before the loop overwrites the selected slots.
            IntPtr ret = Marshal.AllocHGlobal((int) configFields * bytesPerField);
            initConfig(ret); // actually sets default values for everything that is not overwritten below
            IntPtr ptr = ret;
                
            // Two cursors move in lockstep: ptr steps through the value slots, and configStructOrg
            // steps through the matching name descriptors. Both must advance on every iteration,
            // including those that hit continue, which is why the steps sit in the for header.
            for (int i = 0; i < configFields; i++,
                 ptr = IntPtr.Add(ptr, (int) bytesPerField),
                 configStructOrg = IntPtr.Add(configStructOrg, Marshal.SizeOf(typeof(ConfigStructOrg)))
                 )
            {
                ConfigStructOrg pCur = (ConfigStructOrg) Marshal.PtrToStructure(configStructOrg, typeof(ConfigStructOrg));
                string varName = Marshal.PtrToStringAnsi(pCur.variableName);
                // These slots are skipped without being written, so they keep whatever
                // BTAinitConfig put there. The wrapper delivers frames and events through the Ex
                // callbacks instead.
                if (varName == "infoEvent" || varName == "frameArrived") // handled by callback functions of this wrapper API
                {
                    continue;
                }
                if (varName == "udpDataIpAddr")
                {
                    // A null address leaves both the pointer slot and its length slot at their
                    // defaults. The Len branch below repeats the same null test so the pair stays
                    // consistent.
                    if (configExt.udpDataIpAddr == null) continue;
                    IntPtr p = Marshal.AllocHGlobal(configExt.udpDataIpAddr.GetAddressBytes().Length);
                    Marshal.Copy(configExt.udpDataIpAddr.GetAddressBytes(), 0, p, configExt.udpDataIpAddr.GetAddressBytes().Length);
                    Marshal.WriteIntPtr(ptr, p);
                    continue;
                }
                if (varName == "udpDataIpAddrLen")
                {
                    if (configExt.udpDataIpAddr == null) continue;
                    // Every value is written as a full pointer-sized word, whatever the field's
                    // real type. This relies on bytesPerField being at least IntPtr.Size.
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpDataIpAddr.GetAddressBytes().Length);
                    continue;
                }
                if (varName == "udpDataPort")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpDataPort);
                    continue;
                }
                if (varName == "udpControlOutIpAddr")
                {
                    if (configExt.udpControlOutIpAddr == null) continue;
                    IntPtr p = Marshal.AllocHGlobal(configExt.udpControlOutIpAddr.GetAddressBytes().Length);
                    Marshal.Copy(configExt.udpControlOutIpAddr.GetAddressBytes(), 0, p, configExt.udpControlOutIpAddr.GetAddressBytes().Length);
                    Marshal.WriteIntPtr(ptr, p);
                    continue;
                }
                if (varName == "udpControlOutIpAddrLen")
                {
                    if (configExt.udpControlOutIpAddr == null) continue;
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpControlOutIpAddr.GetAddressBytes().Length);
                    continue;
                }
                if (varName == "udpControlOutPort")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpControlOutPort);
                    continue;
                }
                if (varName == "udpControlInIpAddr")
                {
                    if (configExt.udpControlInIpAddr == null) continue;
                    IntPtr p = Marshal.AllocHGlobal(configExt.udpControlInIpAddr.GetAddressBytes().Length);
                    Marshal.Copy(configExt.udpControlInIpAddr.GetAddressBytes(), 0, p, configExt.udpControlInIpAddr.GetAddressBytes().Length);
                    Marshal.WriteIntPtr(ptr, p);
                    continue;
                }
                if (varName == "udpControlInIpAddrLen")
                {
                    if (configExt.udpControlInIpAddr == null) continue;
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpControlInIpAddr.GetAddressBytes().Length);
                    continue;
                }
                if (varName == "udpControlInPort")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.udpControlInPort);
                    continue;
                }
                if (varName == "tcpDeviceIpAddr")
                {
                    if (configExt.tcpDeviceIpAddr == null) continue;
                    IntPtr p = Marshal.AllocHGlobal(configExt.tcpDeviceIpAddr.GetAddressBytes().Length);
                    Marshal.Copy(configExt.tcpDeviceIpAddr.GetAddressBytes(), 0, p, configExt.tcpDeviceIpAddr.GetAddressBytes().Length);
                    Marshal.WriteIntPtr(ptr, p);
                    continue;
                }
                if (varName == "tcpDeviceIpAddrLen")
                {
                    if (configExt.tcpDeviceIpAddr == null) continue;
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.tcpDeviceIpAddr.GetAddressBytes().Length);
                    continue;
                }
                if (varName == "tcpDataPort")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.tcpDataPort);
                    continue;
                }
                if (varName == "tcpControlPort")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.tcpControlPort);
                    continue;
                }
                if (varName == "uartPortName")
                {
                    if (string.IsNullOrEmpty(configExt.uartPortName)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.uartPortName));
                    continue;
                }
                if (varName == "uartBaudRate")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.uartBaudRate);
                    continue;
                }
                if (varName == "uartDataBits")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.uartDataBits);
                    continue;
                }
                if (varName == "uartStopBits")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int)configExt.uartStopBits);
                    continue;
                }
                if (varName == "uartParity")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int)configExt.uartParity);
                    continue;
                }
                if (varName == "uartTransmitterAddress")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)configExt.uartTransmitterAddress);
                    continue;
                }
                if (varName == "uartReceiverAddress")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)configExt.uartReceiverAddress);
                    continue;
                }
                if (varName == "pon")
                {
                    if (string.IsNullOrEmpty(configExt.pon)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.pon));
                    continue;
                }
                if (varName == "deviceType")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int) configExt.deviceType);
                    continue;
                }
                if (varName == "serialNumber")
                {
                    // The native serialNumber slot is filled from sequentialNumber; the names
                    // differ but these are the same value.
                    Marshal.WriteIntPtr(ptr, (IntPtr) configExt.sequentialNumber);
                    continue;
                }
                if (varName == "calibFileName")
                {
                    if (string.IsNullOrEmpty(configExt.calibrationFilename)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.calibrationFilename));
                    continue;
                }
                if (varName == "zFactorsFileName")
                {
                    if (string.IsNullOrEmpty(configExt.zFactorsFileName)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.zFactorsFileName));
                    continue;
                }
                if (varName == "frameMode")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int) configExt.frameMode);
                    continue;
                }
                if (varName == "infoEventEx")
                {
                    // The native side keeps only the raw function pointer. The delegate in
                    // configExt must therefore stay referenced for as long as the device may call
                    // it, or the garbage collector can collect it.
                    Marshal.WriteIntPtr(ptr, Marshal.GetFunctionPointerForDelegate(configExt.infoEventEx));
                    continue;
                }
                if (varName == "verbosity")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int)configExt.verbosity);
                    continue;
                }
                if (varName == "frameArrivedEx")
                {
                    // frameArrivedEx is only registered when useFrameArrived is set. Otherwise the
                    // slot keeps its default and frames must be fetched with getFrame.
                    if (configExt.useFrameArrived == false) continue;
                    // Marshal.PtrToStructure copies object and therefore memory of callback function delegate is lost
                    Marshal.WriteIntPtr(ptr, Marshal.GetFunctionPointerForDelegate(configExt.frameArrivedEx));
                    continue;
                }
                if (varName == "frameQueueLength")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int) configExt.frameQueueLength);
                    continue;
                }
                if (varName == "frameQueueMode")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int) configExt.frameQueueMode);
                    continue;
                }
                if (varName == "averageWindowLength")
                {
                    Marshal.WriteIntPtr(ptr, (IntPtr)(int) configExt.averageWindowLength);
                    continue;
                }
                if (varName == "bltstreamFilename")
                {
                    if (string.IsNullOrEmpty(configExt.bltstreamFilename)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.bltstreamFilename));
                    continue;
                }
                if (varName == "infoEventFilename")
                {
                    if (string.IsNullOrEmpty(configExt.infoEventFilename)) continue;
                    Marshal.WriteIntPtr(ptr, Marshal.StringToHGlobalAnsi(configExt.infoEventFilename));
                    continue;
                }
                // unhandled by this wrapper API, ignored
                Marshal.WriteIntPtr(ptr, IntPtr.Zero);
            }
            return ret;
        }

        /// <summary>
        /// This walks the same field layout as toLorvedorTofApiConfig and frees the value of every field
        /// whose descriptor marks it as a pointer, then frees the block itself. It must receive the
        /// block produced by toLorvedorTofApiConfig, because it reads each pointer slot as an HGlobal
        /// allocation.
        /// </summary>
        internal static void freeLorvedorTofApiConfig(IntPtr config)
        {
            uint configFields = 0;
            byte bytesPerField = 0;
            IntPtr configStructOrg = getConfigStructOrg(ref configFields, ref bytesPerField);
            // With no layout from the library, nothing is freed, including the block itself.
            if (configStructOrg == IntPtr.Zero || configFields == 0)
            {
                return;
            }

            // free unmanaged strings
            IntPtr ptr = config;
            for (int i = 0; i < configFields; i++)
            {
                ConfigStructOrg pCur = (ConfigStructOrg) Marshal.PtrToStructure(configStructOrg, typeof(ConfigStructOrg));
                if (Marshal.PtrToStringAnsi(pCur.variableName) == null)
                    throw new ArgumentNullException("just 'cause of compiler warning");
                // The descriptor's pointer flag decides whether the slot holds an allocation.
                // FreeHGlobal on a zero slot does nothing, so pointer fields that were never set
                // are harmless.
                if (pCur.pointer > 0)
                {
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(ptr));
                }
                ptr = IntPtr.Add(ptr, (int) bytesPerField);
                configStructOrg = IntPtr.Add(configStructOrg, Marshal.SizeOf(typeof (ConfigStructOrg)));
            }

            Marshal.FreeHGlobal(config);
        }

        /// <summary>
        /// This copies the managed flash data into unmanaged memory. Empty or null data gives a
        /// zero pointer and a zero length. The caller must pass the result to
        /// freeLorvedorTofApiFlashConfig once the flash call has returned.
        /// </summary>
        internal static FlashUpdateConfigC toLorvedorTofApiFlashConfig(FlashConfig configExt)
        {
            FlashUpdateConfigC ret = new FlashUpdateConfigC();
            if (configExt.data == null || configExt.data.Length == 0)
            {
                ret.data = IntPtr.Zero;
                ret.dataLen = 0;
            }
            else
            {
                ret.data = Marshal.AllocHGlobal(configExt.data.Length);
                Marshal.Copy(configExt.data, 0, ret.data, configExt.data.Length);
                ret.dataLen = (uint) configExt.data.Length;
            }
            ret.target = configExt.target;
            ret.flashId = configExt.flashId;
            ret.address = configExt.address;
            return ret;
        }

        internal static void freeLorvedorTofApiFlashConfig(FlashUpdateConfigC config)
        {
            if (config.data != IntPtr.Zero) Marshal.FreeHGlobal(config.data);
        }

        /// <summary>
        /// The library defaults come first, and then the filename is set only when one is given.
        /// freeLorvedorTofApiGrabbingConfig releases the string and is a no-op when none was set.
        /// </summary>
        internal static GrabbingConfigC toLorvedorTofApiGrabbingConfig(GrabbingConfig configExt)
        {
            GrabbingConfigC ret = new GrabbingConfigC();
            initGrabbingConfig(ref ret);
            if (!string.IsNullOrEmpty(configExt.filename)) ret.filename = Marshal.StringToHGlobalAnsi(configExt.filename);
            return ret;
        }

        internal static void freeLorvedorTofApiGrabbingConfig(GrabbingConfigC config)
        {
            Marshal.FreeHGlobal(config.filename);
        }

        /// <summary>
        /// This copies the native device info into managed objects: strings, MAC and IP addresses
        /// are read out byte by byte. The result does not depend on the native struct afterwards,
        /// so the struct can then be freed with freeDeviceInfo.
        /// </summary>
        internal static DeviceInfo toJalveTiaDeviceInfo(DeviceInfoC deviceInfoC)
        {
            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.deviceType = deviceInfoC.deviceType;
            deviceInfo.pon = Marshal.PtrToStringAnsi(deviceInfoC.productOrderNumber);
            deviceInfo.sequentialNr = deviceInfoC.serialNumber;
            deviceInfo.firmwareVersionMajor = deviceInfoC.firmwareVersionMajor;
            deviceInfo.firmwareVersionMinor = deviceInfoC.firmwareVersionMinor;
            deviceInfo.firmwareVersionNonFunc = deviceInfoC.firmwareVersionNonFunc;
            deviceInfo.mode0 = deviceInfoC.mode0;
            deviceInfo.status = deviceInfoC.status;
            // upTime is taken as seconds. Example: 3725 becomes 1 h 2 min 5 s.
            deviceInfo.uptime = TimeSpan.FromSeconds(deviceInfoC.upTime);
            if (deviceInfoC.deviceMacAddr != IntPtr.Zero)
            {
                // The address arrays are sized from the reported lengths. IPAddress accepts only 4
                // or 16 bytes and throws on any other length.
                byte[] mac = new byte[deviceInfoC.deviceMacAddrLen];
                for (int i = 0; i < deviceInfoC.deviceMacAddrLen; i++)
                    mac[i] = Marshal.ReadByte(deviceInfoC.deviceMacAddr, i);
                deviceInfo.deviceMacAddr = new PhysicalAddress(mac);
            }
            if (deviceInfoC.deviceIpAddr != IntPtr.Zero)
            {
                byte[] ip = new byte[deviceInfoC.deviceIpAddrLen];
                for (int i = 0; i < deviceInfoC.deviceIpAddrLen; i++)
                    ip[i] = Marshal.ReadByte(deviceInfoC.deviceIpAddr, i);
                deviceInfo.deviceIpAddr = new IPAddress(ip);
            }
            if (deviceInfoC.subnetMask != IntPtr.Zero)
            {
                byte[] mask = new byte[deviceInfoC.subnetMaskLen];
                for (int i = 0; i < deviceInfoC.subnetMaskLen; i++)
                    mask[i] = Marshal.ReadByte(deviceInfoC.subnetMask, i);
                deviceInfo.subnetMask = new IPAddress(mask);
            }
            if (deviceInfoC.gatewayIpAddr != IntPtr.Zero)
            {
                byte[] gate = new byte[deviceInfoC.gatewayIpAddrLen];
                for (int i = 0; i < deviceInfoC.gatewayIpAddrLen; i++)
                    gate[i] = Marshal.ReadByte(deviceInfoC.gatewayIpAddr, i);
                deviceInfo.gatewayIpAddr = new IPAddress(gate);
            }
            deviceInfo.tcpControlPort = deviceInfoC.tcpControlPort;
            deviceInfo.tcpDataPort = deviceInfoC.tcpDataPort;
            deviceInfo.udpControlPort = deviceInfoC.udpControlPort;
            if (deviceInfoC.udpDataIpAddr != IntPtr.Zero)
            {
                byte[] uip = new byte[deviceInfoC.udpDataIpAddrLen];
                for (int i = 0; i < deviceInfoC.udpDataIpAddrLen; i++)
                    uip[i] = Marshal.ReadByte(deviceInfoC.udpDataIpAddr, i);
                deviceInfo.udpDataIpAddr = new IPAddress(uip);
            }
            deviceInfo.udpDataPort = deviceInfoC.udpDataPort;

            return deviceInfo;
        }

        /// <summary>
        /// This converts a native FrameC into a managed LorvedorFrame. It copies every channel into
        /// double arrays, then optionally appends phase/amplitude, then XYZ, and then replaces Z
        /// with a wall-aligned Z, in that order. The native frame is only read here; freeing it
        /// stays with the caller.
        /// </summary>
        internal static unsafe LorvedorFrame toLorvedorFrame(IntPtr framePtr, Dictionary<ChannelId, double[]> valuesToIgnore,
            bool calcPhaseAmplitude, IntrinsicData intData, bool alignWhiteWall)
        {
            // Only OutOfMemoryException is turned into a null result. Callers must treat null as
            // "frame dropped", and every other exception propagates.
            try // catch OOM
            {
                // The local receive time is taken first, before any conversion work, so it is as
                // close as possible to the moment the frame was handed over.
                DateTime localTime = DateTime.Now;
                // this is where managed->native and native->managed are glued together
                // extended frame info
                FrameC* pFrame = (FrameC*) framePtr;
                byte fwMaj = pFrame->firmwareVersionMajor;
                byte fwMin = pFrame->firmwareVersionMinor;
                byte fwNonFunc = pFrame->firmwareVersionNonFunc;
                double mainTemp = pFrame->mainTemp;
                double ledTemp = pFrame->ledTemp;
                double genTemp = pFrame->genericTemp;
                uint number = pFrame->frameCounter;
                uint tstmp = pFrame->timeStamp;
                byte seq = pFrame->sequenceCounter;
                // extended frame info end
                // prepare converting channels to managed code
                LorvedorChannel[] chanArr = new LorvedorChannel[pFrame->channelsLen];
                ChannelC** ch = pFrame->channels;
                // for each channel...
                for (int ch_index = 0; ch_index < chanArr.Length; ch_index++)
                {
                    ChannelC* chan = (ChannelC*)ch[ch_index];
                    Unit unit = chan->unit;
                    // The pixel count comes from xRes*yRes, and the native data buffer is read
                    // under the assumption that it holds that many elements of the declared
                    // format.
                    int length = chan->xRes * chan->yRes;
                    double[] dat = new double[length];
                    fixed(double* d = dat)
                    {
                        double* pD = d;
                        switch (chan->dataFormat)
                        {
                            case DataFormat.UInt8:
                                {
                                    byte* p = (byte*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.UInt16:
                                {
                                    ushort* p = (ushort*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.UInt16Mlx12U:
                                {
                                    ushort* p = (ushort*)chan->data;
                                    // Only the low 12 bits are kept as an unsigned value. Example:
                                    // 0xF123 becomes 0x123 = 291.
                                    for (int i = 0; i < length; i++) *pD++ = (*p++ & 0x0FFF);
                                    break;
                                }
                            case DataFormat.UInt16Mlx1C11U:
                                {
                                    ushort* p = (ushort*)chan->data;
                                    // Only the low 11 bits are kept as an unsigned value. Example:
                                    // 0x0FFF becomes 0x07FF = 2047.
                                    for (int i = 0; i < length; i++) *pD++ = (*p++ & 0x07FF);
                                    break;
                                }
                            case DataFormat.SInt16:
                                {
                                    short* p = (short*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.UInt16Mlx12S:
                                {
                                    short* p = (short*)chan->data;
                                    for (int i = 0; i < length; i++)
                                    {
                                        short val = *p++;
                                        *pD++ = (val & 0x0800) > 0 ? (short)(val | 0xF800) : val & 0x07FF;
                                    }
                                    break;
                                }
                            case DataFormat.UInt16Mlx1C11S:
                                {
                                    short* p = (short*)chan->data;
                                    for (int i = 0; i < length; i++)
                                    {
                                        short val = *p++;
                                        *pD++ = (val & 0x0400) > 0 ? (short)(val | 0xFC00) : val & 0x07FF;
                                    }
                                    break;
                                }
                            case DataFormat.UInt32:
                                {
                                    uint* p = (uint*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.SInt32:
                                {
                                    int* p = (int*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.Float32:
                                {
                                    float* p = (float*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.Float64:
                                {
                                    double* p = (double*)chan->data;
                                    for (int i = 0; i < length; i++) *pD++ = *p++;
                                    break;
                                }
                            case DataFormat.Rgb565:
                                {
                                    ushort* p = (ushort*)chan->data;
                                    for (int i = 0; i < length; i++)
                                    {
                                        ushort val = *p;
                                        *pD = (val & 0x001F) << 3 | (val & 0x001F) >> 2; // blue
                                        *pD = *pD + (((val & 0x07E0) >> 3 | (val & 0x07E0) >> 9) << 8); // green
                                        *pD = *pD + (((val & 0xF800) >> 8 | (val & 0xF800) >> 13) << 16); // red
                                        pD++;
                                        p++;
                                    }
                                    break;
                                }
                            case DataFormat.Rgb24:
                                {
                                    byte* p = (byte*)chan->data;
                                    for (int i = 0; i < length; i++)
                                    {
                                        *pD = ((*p++) << 16);
                                        *pD = *pD + ((*p++) << 8);
                                        *pD = *pD + (*p++);
                                        pD++;
                                    }

                                    break;
                                }
                            case DataFormat.Jpeg:
                                {
                                    byte* p = (byte*)chan->data;
                                    for (int i = 0; i < chan->dataLen; i += 3)
                                    {
                                        *pD = ((*p++) << 16);
                                        *pD = *pD + ((*p++) << 8);
                                        *pD = *pD + (*p++);
                                        pD++;
                                    }
                                    break;
                                }
                            // Unknown data formats produce an all-zero channel of xRes*yRes values
                            // instead of failing.
                            default:
                                for (int i = 0; i < length; i++) *pD++ = 0;
                                break;
                        }
                        // Meter channels are multiplied by 1000 and relabelled as millimetres, so
                        // callers always see mm. Example: 1.234 m becomes 1234 with
                        // Unit.Millimeter. Channels in other units are left untouched.
                        if (unit == Unit.Meter) // scale to mm for backward compatibility
                        {
                            pD = d;
                            for (int i = 0; i < length; i++)
                            {
                                *pD *= 1000;
                                pD++;
                            }
                            unit = Unit.Millimeter;
                        }
                    }
                    // extended channel info
                    MetadataC** metaPP = chan->metadata;
                    // Metadata payloads are copied byte by byte into managed arrays, so the
                    // LorvedorMetadata objects stay valid after the native frame is freed.
                    LorvedorMetadata[] metaData = new LorvedorMetadata[chan->metadataLen];
                    for (int i = 0; i < metaData.Length; i++)
                    {
                        MetadataC* metaP = (MetadataC*)metaPP[i];
                        byte[] data = new byte[metaP->dataLen];
                        fixed (byte* pData = data)
                        {
                            byte* pD = pData;
                            byte* pS = metaP->data;
                            for (int j = 0; j < metaP->dataLen; j++)
                            {
                                *pD++ = *pS++;
                            }
                        }
                        metaData[i] = new LorvedorMetadata(metaP->id, data);
                    }
                    // extended channel info end
                    chanArr[ch_index] = new LorvedorChannel(null, chan->id, chan->xRes, chan->yRes, unit,
                        (int)chan->integrationTime, (int)chan->modulationFrequency,
                        dat, valuesToIgnore.ContainsKey(chan->id) ? valuesToIgnore[chan->id] : new double[0], metaData);
                }
                // glue data together
                LorvedorFrame frameExt = new LorvedorFrame(
                    fwMaj, fwMin, fwNonFunc, mainTemp, ledTemp, genTemp, number, seq, tstmp,
                    chanArr, localTime);

                // calc {phase, amp} from raw0, raw90, raw180, raw270
                if (calcPhaseAmplitude)
                {
                    int chInd0 = -1;
                    int chInd90 = -1;
                    int chInd180 = -1;
                    int chInd270 = -1;
                    for (int c = 0; c < frameExt.channels.Count; c++)
                    {
                        if (frameExt.channels[c].id == ChannelId.Phase0) chInd0 = c;
                        if (frameExt.channels[c].id == ChannelId.Phase90) chInd90 = c;
                        if (frameExt.channels[c].id == ChannelId.Phase180) chInd180 = c;
                        if (frameExt.channels[c].id == ChannelId.Phase270) chInd270 = c;
                    }
                    // Four RawPhase channels in a row override any Phase0..Phase270 ids found
                    // above. Their order in the frame is taken as 0, 180, 90, 270, which is why
                    // index 1 maps to 180 and index 2 maps to 90.
                    if (frameExt.channels.Count == 4 &&
                        frameExt.channels[0].id == ChannelId.RawPhase &&
                        frameExt.channels[1].id == ChannelId.RawPhase &&
                        frameExt.channels[2].id == ChannelId.RawPhase &&
                        frameExt.channels[3].id == ChannelId.RawPhase)
                    {
                        chInd0 = 0;
                        chInd180 = 1;
                        chInd90 = 2;
                        chInd270 = 3;
                    }
                    // Phase and amplitude are only computed when all four phase images are
                    // present. Otherwise the frame passes through unchanged.
                    if (chInd0 >= 0 && chInd90 >= 0 && chInd180 >= 0 && chInd270 >= 0)
                    {
                        // Two extra slots are appended after the existing channels to receive the
                        // computed phase and amplitude channels. The original channels are kept
                        // and not replaced.
                        LorvedorChannel[] chans = new LorvedorChannel[frameExt.channels.Count + 2];
                        for (int i = 0; i < frameExt.channels.Count; i++) chans[i] = frameExt.channels[i];
                        LorvedorChannel.phaseAmpFromRaw(frameExt.channels[chInd0], frameExt.channels[chInd90], frameExt.channels[chInd180], frameExt.channels[chInd270],
                            out chans[frameExt.channels.Count], out chans[frameExt.channels.Count + 1]);
                        frameExt = new LorvedorFrame(frameExt, chans);
                    }
                }

                // calc XYZ from Distance
                if (intData != null)
                {
                    int chIndDist = -1;
                    for (int c = 0; c < frameExt.channels.Count; c++)
                    {
                        if (frameExt.channels[c].id == ChannelId.Distance) chIndDist = c;
                    }
                    if (chIndDist >= 0)
                    {
                        // Three extra slots receive X, Y and Z. The frame is only rebuilt when all
                        // three come back non-null, so a failed conversion leaves the frame as it
                        // was.
                        LorvedorChannel[] chans = new LorvedorChannel[frameExt.channels.Count + 3];
                        for (int i = 0; i < frameExt.channels.Count; i++) chans[i] = frameExt.channels[i];
                        LorvedorChannel.XYZfromDist(frameExt.channels[chIndDist], intData.vectors,
                            out chans[frameExt.channels.Count],
                            out chans[frameExt.channels.Count + 1],
                            out chans[frameExt.channels.Count + 2]);
                        if (chans[frameExt.channels.Count] != null &&
                            chans[frameExt.channels.Count + 1] != null &&
                            chans[frameExt.channels.Count + 2] != null)
                        {
                            frameExt = new LorvedorFrame(frameExt, chans);
                        }
                    }
                }

                // automatically align white wall as plane at z=0
                if (alignWhiteWall)
                {
                    int chanZInd = -1;
                    for (int c = 0; c < frameExt.channels.Count; c++)
                    {
                        if (frameExt.channels[c].id == ChannelId.Z) chanZInd = c;
                    }
                    if (chanZInd >= 0)
                    {
                        LorvedorChannel chanZ = frameExt.channels[chanZInd];
                        // calc center avg
                        double offset = 0;
                        // The offset is the mean of the four pixels around the image centre. With
                        // xRes = 4 and yRes = 4 they are indices 10, 9, 6 and 5, i.e. (2,2),
                        // (1,2), (2,1) and (1,1). This needs xRes and yRes of at least 2; smaller
                        // channels index outside the data.
                        offset += chanZ.data[chanZ.xRes / 2 + (chanZ.yRes / 2) * chanZ.xRes];
                        offset += chanZ.data[chanZ.xRes / 2 - 1 + (chanZ.yRes / 2) * chanZ.xRes];
                        offset += chanZ.data[chanZ.xRes / 2 + (chanZ.yRes / 2 - 1) * chanZ.xRes];
                        offset += chanZ.data[chanZ.xRes / 2 - 1 + (chanZ.yRes / 2 - 1) * chanZ.xRes];
                        offset /= 4;
                        // align
                        double[] alignedZdata = new double[chanZ.xRes * chanZ.yRes];
                        for (int y = 0; y < chanZ.yRes; y++)
                        {
                            for (int x = 0; x < chanZ.xRes; x++)
                            {
                                // valH is the mean of the two centre rows at column x, and valV is
                                // the mean of the two centre columns at row y. Subtracting each
                                // one's deviation from the centre offset and then the offset
                                // itself removes a linear tilt in both axes. Example: data 105,
                                // valH 103, valV 101, offset 100 gives 105 - 3 - 1 - 100 = 1.
                                double valH = (chanZ.data[x + (chanZ.yRes / 2) * chanZ.xRes] + chanZ.data[x + (chanZ.yRes / 2 - 1) * chanZ.xRes]) / 2;
                                double valV = (chanZ.data[(chanZ.xRes / 2) + y * chanZ.xRes] + chanZ.data[(chanZ.xRes / 2 - 1) + y * chanZ.xRes]) / 2;
                                alignedZdata[x + y * chanZ.xRes] = chanZ.data[x + y * chanZ.xRes] - (valH - offset) - (valV - offset) - offset;
                                //correcting for pixels with saturated values (1, 0 and -1)
                                if (alignedZdata[x + y * chanZ.xRes] == 1) alignedZdata[x + y * chanZ.xRes] = 1.0001;
                                if (alignedZdata[x + y * chanZ.xRes] == 0) alignedZdata[x + y * chanZ.xRes] = 0.0001;
                                if (alignedZdata[x + y * chanZ.xRes] == -1) alignedZdata[x + y * chanZ.xRes] = -1.0001;
                            }
                        }
                        // assign to frame
                        LorvedorChannel[] alignedChanZs = new LorvedorChannel[frameExt.channels.Count];
                        int correctedC = 0;
                        foreach (LorvedorChannel alignedChan in frameExt.channels)
                        {
                            if (alignedChan.id != ChannelId.Z) alignedChanZs[correctedC++] = alignedChan;
                        }
                        // The aligned channel is built from chanZ with the -1 and Unknown
                        // arguments. The real values are presumably taken from the source channel
                        // passed first, so only the data array is replaced.
                        alignedChanZs[frameExt.channels.Count - 1] = new LorvedorChannel(chanZ,
                            ChannelId.Unknown, -1, -1, Unit.Unknown, -1, -1, alignedZdata, new double[0], null);
                        frameExt = new LorvedorFrame(frameExt, alignedChanZs);
                    }
                }

                return frameExt;
            }
            catch (OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>
        /// This copies a struct into a new HGlobal block. Only that block is released by
        /// freeIntPtrShallow; memory the struct's own pointer fields refer to is not freed there.
        /// </summary>
        internal static IntPtr toMarshalledItPtr<T>(T config)
        {
            IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(config, configPtr, false);
            return configPtr;
        }
        internal static void freeIntPtrShallow(IntPtr configPtr)
        {
            Marshal.FreeHGlobal(configPtr);
        }
        /// <summary>
        /// Frees a frame built by LorvedorFrame.toFrameC: every channel with its data and metadata,
        /// the channel pointer array and the frame itself.
        /// </summary>
        internal static unsafe void freeFrameMarshal(FrameC* frame)
        {
            for (int i = 0; i < frame->channelsLen; i++)
            {
                ChannelC* channel = frame->channels[i];
                for (int j = 0; j < channel->metadataLen; j++)
                {
                    Marshal.FreeHGlobal((IntPtr)channel->metadata[j]->data);
                    Marshal.FreeHGlobal((IntPtr)channel->metadata[j]);
                }
                Marshal.FreeHGlobal((IntPtr)channel->metadata);
                Marshal.FreeHGlobal((IntPtr)channel->data);
                Marshal.FreeHGlobal((IntPtr)channel);
            }
            Marshal.FreeHGlobal((IntPtr)frame->channels);
            Marshal.FreeHGlobal((IntPtr)frame);
        }
    }
}
