// Stand-in for the LabJack UD driver's .NET assembly (LabJack.LabJackUD: U3, LJUD,
// LabJackUDException), which drives a LabJack U3 over USB and is not available here.
// It simulates one U3 in memory, with only the members the project calls. Channels 0-19 are the
// lines FIO0-7, EIO0-7, CIO0-3; channels 0-15 can be analog inputs. Each line keeps the level on
// its wire: a digital output drives 0 V or 3.3 V and the level stays when the line becomes an
// input, so a digital input reads back (level above 1.2 V is 1) and an analog input reads the
// level in volts. Counter 0 sits on the pin TIMER_COUNTER_PIN_OFFSET and counts falling edges
// of that pin. Enum values are this stand-in's own.
using System;
using System.Collections.Generic;

namespace LabJack.LabJackUD
{
    public class LabJackUDException : Exception
    {
        public LabJackUDException(LJUD.LJUDERROR error) : base("LabJack UD error: " + error)
        {
        }

        public LabJackUDException(string message) : base(message)
        {
        }
    }

    public class U3
    {
        public int ljhandle;

        /// <summary>Opens the simulated U3: the first found, or the one whose local ID or serial
        /// number is address.</summary>
        public U3(LJUD.CONNECTION connectionType, string address, bool firstFound)
        {
            ljhandle = LJUD.open(address, firstFound);
        }
    }

    public static class LJUD
    {
        public enum CONNECTION { USB = 1 }

        public enum IO
        {
            GET_AIN = 10,
            GET_DIGITAL_BIT = 20,
            GET_DIGITAL_BIT_DIR = 21,
            PUT_DIGITAL_BIT = 30,
            GET_ANALOG_ENABLE_BIT = 40,
            PUT_ANALOG_ENABLE_BIT = 41,
            PUT_COUNTER_ENABLE = 50,
            GET_COUNTER = 51,
            PIN_CONFIGURATION_RESET = 60,
            PUT_CONFIG = 70,
            GET_CONFIG = 71,
        }

        public enum CHANNEL
        {
            LOCALID = 1,
            SERIAL_NUMBER = 2,
            TIMER_COUNTER_PIN_OFFSET = 3,
        }

        public enum LJUDERROR
        {
            NOERROR = 0,
            INVALID_HANDLE = 1,
            INVALID_CHANNEL_NUMBER = 2,
            INVALID_IO_TYPE = 3,
            INVALID_VALUE = 4,
            CHANNEL_NOT_ANALOG = 5,
            CHANNEL_IS_ANALOG = 6,
            DEVICE_NOT_FOUND = 7,
        }

        const int Lines = 20, AnalogLines = 16;
        const double High = 3.3, Threshold = 1.2;
        const int LocalId = 1, SerialNumber = 320012345;

        // The simulated device keeps its state while handles come and go.
        static readonly object lock_ = new object();
        static readonly double[] level_ = new double[Lines];
        static readonly bool[] output_ = new bool[Lines];
        static readonly bool[] analog_ = new bool[Lines];
        static bool counterEnabled_;
        static uint count_;
        static int pinOffset_ = 4;
        static readonly HashSet<int> handles_ = new HashSet<int>();
        static int nextHandle_ = 1;

        internal static int open(string address, bool firstFound)
        {
            lock (lock_)
            {
                if (!firstFound && address != LocalId.ToString() && address != SerialNumber.ToString())
                {
                    throw new LabJackUDException(LJUDERROR.DEVICE_NOT_FOUND);
                }
                handles_.Add(nextHandle_);
                return nextHandle_++;
            }
        }

        /// <summary>Releases every handle the driver holds.</summary>
        public static void Close()
        {
            lock (lock_)
            {
                handles_.Clear();
            }
        }

