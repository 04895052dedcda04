/*
 * Test-station steps that drive one device through the batch window's device API objects. Each
 * step opens a log action, calls the device API, passes the returned status to Check and closes
 * the action with an Ok or a result text. connect switches the supply through LabJack pins, waits
 * for boot, opens the interface with retries, checks the device's identity against what the caller
 * expects, and can then reset the device and wait for it to return. The register writers all end
 * in one writer that can read the value back, and setBasics sets each image parameter and then
 * watches incoming frames until that setting shows up. Register, frame and flash helpers act on
 * the connection that connect opens and disconnect closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JalveTia;
using System.Windows.Forms;
using DrateNo;
using MlxHelper = DrateNo.ZalrorelHelper;

namespace TelbeNix
{
	static partial class Bta
	{
		/// <summary>
		/// resetDevice resets the device once it is connected and checked, and waits for it again;
		/// attempts bounds the number of connect attempts within the timeout. openBltstream is
		/// taken as the caller gives it: the interface (device or bltstream file) is the one the
		/// main window has chosen.
		/// </summary>
		internal static void connect(BatchWorkerWindow bww, LabJack.Pin powerOff = LabJack.Pin.None, double secondsPause = 0, LabJack.Pin powerOn = LabJack.Pin.None, int secondsBootTime = 0, int secondsTimeout = 60, bool waitForImageStream = false, bool logDeviceInfo = false, DeviceType? deviceType = null, string pon = null, int? sequentialNr = null, IEnumerable<int> firmwareVersionMin = null, string macAddress = null, string deviceRevision = null, bool openBltstream = false, bool resetDevice = false, int attempts = int.MaxValue)
		{
			// The whole sequence runs under one "Connect" action. Every later step opens its own
			// sub-action, so the log nests power, boot, connect and check steps beneath it.
			Log.beginAction(bww, "Connect");

			// Switching the supply off with nothing to switch it back on would leave the device
			// unpowered, so that combination is refused before any pin is touched.
			if (powerOff != LabJack.Pin.None && powerOn == LabJack.Pin.None)
				throw new TestFailedException("Can't power off and connect...!");

			// Pins are driven with LogEn.Off so that only this method's own begin/Ok pair shows in
			// the log.
			if (powerOff != LabJack.Pin.None)
			{
				Log.beginAction(bww, "Powering down");
				LabJack.writeDigital(bww, powerOff, false, LogEn.Off);
				Log.appendOk(bww);
			}

			if (powerOff != LabJack.Pin.None && powerOn != LabJack.Pin.None)
			{
				// A power cycle always gets at least half a second off. For example, a requested
				// pause of 0.2 s becomes 0.5 s, while 2 s stays 2 s.
				secondsPause = Math.Max(0.5, secondsPause);
				Log.beginAction(bww, "Waiting " + secondsPause + "s");
				Operations.wait(bww, TimeSpan.FromSeconds(secondsPause), LogEn.Off);
				Log.appendOk(bww);
			}

			if (powerOn != LabJack.Pin.None)
			{
				Log.beginAction(bww, "Powering up");
				LabJack.writeDigital(bww, powerOn, true, LogEn.Off);
				Log.appendOk(bww);
			}

			if (secondsBootTime > 0)
			{
				Log.beginAction(bww, "Waiting " + secondsBootTime + "s to boot");
				Operations.wait(bww, TimeSpan.FromSeconds(secondsBootTime), LogEn.Off);
				Log.appendOk(bww);
			}

			// The info event file can only be configured while the interface is closed. An already
			// open interface is logged as a warning rather than treated as a failure.
			Log.beginAction(bww, "Setting infoEventFilename");
			if (bww.lorvedorTofApi.isRunning)
			{
				Log.appendResult(bww, "Warning: cannot set, because interface already open!");
			}
			else
			{
				// The config change runs synchronously on the window's dispatcher thread. The file
				// name is the result file prefix plus "infoEvents.txt", so the events land next to
				// this run's results.
				bww.Dispatcher.Invoke(() =>
				{
					Extras extras = new Extras();
					extras.set(Extras.Key.InfoEventFilename, bww.resultFilename + "infoEvents.txt");
					bww.cyveTro.setConfigParams(extras);
				});
				Log.appendOk(bww);
			}

			// Two limits bound the retry loop: the wall-clock deadline and the attempts count,
			// which is decremented on every pass. With attempts = 3 and the default 60 s, at most
			// three connects are tried even if time remains. With the default int.MaxValue, only
			// the deadline counts.
			DateTime start = DateTime.Now;
			DateTime end = DateTime.Now.Add(TimeSpan.FromSeconds(secondsTimeout));
			while (DateTime.Now < end && attempts-- > 0)
			{
				Log.beginAction(bww, "Connecting to device");
				// A failed connect is logged with its status and retried after 2 s. A successful
				// connect that never yields device info within 15 s is disconnected and retried as
				// well.
				Status status = bww.cyveTro.connect();
				if (status == Status.Ok)
				{
					Log.appendOk(bww);

					Log.beginAction(bww, "Waiting until deviceInfo is read");
					// The device counts as ready once the API reports a device type other than
					// Unknown. Until then, the loop polls every 100 ms.
					DateTime endSub = DateTime.Now.Add(TimeSpan.FromSeconds(15));
					for (; ; )
					{
						if (DateTime.Now > endSub)
						{
							Log.appendResult(bww, "Timeout");
							break;
						}
						if (bww.lorvedorTofApi.deviceType != DeviceType.Unknown)
						{
							Log.appendOk(bww);

							// A replayed bltstream has no live frame mode to wait for, so the
							// image-stream wait applies only to a real device. If five frames do
							// not arrive, the break leaves the inner loop, and the connection is
							// closed and retried.
							if (waitForImageStream && !bww.cyveTro.interfaceBltstream)
							{
								try { waitForFrameMode(bww, FrameMode.Normal, 5, LogEn.Off); }
								catch (TestFailedException) { break; }
							}

							if (logDeviceInfo)
								Log.deviceInfo(bww);

							// On a live DaimlerP8_Multi, register 286 is written with 1 and read
							// back before any identity check runs.
							if (!bww.cyveTro.interfaceBltstream && bww.lorvedorTofApi.deviceType == DeviceType.DaimlerP8_Multi)
							{
								writeRegister(bww, 286, 1, true, LogEn.On);
							}

							if (deviceType != null)
							{
								Log.beginAction(bww, "Checking device type");
								Check.equal(bww, bww.lorvedorTofApi.deviceType, deviceType.Value, "Device has device type " + bww.lorvedorTofApi.deviceType + ", but " + deviceType.Value.getName() + " is expected");
								Log.appendResult(bww, bww.lorvedorTofApi.deviceType.getName());
							}

							if (pon != null)
							{
								Log.beginAction(bww, "Checking PON");
								Check.equal(bww, bww.lorvedorTofApi.pon, pon, "Device has PON " + bww.lorvedorTofApi.pon + ", but " + pon + " is expected");
								Log.appendResult(bww, bww.lorvedorTofApi.pon);
							}

							if (sequentialNr != null)
							{
								Log.beginAction(bww, "Checking sequential number");
								Check.equal(bww, bww.lorvedorTofApi.sequentialNr, sequentialNr.Value, "Device has sequential number " + bww.lorvedorTofApi.sequentialNr + ", but " + sequentialNr.Value + " is expected");
								Log.appendResult(bww, bww.lorvedorTofApi.sequentialNr.ToString("D6"));
							}

							if (firmwareVersionMin != null)
							{
								Log.beginAction(bww, "Checking firmware version");
								// Versions are packed as major·10⁶ + minor·10³ + nonfunc so that a
								// single integer comparison orders them. For example, device
								// 2.5.13 gives 2005013, and a minimum of {1,4,0} gives 1004000,
								// which passes. The packing orders versions correctly only while
								// minor and nonfunc stay below 1000. firmwareVersionMin needs at
								// least three elements for ElementAt to succeed.
								uint currentVersion = 1000000 * bww.lorvedorTofApi.firmwareVersionMajor + 1000 * bww.lorvedorTofApi.firmwareVersionMinor + bww.lorvedorTofApi.firmwareVersionNonFunc;
								int expectedVersion = 1000000 * firmwareVersionMin.ElementAt(0) + 1000 * firmwareVersionMin.ElementAt(1) + firmwareVersionMin.ElementAt(2);
								Check.minMax(bww, currentVersion, expectedVersion, int.MaxValue, "Device has firmware version " + bww.lorvedorTofApi.firmwareVersionMajor + "." + bww.lorvedorTofApi.firmwareVersionMinor + "." + bww.lorvedorTofApi.firmwareVersionNonFunc + ", but at least " + string.Join(".", firmwareVersionMin) + " is expected");
								Log.appendResult(bww, "v" + bww.lorvedorTofApi.firmwareVersionMajor + "." + bww.lorvedorTofApi.firmwareVersionMinor + "." + bww.lorvedorTofApi.firmwareVersionNonFunc);
							}

							if (macAddress != null)
							{
								Log.beginAction(bww, "Checking MAC address");
								// Both sides are compared as 64-bit integers, so the expected MAC
								// string only has to be in a form Utils.parseMac accepts.
								Check.equal(bww, Utils.macToUint64(bww.lorvedorTofApi.deviceMacAddr), Utils.parseMac(macAddress), "Device has MAC " + Utils.macToString(bww.lorvedorTofApi.deviceMacAddr) + ", but " + macAddress + " is expected");
								Log.appendResult(bww, Utils.macToString(bww.lorvedorTofApi.deviceMacAddr.GetAddressBytes()));
							}

							if (deviceRevision != null)
							{
								Log.beginAction(bww, "Checking device revision");
								// The expected revision must be "major.minor.nonfunc". For
								// example, "2.1.0" is compared with register DeviceRevisionMajor
								// and with the DeviceRevisionMinor and DeviceRevisionNonFunc
								// fields of DeviceRevisionMinorNonFunc.
								string[] separated = deviceRevision.Split('.');
								Check.equal(bww, separated.Length, 3, "Device revision '" + deviceRevision + "' invalid");
								double major = Convert.ToUInt64(separated[0]);
								double minor = Convert.ToUInt64(separated[1]);
								double nonfunc = Convert.ToUInt64(separated[2]);
								LorvedorRegister registerMajor = readRegister(bww, "DeviceRevisionMajor", LogEn.Off);
								LorvedorRegister registerNonFunc = readRegister(bww, "DeviceRevisionMinorNonFunc", LogEn.Off);
								Check.equal(bww, registerMajor.value, major, "Device has device revision major " + registerMajor.value + ", but " + major);
								Check.equal(bww, registerNonFunc["DeviceRevisionMinor"], minor, "Device has device revision minor " + registerNonFunc["DeviceRevisionMinor"] + ", but " + minor);
								Check.equal(bww, registerNonFunc["DeviceRevisionNonFunc"], nonfunc, "Device has device revision non func " + registerNonFunc["DeviceRevisionNonFunc"] + ", but " + nonfunc);
								Log.appendResult(bww, "v" + registerMajor.value + "." + registerNonFunc["DeviceRevisionMinor"] + "." + registerNonFunc["DeviceRevisionNonFunc"]);
							}

							// The closing result shows the boot wait plus the whole seconds spent
							// from the start of the connect loop. For example, "Ok (10s + 3)"
							// means a 10 s boot wait plus 3 s of connecting.
							Log.appendResult(bww, "Ok (" + secondsBootTime + "s + " + (int)DateTime.Now.Subtract(start).TotalSeconds + ")");
							// The reset path calls connect again without resetDevice, so the reset
							// happens only once. It repeats the identity checks, except the device
							// revision check.
							if (resetDevice)
								resetAndWaitForDevice(bww, waitForImageStream, deviceType, pon, sequentialNr, firmwareVersionMin, macAddress);
							return;
						}
						Thread.Sleep(100);
					}

					// This point is reached only through a deviceInfo timeout or a failed
					// frame-mode wait. Closing here lets the next pass start from a closed
					// interface.
					disconnect(bww);
				}
				else
				{
					Log.appendResult(bww, status.ToString());
					Thread.Sleep(2000);
				}
			}
			// Reached when either the deadline or the attempt budget runs out without a fully
			// checked connection.
			throw new TestFailedException("Bta.connect: Timeout connecting to device");
		}

		/// <summary>
		/// The form the P2xx station calls: the supply pin is switched off and on again (none
		/// leaves it as it is) and the given number of connect attempts bounds the wait. v,
		/// pinCurrMeasActive, currMeasActiveState, checkGvdd and checkSerial are taken as the
		/// caller gives them; no code says what they check, so they change nothing here.
		/// </summary>
		internal static void connect(BatchWorkerWindow bww, LabJack.Pin power, int v, LabJack.Pin pinCurrMeasActive, int currMeasActiveState, int attempts, bool checkGvdd, bool checkSerial, DeviceType? deviceType = null, string pon = null, int? sequentialNr = null, IEnumerable<int> firmwareVersionMin = null, string macAddress = null)
		{
			// Both power arguments get the same pin, so a real pin is cycled off and on with the
			// minimum 0.5 s pause. The timeout is int.MaxValue, so only the attempts count ends
			// the retries.
			connect(bww, power, 0, power, 0, int.MaxValue, false, false, deviceType, pon, sequentialNr, firmwareVersionMin, macAddress, attempts: attempts);
		}

		internal static void disconnect(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Closing connection");
			// With no open interface, nothing is sent and the step only logs "not connected".
			if (bww.lorvedorTofApi.isRunning)
			{
				// Reserved_15 marks that the worker thread has not yet stored a result. The
				// calling thread polls every 200 ms until the disconnect on the thread pool
				// returns any other status.
				Status status = Status.Reserved_15;
				ThreadPool.QueueUserWorkItem(c =>
				{
					status = bww.cyveTro.disconnect();
				});
				while (status == Status.Reserved_15)
					Thread.Sleep(200);

				Check.status(bww, status, "in disconnect");

				// This undoes the InfoEventFilename entry set in connect. It runs on the
				// dispatcher thread, as the original setting did.
				bww.Dispatcher.Invoke(() =>
				{
					Extras extras = new Extras();
					extras.set(Extras.Key.InfoEventFilename, "");
					bww.cyveTro.setConfigParams(extras);
				});

				Log.appendOk(bww);
			}
			else
			{
				Log.appendResult(bww, "not connected");
			}
		}

		internal static LorvedorRegister readRegister(BatchWorkerWindow bww, LorvedorRegisterName name, LogEn logEn = LogEn.On)
		{
			return readRegister(bww, name.ToString(), logEn);
		}

		/// <summary>
		/// The single point for register reads. nameOrAddress is passed unchanged to the API, and
		/// the returned register's description with field values becomes the log result.
		/// </summary>
		internal static LorvedorRegister readRegister(BatchWorkerWindow bww, string nameOrAddress, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Reading register " + nameOrAddress);
			Status status = bww.lorvedorTofApi.readRegister(nameOrAddress, out LorvedorRegister register);
			Check.status(bww, status, "in readRegister " + nameOrAddress);
			if (logEn == LogEn.On) Log.appendResult(bww, register.getDescriptionWithValues());
			return register;
		}

		/// <summary>
		/// Reads count consecutive registers starting at address. The log joins every register's
		/// description with " | ", so a large count gives one long result line.
		/// </summary>
		internal static IEnumerable<LorvedorRegister> readRegisters(BatchWorkerWindow bww, int address, int count, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Reading register 0x" + address.ToString("x"));
			Status status = bww.lorvedorTofApi.readRegisters(address, count, out LorvedorRegister[] registers);
			Check.status(bww, status, "in readRegisters 0x" + address.ToString("x4") + ", #" + count);
			if (logEn == LogEn.On) Log.appendResult(bww, string.Join("  |  ", registers.Select(a => a.getDescriptionWithValues())));
			return registers;
		}

		/// <summary>
		/// Builds an empty register object for the address, sets its whole raw value and hands it
		/// to the common writer. An address the API does not know throws before anything is sent.
		/// </summary>
		internal static void writeRegister(BatchWorkerWindow bww, int address, ulong rawValue, bool readBack = false, LogEn logEn = LogEn.On)
		{
			LorvedorRegister register = bww.lorvedorTofApi.newLorvedorRegister(address);
			if (register == null)
				throw new TestFailedException("Unknown register address: 0x" + address.ToString("x"));

			register.rawValue = rawValue;
			writeRegister(bww, register, readBack, logEn);
		}

		/// <summary>
		/// A read-modify-write. The register is first read from the device so that only the named
		/// field changes, and every other field keeps the value the device holds.
		/// </summary>
		internal static void writeRegister(BatchWorkerWindow bww, string name, string valueName, double value, bool readBack = false, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Writing register " + name + "[" + valueName + "] = " + value + (readBack ? " and reading back" : ""));
			LorvedorRegister register = readRegister(bww, name, LogEn.Off);
			register[valueName] = value;

			Status status = bww.lorvedorTofApi.writeRegister(register);
			Check.status(bww, status, "in writeRegister " + name);

			// The readback compares only the changed field, not the raw value. Up to three reads
			// are made, each after a 250 ms pause. The first two mismatches or read errors loop
			// again, and the third is rethrown.
			int failure = 0;
			while (readBack)
			{
				Thread.Sleep(250);
				status = bww.lorvedorTofApi.readRegister(register.name, out LorvedorRegister readback);
				try
				{
					Check.status(bww, status, "in readRegister " + name);
					Check.equal(bww, register[valueName], readback[valueName], "Error: readback of " + readback.addressNameString + " gave " + readback + " (0x" + readback.rawValue.ToString("x") + ") instead of " + register + " (0x" + register.rawValue.ToString("x") + ")");
				}
				catch (TestFailedException)
				{
					failure++;
					if (failure < 3)
						continue;

					throw;
				}
				if (logEn == LogEn.On) Log.appendResult(bww, readback.getDescriptionWithValues());
				return;
			}
			if (logEn == LogEn.On) Log.appendResult(bww, register.getDescriptionWithValues());
		}

		internal static void writeRegister(BatchWorkerWindow bww, LorvedorRegisterName registerName, double[] values, bool readBack = false, LogEn logEn = LogEn.On)
		{
			writeRegister(bww, registerName.ToString(), values, readBack, logEn);
		}

		/// <summary>
		/// With throwIfWriteFails false a rejected write is only logged.
		/// </summary>
		internal static void writeRegister(BatchWorkerWindow bww, string nameOrAddress, double[] values, bool readBack = false, LogEn logEn = LogEn.On, bool throwIfWriteFails = true)
		{
			// An unknown register throws here, outside the try below, so throwIfWriteFails=false
			// does not cover it. parse fills the register's fields from values.
			LorvedorRegister register = bww.lorvedorTofApi.newLorvedorRegister(nameOrAddress);
			if (register == null)
				throw new TestFailedException("Unknown register: " + nameOrAddress);
			register.parse(values);
			// With throwIfWriteFails=false, only a TestFailedException from the write or readback
			// is swallowed. Its message becomes the log result.
			try
			{
				writeRegister(bww, register, readBack, logEn);
			}
			catch (TestFailedException x) when (!throwIfWriteFails)
			{
				Log.appendResult(bww, x.Message);
			}
		}

		internal static void writeRegister(BatchWorkerWindow bww, LorvedorRegisterName registerName, ulong rawValue, bool readBack = false, LogEn logEn = LogEn.On)
		{
			writeRegister(bww, registerName.ToString(), rawValue, readBack, logEn);
		}

		internal static void writeRegister(BatchWorkerWindow bww, string registerName, ulong rawValue, bool readBack = false, LogEn logEn = LogEn.On)
		{
			LorvedorRegister register = bww.lorvedorTofApi.newLorvedorRegister(registerName);
			if (register == null)
				throw new TestFailedException("Unknown register: " + registerName);
			register.rawValue = rawValue;
			writeRegister(bww, register, readBack, logEn);
		}

		/// <summary>
		/// Every raw-value and parsed-value writer ends here. A register without a name is logged
		/// by its hex address instead.
		/// </summary>
		internal static void writeRegister(BatchWorkerWindow bww, LorvedorRegister register, bool readBack = false, LogEn logEn = LogEn.On)
		{
			if (string.IsNullOrWhiteSpace(register.name))
			{
				if (logEn == LogEn.On) Log.beginAction(bww, "Writing register 0x" + register.address.ToString("x"));
			}
			else
			{
				if (logEn == LogEn.On) Log.beginAction(bww, "Writing register " + register.name);
			}

			Status status = bww.lorvedorTofApi.writeRegister(register);
			Check.status(bww, status, "in writeRegister " + register.name);

			int failure = 0;
			// Readback compares the whole raw value. It reads by address unless the register has
			// address -1, in which case it reads by name. The retry rule is the same as in the
			// field writer: three reads 250 ms apart, and the third failure is rethrown.
			while (readBack)
			{
				Thread.Sleep(250);
				LorvedorRegister readback;
				if (register.address != -1)
					status = bww.lorvedorTofApi.readRegister(register.address, out readback);
				else
					status = bww.lorvedorTofApi.readRegister(register.name, out readback);
				try
				{
					Check.status(bww, status, "in readRegister " + register.name);
					Check.equal(bww, register.rawValue, readback.rawValue, "Error: readback of " + readback.addressNameString + " gave " + readback + " (0x" + readback.rawValue.ToString("x") + ") instead of " + register + " (0x" + register.rawValue.ToString("x") + ")");
				}
				catch (TestFailedException)
				{
					failure++;
					if (failure < 3)
						continue;

					throw;
				}
				if (logEn == LogEn.On) Log.appendResult(bww, readback.getDescriptionWithValues());
				return;
			}
			if (logEn == LogEn.On) Log.appendResult(bww, register.getDescriptionWithValues());
		}

		/// <summary>
		/// Parameters are applied in a fixed order: frame rate, frame mode, modulation frequency,
		/// integration time, offset. A null parameter is skipped. Frame rate and offset are
		/// confirmed by reading them back. The other three are confirmed by waiting for frames.
		/// </summary>
		internal static void setBasics(BatchWorkerWindow bww, float? imgFrequency = null, FrameMode? frameMode = null, uint? modFreq = null, uint? intTime = null, float? offset = null, LogEn logEn = LogEn.On)
		{
			if (imgFrequency != null)
			{
				if (logEn == LogEn.On) Log.beginAction(bww, "Setting frame rate to " + imgFrequency);
				setFrameRate(bww, imgFrequency.Value, LogEn.Off);
				if (logEn == LogEn.On) Log.appendOk(bww);
			}

			if (frameMode != null)
			{
				// failure starts at 2, so the set-and-wait pair is tried twice. The first failure
				// logs the message and repeats the pair, and the second rethrows. The modulation
				// frequency and integration time blocks use the same rule.
				int failure = 2;
				for (; ; )
				{
					if (logEn == LogEn.On) Log.beginAction(bww, "Setting and waiting for frame mode " + frameMode);
					setFrameMode(bww, frameMode.Value, LogEn.Off);
					try
					{
						waitForFrameMode(bww, frameMode.Value, 20, LogEn.Off);
						if (logEn == LogEn.On) Log.appendOk(bww);
					}
					catch (TestFailedException x)
					{
						if (logEn == LogEn.On) Log.appendResult(bww, x.Message);
						if (--failure == 0)
							throw;
						continue;
					}
					break;
				}
			}

			if (modFreq != null)
			{
				int failure = 2;
				for (; ; )
				{
					if (logEn == LogEn.On) Log.beginAction(bww, "Setting and waiting for modulation frequency " + (modFreq.Value / 1e6) + "MHz");
					setModulationFrequency(bww, modFreq.Value, LogEn.Off);
					try
					{
						waitForModulationFrequency(bww, modFreq.Value, 20, LogEn.Off);
						if (logEn == LogEn.On) Log.appendOk(bww);
					}
					catch (TestFailedException x)
					{
						if (logEn == LogEn.On) Log.appendResult(bww, x.Message);
						if (--failure == 0)
							throw;
						continue;
					}
					break;
				}
			}

			if (intTime != null)
			{
				int failure = 2;
				for (; ; )
				{
					if (logEn == LogEn.On) Log.beginAction(bww, "Setting and waiting for integration time " + intTime + "µs");
					setIntegrationTime(bww, intTime.Value, LogEn.Off);
					try
					{
						waitForIntegrationTime(bww, intTime.Value, 20, LogEn.Off);
						if (logEn == LogEn.On) Log.appendOk(bww);
					}
					catch (TestFailedException x)
					{
						if (logEn == LogEn.On) Log.appendResult(bww, x.Message);
						if (--failure == 0)
							throw;
						continue;
					}
					break;
				}
			}

			if (offset != null)
			{
				if (logEn == LogEn.On) Log.beginAction(bww, "Setting offset to " + offset.Value + "mm");
				setOffset(bww, offset.Value, LogEn.Off);
				if (logEn == LogEn.On) Log.appendOk(bww);
				// After a confirmed offset change, the method pauses a further 333 ms before
				// returning.
				Thread.Sleep(333);
			}
		}

		static void setFrameMode(BatchWorkerWindow bww, FrameMode frameMode, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Setting frame mode to " + frameMode);
			Status status = bww.lorvedorTofApi.setFrameMode(frameMode);
			Check.status(bww, status, "in setFrameMode");
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		/// <summary>
		/// The value is passed by ref and starts at 0, so 0 comes back if the API leaves it
		/// untouched on success.
		/// </summary>
		internal static uint getIntegrationTime(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Reading integration time");
			uint integrationTime = 0;
			Status status = bww.lorvedorTofApi.getIntegrationTime(ref integrationTime);
			Check.status(bww, status, "in getIntegrationTime");
			if (logEn == LogEn.On) Log.appendOk(bww);
			return integrationTime;
		}

		/// <summary>
		/// MelexisViso devices are set through ZalrorelHelper, and all other types go directly
		/// through the device API. setModulationFrequency and setFrameRate split the same way.
		/// </summary>
		internal static void setIntegrationTime(BatchWorkerWindow bww, uint integrationTime, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Setting integration time to " + integrationTime + "µs");
			Status status;
			if (bww.lorvedorTofApi.deviceType == DeviceType.MelexisViso)
				status = MlxHelper.setIntegrationTime(bww.lorvedorTofApi, integrationTime);
			else
				status = bww.lorvedorTofApi.setIntegrationTime(integrationTime);

			Check.status(bww, status, "in setIntegrationTime");
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		/// <summary>
		/// Frames are fetched with a 1 s timeout each, for up to 15 s. A missing frame is skipped.
		/// The error names the last integration time seen, or -1 if no frame arrived at all.
		/// </summary>
		static void waitForIntegrationTime(BatchWorkerWindow bww, uint integrationTime, int frameCount, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until image stream (channel 0) has the integration time " + integrationTime + "µs");
			DateTime end = DateTime.Now;
			end = end.Add(TimeSpan.FromSeconds(15));
			long endTicks = end.Ticks;
			long integrationTimeActual = -1;
			int counterPassedIntegrationTime = 0;
			while (DateTime.Now.Ticks < endTicks)
			{
				LorvedorFrame frame = bww.lorvedorTofApi.getNextFrame(1000);
				if (frame != null)
				{
					integrationTimeActual = frame.channels[0].integrationTime;
					// Matching frames are counted cumulatively, not consecutively. A frame with
					// another value does not reset the count, so 20 matches spread among older
					// frames still pass.
					if (integrationTimeActual == integrationTime && ++counterPassedIntegrationTime == frameCount)
					{
						if (logEn == LogEn.On) Log.appendOk(bww);
						return;
					}
				}
			}
			throw new TestFailedException("Error: integration time is " + integrationTimeActual + "µs, expecting " + integrationTime + "µs");
		}

		/// <summary>
		/// Frames carry no frame mode, so this waits until the stream runs on after the change:
		/// frameCount frames within 15 s. Off sends no frames, so there is nothing to wait for.
		/// </summary>
		static void waitForFrameMode(BatchWorkerWindow bww, FrameMode frameMode, int frameCount, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until image stream runs in frame mode " + frameMode);
			if (frameMode == FrameMode.Off)
			{
				if (logEn == LogEn.On) Log.appendOk(bww);
				return;
			}
			// Any frameCount frames within 15 s count as success, so the wait only confirms that
			// the stream is running.
			long endTicks = DateTime.Now.Add(TimeSpan.FromSeconds(15)).Ticks;
			int counter = 0;
			while (DateTime.Now.Ticks < endTicks)
			{
				if (bww.lorvedorTofApi.getNextFrame(1000) != null && ++counter == frameCount)
				{
					if (logEn == LogEn.On) Log.appendOk(bww);
					return;
				}
			}
			throw new TestFailedException("Error: " + counter + " frames in frame mode " + frameMode + ", expecting " + frameCount);
		}

		/// <summary>
		/// The clock and phase-delay outputs of the Viso helper are received but not used.
		/// </summary>
		static void setModulationFrequency(BatchWorkerWindow bww, uint modulationFrequency, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Setting modulation frequency to " + (modulationFrequency / 1e6) + "MHz");
			Status status;
			if (bww.lorvedorTofApi.deviceType == DeviceType.MelexisViso)
				status = MlxHelper.setModulationFrequency(bww.lorvedorTofApi, modulationFrequency, out int clkArbFrequency, out int ldoPhaseDelay);
			else
				status = bww.lorvedorTofApi.setModulationFrequency(modulationFrequency);

			Check.status(bww, status, "in setModulationFrequency");
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		/// <summary>
		/// This works like the integration-time wait: frameCount matching channel-0 frames, counted
		/// cumulatively, within 15 s. After success, it pauses an extra second before returning.
		/// </summary>
		static void waitForModulationFrequency(BatchWorkerWindow bww, uint modulationFrequency, int frameCount, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until image stream (channel 0) has the modulation frequency " + (modulationFrequency / 1e6) + "MHz");
			DateTime end = DateTime.Now;
			end = end.Add(TimeSpan.FromSeconds(15));
			long endTicks = end.Ticks;
			int modulationFrequencyActual = -1;
			int counterPassedModulationFrequency = 0;
			while (DateTime.Now.Ticks < endTicks)
			{
				LorvedorFrame frame = bww.lorvedorTofApi.getNextFrame(1000);
				if (frame != null)
				{
					modulationFrequencyActual = frame.channels[0].modulationFrequency;
					if (modulationFrequencyActual == modulationFrequency && ++counterPassedModulationFrequency == frameCount)
					{
						Thread.Sleep(1000);
						if (logEn == LogEn.On) Log.appendOk(bww);
						return;
					}
				}
			}
			throw new TestFailedException("Error: modulation frequency is " + modulationFrequencyActual + "MHz, expecting " + modulationFrequency + "MHz");
		}

		/// <summary>
		/// The value is read back 250 ms after the set, through the same helper-or-API split. It
		/// must equal the requested rate exactly, as compared by Check.equal.
		/// </summary>
		static void setFrameRate(BatchWorkerWindow bww, float frameRate, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Setting frame rate to " + frameRate);
			Status status;
			if (bww.lorvedorTofApi.deviceType == DeviceType.MelexisViso)
				status = MlxHelper.setFrameRate(bww.lorvedorTofApi, frameRate);
			else
				status = bww.lorvedorTofApi.setFrameRate(frameRate);

			Check.status(bww, status, "in setFrameRate");
			Thread.Sleep(250);
			if (logEn == LogEn.On) Log.appendResult(bww, "reading back");
			float frameRateActual;
			if (bww.lorvedorTofApi.deviceType == DeviceType.MelexisViso)
				status = MlxHelper.getFrameRate(bww.lorvedorTofApi, out frameRateActual);
			else
				status = bww.lorvedorTofApi.getFrameRate(out frameRateActual);

			Check.status(bww, status, "in getFrameRate");
			Check.equal(bww, frameRate, frameRateActual, "Error: frame rate is: " + frameRateActual + ". Expected: " + frameRate);
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		internal static float getFrameRate(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Getting frame rate");
			Status status = bww.lorvedorTofApi.getFrameRate(out float frameRate);
			Check.status(bww, status, "in getFrameRate");
			Log.appendResult(bww, frameRate.ToString());
			return frameRate;
		}

		/// <summary>
		/// The global offset is confirmed the same way as the frame rate: set, wait 250 ms, read
		/// back and compare. The unit logged by callers is mm.
		/// </summary>
		static void setOffset(BatchWorkerWindow bww, float offset, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Setting offset to " + offset);
			Status status = bww.lorvedorTofApi.setGlobalOffset(offset);
			Check.status(bww, status, "in setGlobalOffset");
			Thread.Sleep(250);
			if (logEn == LogEn.On) Log.appendResult(bww, "reading back");
			status = bww.lorvedorTofApi.getGlobalOffset(out float offsetActual);
			Check.status(bww, status, "in getGlobalOffset");
			Check.equal(bww, offset, offsetActual, "Error: offset is: " + offsetActual + ". Expected: " + offset);
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		internal static float getOffset(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Getting offset");
			Status status = bww.lorvedorTofApi.getGlobalOffset(out float offsetActual);
			Check.status(bww, status, "in getGlobalOffset");
			if (logEn == LogEn.On) Log.appendResult(bww, offsetActual.ToString("G5") + "mm");
			return offsetActual;
		}

		/// <summary>
		/// Stores the current user register map in non-volatile memory through a dedicated API
		/// call, not through register writes.
		/// </summary>
		internal static void writeRegMapToNvm(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Storing user register map in NVM");
			Status status = bww.lorvedorTofApi.writeRegMapToNvm();
			Check.status(bww, status, "in writeRegMapToNvm");
			Log.appendOk(bww);
		}

		/// <summary>
		/// The command sequence is: write the enable value to CmdEnablePassword, write the command
		/// code to CmdExec, then poll CmdExecResult until it reports 1. clearFactoryConfig uses the
		/// same sequence with a different command code.
		/// </summary>
		internal static void writeFactoryConfigToFlash(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Writing factory config map to NVM");
			writeRegister(bww, LorvedorRegisterName.CmdEnablePassword, 0x9c65, false, LogEn.Off);
			writeRegister(bww, LorvedorRegisterName.CmdExec, 0x19d6, false, LogEn.Off);
			pollCmdExecResultForOk(bww, LogEn.Off);
			Log.appendOk(bww);
		}

		/// <summary>
		/// Restores the default register map through the API. Unlike clearFactoryConfig, it uses no
		/// command-register sequence.
		/// </summary>
		internal static void restoreDefaultRegMap(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Clearing user register map");
			Status status = bww.lorvedorTofApi.restoreDefaultRegMap();
			Check.status(bww, status, "in restoreDefaultRegMap");
			Log.appendOk(bww);
		}

		/// <summary>
		/// Unlike writeFactoryConfigToFlash, the two command-register writes are logged here, while
		/// the polling stays quiet.
		/// </summary>
		internal static void clearFactoryConfig(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Clearing factory config map");
			writeRegister(bww, LorvedorRegisterName.CmdEnablePassword, 0x9c65, false, LogEn.On);
			writeRegister(bww, LorvedorRegisterName.CmdExec, 0x31f5, false, LogEn.On);
			pollCmdExecResultForOk(bww, LogEn.Off);
			Log.appendOk(bww);
		}

		/// <summary>
		/// secondsTimeout counts polls, not seconds. Each poll waits 666 ms before reading, so a
		/// budget of 10 allows ten reads over roughly 7 s or more. Read errors use up a poll and
		/// are retried.
		/// </summary>
		internal static void pollRegisterForExpectedValue(BatchWorkerWindow bww, string registerNameOrAddress, ulong rawValueExpected, int secondsTimeout, LogEn logEn = LogEn.On)
		{
			Status status;
			int sec = secondsTimeout;
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until register " + registerNameOrAddress + " contains value 0x" + rawValueExpected.ToString("x"));
			for (; ; )
			{
				if (secondsTimeout-- <= 0)
					throw new TestFailedException("Timeout polling register " + registerNameOrAddress + "!");

				Thread.Sleep(666);
				status = bww.lorvedorTofApi.readRegister(registerNameOrAddress, out LorvedorRegister register);
				if (status != Status.Ok)
				{
					if (logEn == LogEn.On) Log.appendResult(bww, "Read error, retrying");
					continue;
				}
				if (register.rawValue == rawValueExpected)
					break;
			}
			if (logEn == LogEn.On)
			{
				// The figure reported is the number of polls used. For example, a budget of 10
				// with success on the third read logs 3.
				Log.appendResult(bww, "Expected value read after " + (sec - secondsTimeout) + "s!");
				Log.appendOk(bww);
			}
		}

		/// <summary>
		/// Polls up to 60 times, 666 ms apart. Status 0 means the calibration never started. Any
		/// value above 161 is a failure. 161 ends the wait successfully.
		/// </summary>
		internal static void pollCalibStatusForOperationDone(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until CalibStatus is OperationDone");
			Status status;
			int repeats = 60;
			ulong rawValue = 0;
			for (; ; )
			{
				if (repeats-- <= 0)
					throw new TestFailedException("Timeout");

				Thread.Sleep(666);
				status = bww.lorvedorTofApi.readRegister(LorvedorRegisterName.CalibStatus.ToString(), out LorvedorRegister register);
				if (status != Status.Ok)
				{
					if (logEn == LogEn.On) Log.beginAction(bww, "Calibstatus");
					if (logEn == LogEn.On) Log.appendResult(bww, "Read error, retrying");
					continue;
				}
				// Both error states are checked on every successful read, before the change test,
				// so an error value throws even if it repeats.
				if (register["Status"] > 161)
					throw new TestFailedException("Bta.pollCalibStatusForOperationDone: error: Calibration failed: " + (CalibStatus)register["Status"]);

				if (register["Status"] == 0)
					throw new TestFailedException("Bta.pollCalibStatusForOperationDone: error: Calibration not started: " + (CalibStatus)register["Status"]);

				// A status is logged only when the raw value changes. The first successful read
				// always differs from the initial 0, so the first state is logged too. The final
				// 161 can end the wait only on a change, and it always is one, because the raw
				// value differs from the previous intermediate state.
				if (register.rawValue != rawValue)
				{
					rawValue = register.rawValue;

					if (logEn == LogEn.On) Log.beginAction(bww, "Calibstatus");
					if (logEn == LogEn.On) Log.appendResult(bww, ((CalibStatus)register["Status"]).ToString());

					if (register["Status"] == 161)
						break;
				}
			}
			if (logEn == LogEn.On) Log.appendOk(bww);
		}

		/// <summary>
		/// CmdExecResult 0 means the command is still running, and polling continues for up to 60
		/// reads 666 ms apart. 1 is success. Any other value throws with the register's text.
		/// </summary>
		internal static void pollCmdExecResultForOk(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Waiting until CmdExecResult is Ok");
			Status status;
			int repeats = 60;
			for (; ; )
			{
				if (repeats-- <= 0)
					throw new TestFailedException("Timeout");

				Thread.Sleep(666);
				status = bww.lorvedorTofApi.readRegister(LorvedorRegisterName.CmdExecResult.ToString(), out LorvedorRegister register);
				if (status != Status.Ok)
				{
					Log.appendResult(bww, "Read error, retrying");
					continue;
				}
				if (register.rawValue == 0)
					continue;

				if (register.rawValue != 1)
					throw new TestFailedException("btaPollCmdExecResultOk: error: " + register.ToString());

				//command successfully executed
				if (logEn == LogEn.On) Log.appendResult(bww, register.ToString());
				break;
			}
		}

		/// <summary>
		/// Does nothing if ModeInfo already reports bootloader mode. Otherwise it unlocks with the
		/// password register, sets Mode0.RunBootloader, and reconnects after a 3 s pause using
		/// connect's defaults. It then requires bootloader mode.
		/// </summary>
		internal static void runBootloader(BatchWorkerWindow bww)
		{
			LorvedorRegister modeInfo = readRegister(bww, LorvedorRegisterName.ModeInfo, LogEn.Off);
			if (modeInfo["BootloaderMode"] != 1)
			{
				Log.beginAction(bww, "Booting into bootloader");
				writeRegister(bww, LorvedorRegisterName.CmdEnablePassword, 0x5e6b, false, LogEn.Off);
				writeRegister(bww, "Mode0", "RunBootloader", 1, false, LogEn.Off);
				disconnect(bww);
				Thread.Sleep(3000);
				connect(bww);
				modeInfo = readRegister(bww, LorvedorRegisterName.ModeInfo, LogEn.Off);
				Check.equal(bww, modeInfo["BootloaderMode"], 1, "Bta.runBootloader: Device booted, but not into bootloader");
				Log.appendOk(bww);
			}
		}

		/// <summary>
		/// Runs in two independent parts. The OTP part needs device type, sequential number and MAC
		/// together. The register part runs if any of PON, device revision or sequential number is
		/// given, and it ends by committing the factory config to flash.
		/// </summary>
		internal static void flashDeviceInfo(BatchWorkerWindow bww, DeviceType? deviceType = null, string pon = null, int? sequentialNr = null, string macAddress = null, string deviceRevision = null)
		{
			// The sequential number must lie in 1..999999 and the device type must be in
			// JalveTia's supported list.
			if (deviceType != null && sequentialNr != null && macAddress != null)
			{
				Log.beginAction(bww, "Flashing device info");
				Check.isTrue(bww, global::JalveTia.JalveTia.deviceTypesSupported.Contains((DeviceType)deviceType), "Bta.flashDeviceInfo: DeviceType not even supported!");
				Check.minMax(bww, (int)sequentialNr, 1, 999999, "Bta.flashDeviceInfo: The sequential number is <1 or >999999!");
				ulong macAddressUint64 = Utils.parseMac(macAddress);
				try
				{
					// Two MAC ranges are accepted. The second range is checked only when the check
					// against the first fails, and a failure there ends the step.
					Check.minMax(bww, macAddressUint64, 0x002635000000UL, 0x002635FFFFFFUL, "Bta.flashDeviceInfo: The given MAC address is not in the Jalsanix owned range!");
				}
				catch
				{
					Check.minMax(bww, macAddressUint64, 0xACDE48000000UL, 0xACDE48FFFFFFUL, "Bta.flashDeviceInfo: The given MAC address is not in the Jalsanix owned or private range!");
				}

				DeviceInfo deviceInfo = getDeviceInfo(bww, LogEn.Off);
				// A device type value of 15 or below takes the branch that writes the OTP stream.
				// Higher values take the branch logged as already programmed, which only compares
				// the stored type and MAC with the requested ones.
				if ((int)deviceInfo.deviceType <= 15)
				{
					Log.beginAction(bww, "Flashing OTP");
					FlashConfig flashConfig = new FlashConfig();
					flashConfig.target = FlashTarget.Otp;
					flashConfig.data = LorvedorTofApiHelper.createOtpStream((ushort)deviceType, macAddressUint64, (uint)sequentialNr, 0, 0);
					Status status = bww.lorvedorTofApi.flashUpdate(flashConfig, null);
					Check.status(bww, status, "in Bta.flashDeviceInfo: flashUpdate OTP");
					Log.appendOk(bww);
				}
				else
				{
					Log.beginAction(bww, "OTP already programmed, verifying (device type, MAC address)");
					Check.equal(bww, deviceInfo.deviceType, deviceType, "Bta.flashDeviceInfo: DeviceType not programmed");
					Check.equal(bww, Utils.macToString(deviceInfo.deviceMacAddr), Utils.macToString(macAddressUint64), "Bta.flashDeviceInfo: MacAddress not/incorrectly programmed");
					Log.appendOk(bww);
				}
			}

			if (pon != null || deviceRevision != null || sequentialNr != null)
			{
				if (pon != null)
				{
					// A PON must have three dash-separated parts. For example, for "123-45-2", 123
					// goes to ArticleNrPart1 and 45 to ArticleNrPart2, and 2 is compared with the
					// revision major below. Each part is converted with Convert.ToUInt64, so a
					// non-numeric part throws a FormatException.
					string[] separated = pon.Split('-');
					Check.equal(bww, separated.Length, 3, "Bta.flashDeviceInfo: PON invalid");
					var partNum1 = Convert.ToUInt64(separated[0]);
					// Register 34 receives 0x5e21, with no readback, before every factory register
					// write in this method. Each protected write below is preceded by its own such
					// write.
					writeRegister(bww, 34, 0x5e21, false, LogEn.Off);
					writeRegister(bww, "ArticleNrPart1", partNum1, true, LogEn.On);
					var partNum2 = Convert.ToUInt64(separated[1]);
					writeRegister(bww, 34, 0x5e21, false, LogEn.Off);
					writeRegister(bww, "ArticleNrPart2", partNum2, true, LogEn.On);
				}

				if (deviceRevision != null)
				{
					string[] separated = deviceRevision.Split('.');
					Check.equal(bww, separated.Length, 3, "Bta.flashDeviceInfo: Device revision invalid");
					var major = Convert.ToUInt64(separated[0]);
					var minor = Convert.ToUInt64(separated[1]);
					var nonfunc = Convert.ToUInt64(separated[2]);
					// When both are given, the third PON part must equal the revision major. For
					// example, PON "123-45-2" with revision "2.1.0" passes, and with revision
					// "3.1.0" it fails.
					if (pon != null)
					{
						Check.isTrue(bww, ulong.TryParse(pon.Split('-')[2], out ulong part3), "Bta.flashDeviceInfo: PON invalid");
						Check.equal(bww, part3, major, "PON and device revision contradict!");
					}
					Log.beginAction(bww, "Writing device revision");
					writeRegister(bww, 34, 0x5e21, false, LogEn.On);
					writeRegister(bww, "DeviceRevisionMajor", major, true, LogEn.On);
					writeRegister(bww, 34, 0x5e21, false, LogEn.On);
					// The two fields are passed as nonfunc first and then minor, in the order
					// parse assigns them to DeviceRevisionMinorNonFunc.
					writeRegister(bww, "DeviceRevisionMinorNonFunc", new double[] { nonfunc, minor }, true, LogEn.On);
					Log.appendOk(bww);
				}

				if (sequentialNr != null)
				{
					Log.beginAction(bww, "Writing sequential number");
					writeRegister(bww, 34, 0x5e21, false, LogEn.On);
					// The number is split into two 16-bit words. For example, 123456 (0x1E240)
					// gives a low word of 57920 (0xE240) and a high word of 1.
					writeRegister(bww, "SerialNrLowWord", (ulong)((int)sequentialNr & 0xFFFF), true, LogEn.On);
					writeRegister(bww, 34, 0x5e21, false, LogEn.On);
					writeRegister(bww, "SerialNrHighWord", (ulong)((int)sequentialNr >> 16), true, LogEn.On);
					Log.appendOk(bww);
				}

				// Commits every register write made above into the factory config with the
				// command-register sequence.
				writeFactoryConfigToFlash(bww);
			}

			Log.appendOk(bww);
		}

		/// <summary>
		/// A null result from the API fails the check and is reported as not connected.
		/// </summary>
		internal static DeviceInfo getDeviceInfo(BatchWorkerWindow bww, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Getting device info");
			DeviceInfo deviceInfo = bww.lorvedorTofApi.getDeviceInfo();
			Check.notNull(bww, deviceInfo, "Device info is null! Not connected!");
			if (logEn == LogEn.On) Log.appendOk(bww);
			return deviceInfo;
		}

		/// <summary>
		/// Registers from both configured bltreg files are joined in order, the first file's
		/// entries followed by the second's, into one list that the API turns into a binary factory
		/// config and flashes.
		/// </summary>
		internal static void flashUpdateFactoryConfigBf537(BatchWorkerWindow bww)
		{
			Log.beginAction(bww, "Parsing registers from bltreg file");
			List<LorvedorRegister> registers = bww.lorvedorTofApi.parseBltregFile(bww.inputDirectory + Config.s(Extras.Key.F1_RegisterFilename, bww));

			registers.AddRange(bww.lorvedorTofApi.parseBltregFile(bww.inputDirectory + Config.s(Extras.Key.F1_RegisterFilename2, bww)));
			Log.appendOk(bww);

			Log.beginAction(bww, "Creating and flashing binary factory config");
			Status status = bww.lorvedorTofApi.flashUpdateFactoryConfigBf537(registers, null);
			Check.status(bww, status, "in flashUpdateFactoryConfigBf537");
			Log.appendOk(bww);
		}

		/// <summary>
		/// Flashes the files one after another to the same target. A failure in one file stops the
		/// files after it.
		/// </summary>
		internal static void flashUpdate(BatchWorkerWindow bww, FlashTarget target, List<string> filenames)
		{
			Log.beginAction(bww, "Flashing " + filenames.Count + " times " + target);
			foreach (string filename in filenames)
			{
				Bta.flashUpdate(bww, target, filename);
			}
		}

		internal static void flashUpdate(BatchWorkerWindow bww, FlashTarget target, string filename)
		{
			Log.beginAction(bww, "Flashing " + target + " (" + filename + ")");
			byte[] content = File.readAllBytes(bww, filename);
			Bta.flashUpdate(bww, target, content);
			Log.appendOk(bww);
		}

		internal static void flashUpdate(BatchWorkerWindow bww, FlashTarget target, byte[] data)
		{
			// This path refuses the OTP target. OTP data is only written by flashDeviceInfo, which
			// builds the stream itself.
			if (target == FlashTarget.Otp)
				throw new TestFailedException("Bta.flashUpdate: use Bta.flashOtp");

			Log.beginAction(bww, "Flashing " + target + " (" + data.Length + "bytes)");
			FlashConfig config = new FlashConfig();
			config.target = target;
			config.data = data;
			Status status = bww.lorvedorTofApi.flashUpdate(config, null);
			Check.status(bww, status, "in flashUpdate");
			Log.appendOk(bww);
		}

		/// <summary>
		/// Only Ethernet and USB interfaces can be reset. Any other interface throws.
		/// </summary>
		internal static void resetAndWaitForDevice(BatchWorkerWindow bww, bool waitForImageStream = false, DeviceType? deviceType = null, string pon = null, int? sequentialNr = null, IEnumerable<int> firmwareVersionMin = null, string macAddress = null)
		{
			Log.beginAction(bww, "Reset and wait for device");

			if (bww.cyveTro.interfaceEthernet)
			{

				Status status;
				DeviceInfo deviceInfo;
				for (; ; )
				{
					Thread.Sleep(250);
					deviceInfo = getDeviceInfo(bww, LogEn.Off);
					// The device must have been up for at least 60 s before the reset, so that the
					// uptime comparison afterwards can show a restart. For example, an uptime of
					// 20 s gives 41 one-second sleeps (i = 20..60). Device info is then read
					// again.
					if (deviceInfo.uptime.TotalSeconds < 60)
					{
						Log.beginAction(bww, "Waiting for uptime to increase, for safety");
						for (int i = (int)deviceInfo.uptime.TotalSeconds; i <= 60; i++)
							Thread.Sleep(1000);
						Log.appendOk(bww);
					}
					else
					{
						break;
					}
				}
				status = bww.lorvedorTofApi.sendReset();

				// For VW3DToF1 and DaimlerP8Gated_Multi, the reset status is not checked.
				bool oldFw = deviceInfo.deviceType == DeviceType.VW3DToF1 || deviceInfo.deviceType == DeviceType.DaimlerP8Gated_Multi;
				if (!oldFw) Check.status(bww, status, "in sendReset");

				disconnect(bww);
				Thread.Sleep(500);
				// The reconnect allows 90 s and repeats the image-stream wait and the identity
				// checks.
				connect(bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 90, waitForImageStream, false, deviceType, pon, sequentialNr, firmwareVersionMin, macAddress: macAddress);
				DeviceInfo deviceInfo2 = getDeviceInfo(bww);
				Log.appendResult(bww, "Ok (uptime: " + deviceInfo2.uptime + "s)");
				// A restart must leave a smaller uptime than the one read before the reset. Equal
				// or larger means the reset did not happen.
				if (deviceInfo2.uptime >= deviceInfo.uptime)
					throw new TestFailedException("resetAndWaitForDevice: Reset failed (judging from uptime)");
			}
			else if (bww.cyveTro.interfaceUsb)
			{
				// Over USB, the interface is closed before the reset status is checked, so a
				// failed reset still leaves it closed. The device then gets 5 s before a 60 s
				// reconnect.
				Log.beginAction(bww, "Resetting and reconnecting device");
				Status status = bww.lorvedorTofApi.sendReset();
				disconnect(bww);
				Check.status(bww, status, "in sendReset");
				Thread.Sleep(5000);
				connect(bww, LabJack.Pin.None, 0, LabJack.Pin.None, 0, 60, waitForImageStream, false, deviceType, pon, sequentialNr, firmwareVersionMin, macAddress);
				Log.appendOk(bww);
			}
			else
				throw new TestFailedException("resetAndWaitForDevice: device not supported");

		}

		/// <summary>
		/// The file name is taken relative to the input directory. The transfer runs in a dialog
		/// created and started on the dispatcher thread, and its returned status is checked only
		/// after the window thread hands control back.
		/// </summary>
		internal static void registersFromFileToDevice(BatchWorkerWindow bww, string filename)
		{
			Log.beginAction(bww, "Writing register map from " + filename + " to device");
			filename = bww.inputDirectory + filename;
			double dutyCycle = 0;
			DeviceType deviceType = Bta.getDeviceInfo(bww, LogEn.Off).deviceType;
			// For VW3DToF1 and DaimlerP8Gated_Multi, video mode is turned off around the transfer.
			// The duty cycle returned is then passed back to restore it.
			if (deviceType == DeviceType.VW3DToF1 || deviceType == DeviceType.DaimlerP8Gated_Multi)
			{
				dutyCycle = Operations.turnOffVideoMode(bww, LogEn.On);
			}
			Status status = (Status)(-32758);
			bww.Dispatcher.Invoke(() =>
			{
				var x = new NorneRex.RegistersFromFileToDeviceDialog(bww.lorvedorTofApi, filename, true);
				status = x.start();
			});
			if (deviceType == DeviceType.VW3DToF1 || deviceType == DeviceType.DaimlerP8Gated_Multi)
			{
				Operations.restoreVideoMode(bww, dutyCycle, LogEn.On);
			}
			// The status is checked after video mode is restored, so a failed transfer still
			// leaves the previous duty cycle in place before the check reports it.
			Check.status(bww, status, "in registersFromFileToDeviceDialog");
			Log.appendOk(bww);
		}

		/// <summary>
		/// This mirrors registersFromFileToDevice, with the output placed under the result file
		/// prefix. The dialog is given the range 0 to int.MaxValue.
		/// </summary>
		internal static void registersFromDeviceToFile(BatchWorkerWindow bww, string filename)
		{
			Log.beginAction(bww, "Writing register map from device to " + filename);
			filename = bww.resultFilename + filename;
			double dutyCycle = 0;
			DeviceType deviceType = Bta.getDeviceInfo(bww, LogEn.Off).deviceType;
			if (deviceType == DeviceType.VW3DToF1 || deviceType == DeviceType.DaimlerP8Gated_Multi)
			{
				dutyCycle = Operations.turnOffVideoMode(bww, LogEn.On);
			}
			Status status = (Status)(-32758);
			bww.Dispatcher.Invoke(() =>
			{
				var x = new NorneRex.RegistersFromDeviceToFileDialog(bww.lorvedorTofApi, filename, 0, int.MaxValue, true);
				status = x.start();
			});
			if (deviceType == DeviceType.VW3DToF1 || deviceType == DeviceType.DaimlerP8Gated_Multi)
			{
				Operations.restoreVideoMode(bww, dutyCycle, LogEn.On);
			}
			Check.status(bww, status, "in registersFromDeviceToFileDialog");
			Log.appendOk(bww);
		}

		/// <summary>
		/// trigger is handed to getNextFrame together with the timeout. Logging is off by default,
		/// unlike most helpers here.
		/// </summary>
		internal static LorvedorFrame getFrame(BatchWorkerWindow bww, int timeout = 3000, Action trigger = null, LogEn loglevel = LogEn.Off)
		{
			if (loglevel == LogEn.On) Log.beginAction(bww, "Capturing a frame");
			LorvedorFrame frame = bww.lorvedorTofApi.getNextFrame(timeout, trigger);
			if (frame == null)
				throw new TestFailedException("Timeout getting a frame");
			if (loglevel == LogEn.On) Log.appendOk(bww);
			return frame;
		}

		/// <summary>
		/// The whole batch fails if the API returns no list. The frames come back in the list the
		/// API returns.
		/// </summary>
		internal static List<LorvedorFrame> getFrames(BatchWorkerWindow bww, int count = 15, int millisecondsTimeout = 3000, LogEn logEn = LogEn.On)
		{
			if (logEn == LogEn.On) Log.beginAction(bww, "Capturing " + count + " frames");
			List<LorvedorFrame> frames = bww.lorvedorTofApi.getNextFrames(count, millisecondsTimeout);
			if (frames == null)
				throw new TestFailedException("Timeout getting a frame");
			if (logEn == LogEn.On) Log.appendOk(bww);
			return frames;
		}


	}
}