        public static LJUDERROR eGet(int handle, IO ioType, int channel, ref double value, int x1)
        {
            lock (lock_)
            {
                if (!handles_.Contains(handle)) return LJUDERROR.INVALID_HANDLE;
                switch (ioType)
                {
                    case IO.GET_CONFIG:
                        switch ((CHANNEL)channel)
                        {
                            case CHANNEL.LOCALID: value = LocalId; return LJUDERROR.NOERROR;
                            case CHANNEL.SERIAL_NUMBER: value = SerialNumber; return LJUDERROR.NOERROR;
                            case CHANNEL.TIMER_COUNTER_PIN_OFFSET: value = pinOffset_; return LJUDERROR.NOERROR;
                        }
                        return LJUDERROR.INVALID_CHANNEL_NUMBER;
                    case IO.GET_COUNTER:
                        if (channel != 0) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        value = count_;
                        return LJUDERROR.NOERROR;
                }
                if (channel < 0 || channel >= Lines) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                switch (ioType)
                {
                    case IO.GET_DIGITAL_BIT:
                        // Reading a line makes it an input; it then reads the level on its wire.
                        if (analog_[channel]) return LJUDERROR.CHANNEL_IS_ANALOG;
                        output_[channel] = false;
                        value = level_[channel] > Threshold ? 1 : 0;
                        return LJUDERROR.NOERROR;
                    case IO.GET_DIGITAL_BIT_DIR:
                        if (analog_[channel]) return LJUDERROR.CHANNEL_IS_ANALOG;
                        value = output_[channel] ? 1 : 0;
                        return LJUDERROR.NOERROR;
                    case IO.GET_ANALOG_ENABLE_BIT:
                        if (channel >= AnalogLines) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        value = analog_[channel] ? 1 : 0;
                        return LJUDERROR.NOERROR;
                    case IO.GET_AIN:
                        if (channel >= AnalogLines) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        if (!analog_[channel]) return LJUDERROR.CHANNEL_NOT_ANALOG;
                        value = level_[channel];
                        return LJUDERROR.NOERROR;
                }
                return LJUDERROR.INVALID_IO_TYPE;
            }
        }

        public static LJUDERROR ePut(int handle, IO ioType, int channel, double value, int x1)
        {
            lock (lock_)
            {
                if (!handles_.Contains(handle)) return LJUDERROR.INVALID_HANDLE;
                switch (ioType)
                {
                    case IO.PIN_CONFIGURATION_RESET:
                        for (int i = 0; i < Lines; i++)
                        {
                            output_[i] = false;
                            analog_[i] = false;
                        }
                        counterEnabled_ = false;
                        pinOffset_ = 4;
                        return LJUDERROR.NOERROR;
                    case IO.PUT_CONFIG:
                        if ((CHANNEL)channel != CHANNEL.TIMER_COUNTER_PIN_OFFSET) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        if (value < 4 || value > 8) return LJUDERROR.INVALID_VALUE;
                        pinOffset_ = (int)value;
                        return LJUDERROR.NOERROR;
                    case IO.PUT_COUNTER_ENABLE:
                        if (channel != 0) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        counterEnabled_ = value != 0;
                        return LJUDERROR.NOERROR;
                }
                if (channel < 0 || channel >= Lines) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                switch (ioType)
                {
                    case IO.PUT_DIGITAL_BIT:
                        // Writing a line makes it an output driving 0 V or 3.3 V.
                        if (analog_[channel]) return LJUDERROR.CHANNEL_IS_ANALOG;
                        output_[channel] = true;
                        double old = level_[channel];
                        level_[channel] = value != 0 ? High : 0;
                        if (counterEnabled_ && pinOffset_ == channel && old > Threshold && level_[channel] <= Threshold)
                        {
                            count_++;
                        }
                        return LJUDERROR.NOERROR;
                    case IO.PUT_ANALOG_ENABLE_BIT:
                        if (channel >= AnalogLines) return LJUDERROR.INVALID_CHANNEL_NUMBER;
                        analog_[channel] = value != 0;
                        if (analog_[channel]) output_[channel] = false;
                        return LJUDERROR.NOERROR;
                }
                return LJUDERROR.INVALID_IO_TYPE;
            }
        }
    }
}
