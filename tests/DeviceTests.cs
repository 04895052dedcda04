/*
 * Exercises JalveTia end to end: each test gets its own Api and temporary folder, opens a
 * connection through a Config, waits until the device type has been detected, and then checks one
 * area: connection events, registers, frames, camera parameters, flash, saved files, lens data,
 * LabJack bench registers, or error statuses. The open and openStream helpers hold the order these
 * calls need: a connection must be closed before another open, and the device info is read after
 * open has already returned. Dispose closes the Api and deletes the folder after every test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using CyveTro.Tests;
using JalveTia;
using Xunit;
using Api = global::JalveTia.JalveTia;

// libgdiplus binds its own libjpeg only when it loads before OpenCV's native library, which brings
// another libjpeg into the process; else saving a JPG fails. So System.Drawing loads first.
[assembly: Xunit.TestFramework("GdiPlusFirst", "CyveTro.Tests")]
public class GdiPlusFirst : Xunit.Sdk.XunitTestFramework
{
    /// <summary>
    /// The framework is built before any test class, so creating and disposing a 1x1 bitmap here is
    /// enough to load libgdiplus first.
    /// </summary>
    public GdiPlusFirst(Xunit.Abstractions.IMessageSink sink) : base(sink) => new Bitmap(1, 1).Dispose();
}

// JalveTia as the program creates it, against the camera stand-in (stubs/LorvedorTofApi) and the
// LabJack stand-in. The camera is one device, so these tests run one after another; every new
// JalveTia reloads the static register configuration, hence the collection.
[Collection("JalveTia")]
public class DeviceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an unconnected Api.
    /// </summary>
    readonly Api api = new Api();
    /// <summary>
    /// The Guid in "N" form (32 hex digits, no dashes) keeps folders from parallel or earlier runs
    /// apart; Dispose removes it with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DeviceTests" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Defaults to distance and amplitude frames delivered through the frame queue.
    /// </summary>
    void open(FrameMode frameMode = FrameMode.DistAmp, bool useFrameArrived = true)
    {
        Assert.Equal(Status.Ok, api.open(new Config { deviceType = DeviceType.GenericEth, frameMode = frameMode,
            useFrameArrived = useFrameArrived, frameQueueMode = QueueMode.DropOldest, frameQueueLength = 4 }));
        // open returns before the device info is known, so the test waits until the type has
        // changed to Argos3dP320; SpinUntil returns false after 5000 ms, which fails the assert.
        Assert.True(SpinWait.SpinUntil(() => api.deviceType == DeviceType.Argos3dP320, 5000));
    }

    void openStream(string filename)
    {
        // An Api that is still connected refuses open with IllegalOperation, so the old connection
        // is closed first.
        api.close();
        Assert.Equal(Status.Ok, api.open(new Config { deviceType = DeviceType.Bltstream, bltstreamFilename = filename, useFrameArrived = true }));
    }

    public void Dispose()
    {
        api.close();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OpenRaisesConnectionEventsAndReadsTheDeviceInfoAndCloseEndsTheConnection()
    {
        Assert.Equal(Status.Ok, api.getVersion(out _, out _, out _, out string buildDateTime, out _));
        Assert.NotEmpty(buildDateTime);
        var events = new List<Tuple<bool, DeviceType>>();
        // Each event records the connection state and type as they are at that moment; the list is
        // locked here and in the asserts because they read it while events are still being added.
        api.connectionModeChangedEvent += () => { lock (events) events.Add(Tuple.Create(api.isConnected, api.deviceType)); };
        Assert.False(api.isConnected);
        Assert.Equal(Status.Ok, api.open(new Config { deviceType = DeviceType.GenericEth }));
        Assert.True(api.isConnected);
        // The connected event with the detected type can come after open has returned, so it is
        // waited for instead of checked at once.
        Assert.True(SpinWait.SpinUntil(() => { lock (events) return events.Contains(Tuple.Create(true, DeviceType.Argos3dP320)); }, 5000));
        Assert.Equal("150-2032-1", api.pon);
        Assert.Equal("Argos3D - P320", LorvedorTofApiHelper.getProductName(api.pon));
        Assert.Equal(20345u, api.sequentialNr);
        Assert.Equal("2.5.3", api.firmwareVersionMajor + "." + api.firmwareVersionMinor + "." + api.firmwareVersionNonFunc);
        Assert.Equal("020000123456", api.deviceMacAddr.ToString());
        Assert.Equal(4, api.getDeviceInfo().deviceIpAddr.GetAddressBytes().Length);
        // A second open on a connected Api is refused.
        Assert.Equal(Status.IllegalOperation, api.open(new Config()));

        Assert.Equal(Status.Ok, api.close());
        Assert.False(api.isConnected);
        // Only the last event is checked, since the connected events may have come in more than
        // one step.
        lock (events) Assert.Equal(Tuple.Create(false, DeviceType.NotConnected), events.Last());
    }

    [Fact]
    public void RegistersAreReadAndWrittenByAddressNameAndFieldAndFromABltregFile()
    {
        open();
        Assert.Equal(Status.Ok, api.writeRegister(0x10u, 0x1234UL));
        // Reading by address gives the register its name from the configuration.
        Assert.Equal(Status.Ok, api.readRegister(0x10, out LorvedorRegister reg));
        Assert.Equal("ConfidenceThresLow", reg.name);
        Assert.Equal(0x1234UL, reg.rawValue);
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.ConfidenceThresLow, 77UL));
        Assert.Equal(Status.Ok, api.readRegister(LorvedorRegisterName.ConfidenceThresLow, out reg));
        // value is the field-based value, rawValue the plain register word; 77 reads back the same
        // through both here.
        Assert.Equal(77, reg.value);
        Assert.Equal(Status.OutOfRange, api.readRegister(0x1000, out reg));

        Assert.Equal(Status.Ok, api.readRegister("Mode0", out reg));
        reg["Hdr"] = 1;
        reg["Snapshot"] = 1;
        Assert.Equal(Status.Ok, api.writeRegister(reg));
        Assert.Equal(Status.Ok, api.readRegister(1, out reg));
        // Hdr is bit 1 and Snapshot bit 11, so the word is 2 | 2048 = 0x802; address 1 is Mode0.
        Assert.Equal((ulong)(1 << 1 | 1 << 11), reg.rawValue);
        Assert.Equal(1, reg["Hdr"]);

        string file = Path.Combine(dir, "regs.bltreg");
        // Lines starting with '#' and empty lines are skipped, text after '#' is dropped, and "17
        // 1f" is address 17 (0x11) with value 0x1f, so the two writes fill 0x10 and 0x11 as read
        // back below.
        File.WriteAllLines(file, new[] { "# saved registers", "0x10   0x00ab  # ConfidenceThresLow", "17 1f", "" });
        List<LorvedorRegister> parsed = api.parseBltregFile(file);
        Assert.Equal(Status.Ok, api.writeRegisters(parsed.ToArray()));
        Assert.Equal(Status.Ok, api.readRegisters(0x10, 2, out LorvedorRegister[] regs));
        Assert.Equal(new ulong[] { 0xab, 0x1f }, regs.Select(r => r.rawValue).ToArray());
        regs[1].rawValue = 5;
        // The same two registers given as 0x11 before 0x10 are refused as a whole.
        Assert.Equal(Status.InvalidParameter, api.writeRegisters(new[] { regs[1], regs[0] }));

        File.WriteAllLines(file, new[] { "0x10 0xab", "0x11 zz" });
        // The value "zz" is not hex, and the exception names the line it came from.
        Assert.Contains("line 2", Assert.Throws<Exception>(() => api.parseBltregFile(file)).Message);
    }

    [Fact]
    public void FramesArriveWithTheirChannelsAndRisingCountersAndAnAdapterFeedsThemOn()
    {
        open(FrameMode.DistAmp, useFrameArrived: false);
        // Without useFrameArrived no frames are queued, so getNextFrame times out with null;
        // frames are then polled with getFrame and getCurrentFrame.
        Assert.Null(api.getNextFrame(300));
        Assert.Equal(Status.Ok, api.getFrame(1000));
        LorvedorFrame first = api.getCurrentFrame();
        Assert.Equal(Status.Ok, api.getFrame(1000));
        Assert.True(api.getCurrentFrame().frameCounter > first.frameCounter);
        api.close();

        open();
        int arrived = 0;
        // The counter is raised atomically because the handler does not run on the test thread.
        api.frameArrived += f => Interlocked.Increment(ref arrived);
        LorvedorFrame a = api.getNextFrame(2000), b = api.getNextFrame(2000);
        Assert.True(b.frameCounter > a.frameCounter);
        Assert.True(arrived >= 2);
        Assert.Equal(new[] { ChannelId.Distance, ChannelId.Amplitude }, b.channels.Select(c => c.id).ToArray());
        Assert.Equal(new[] { 160, 120, 160 * 120 }, new[] { b.channels[0].xRes, b.channels[0].yRes, b.channels[0].data.Count });
        Assert.Equal(Unit.Millimeter, b.channels[0].unit);
        // For distance, 0, 1 and 0xffff are values that carry no measurement.
        Assert.Equal(new double[] { 0, 1, 0xffff }, b.channels[0].valuesToIgnore);

        // A channel id that the ignore table lacks must not end the converter thread.
        Assert.Equal(Status.Ok, api.setFrameMode(FrameMode.Intensities));
        // Frames of the old mode can still be queued after setFrameMode, so frames are drawn until
        // one in the new mode appears; the ?. covers a timed-out null.
        Assert.True(SpinWait.SpinUntil(() => api.getNextFrame(1000)?.channels[0].id == ChannelId.IntensityLin, 5000));
        Assert.Equal(Status.Ok, api.setFrameMode(FrameMode.XYZAmp));
        Assert.True(SpinWait.SpinUntil(() => api.getNextFrame(1000)?.channels.Count == 4, 5000));
        Assert.Equal(new[] { ChannelId.X, ChannelId.Y, ChannelId.Z, ChannelId.Amplitude }, api.getCurrentFrame().channels.Select(c => c.id).ToArray());

        // The adapter queues a frame it is fed and also raises frameArrived for it, which can
        // happen after feed returns.
        var adapter = new LorvedorTofApiDataAdapter(api.deviceType);
        LorvedorFrame fed = null;
        adapter.frameArrived += f => fed = f;
        adapter.feed(b);
        Assert.Same(b, adapter.getNextFrame(2000));
        Assert.True(SpinWait.SpinUntil(() => fed == b, 2000));
    }

    [Fact]
    public void CameraParametersAreSetAndReadBackAndTheRegisterMapIsSavedResetAndRestored()
    {
        open();
        uint it = 0;
        Assert.Equal(Status.Ok, api.setIntegrationTime(1500));
        Assert.Equal(Status.Ok, api.getIntegrationTime(ref it));
        Assert.Equal(1500u, it);
        Assert.Equal(Status.Ok, api.setFrameRate(10));
        Assert.Equal(Status.Ok, api.getFrameRate(out float fps));
        Assert.Equal(10f, fps);
        Assert.Equal(Status.Ok, api.setModulationFrequency(30000000));
        Assert.Equal(Status.Ok, api.getModulationFrequency(out uint mf));
        Assert.Equal(30000000u, mf);

        // Stores 1500 in the non-volatile map: the reset below reloads that stored value rather
        // than the later 2000, and restoreDefaultRegMap brings back the default 1000.
        Assert.Equal(Status.Ok, api.writeRegMapToNvm());
        api.setIntegrationTime(2000);
        Assert.Equal(Status.Ok, api.sendReset());
        api.getIntegrationTime(ref it);
        Assert.Equal(1500u, it);
        Assert.Equal(Status.Ok, api.restoreDefaultRegMap());
        api.getIntegrationTime(ref it);
        Assert.Equal(1000u, it);
    }

    [Fact]
    public void FlashReadGivesBackWhatFlashUpdateWroteAndTheFactoryConfigIsPackedFromRegisters()
    {
        open();
        // i * 7 wraps to a byte, so the 5000 bytes vary throughout; the progress callback gets
        // percentages ending at 100.
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        var progress = new List<byte>();
        Assert.Equal(Status.Ok, api.flashUpdate(new FlashConfig { target = FlashTarget.Generic, data = data }, (s, p) => progress.Add(p)));
        Assert.Equal(100, progress.Last());
        var read = new FlashConfig { target = FlashTarget.Generic };
        Assert.Equal(Status.Ok, api.flashRead(ref read, null));
        Assert.Equal(data, read.data);

        api.writeRegister(0x10u, 0x0102UL);
        api.writeRegister(0x11u, 0x0304UL);
        Assert.Equal(Status.Ok, api.readRegisters(0x10, 2, out LorvedorRegister[] regs));
        Assert.Equal(Status.Ok, api.flashUpdateFactoryConfigBf537(regs, null));
        read = new FlashConfig { target = FlashTarget.FactoryConfig };
        Assert.Equal(Status.Ok, api.flashRead(ref read, null));
        // Each register is packed as its address and then its value, both 16 bits little-endian:
        // 0x10 gives 10 00, 0x0102 gives 02 01.
        Assert.Equal(new byte[] { 0x10, 0, 2, 1, 0x11, 0, 4, 3 }, read.data);
    }

    [Fact]
    public void GrabbedStreamsBltframesAndBltstreamsReadBackAndColourSavesAsPngAndJpg()
    {
        open(FrameMode.DistAmpColor);
        string grabbed = Path.Combine(dir, "grab.bltstream"), saved = Path.Combine(dir, "saved.bltstream");
        Assert.Equal(Status.Ok, api.startGrabbing(new GrabbingConfig { filename = grabbed }));
        List<LorvedorFrame> frames = api.getNextFrames(3, 3000);
        Assert.Equal(Status.Ok, api.stopGrabbing());
        LorvedorFrame frame = frames[2];

        // The ".bltframe" extension is added to the given name.
        Assert.Equal(Status.Ok, frame.saveToBltframe(Path.Combine(dir, "one")));
        LorvedorFrame back = LorvedorFrame.deserializeFrame(Path.Combine(dir, "one.bltframe"), api);
        Assert.Equal(frame.frameCounter, back.frameCounter);
        Assert.Equal(frame.channels[2].data, back.channels[2].data);

        Assert.Equal(Status.Ok, frame.saveToBltstream(saved, api.deviceType, api.pon, api.sequentialNr));
        Assert.Equal(Status.Ok, frames[1].saveToBltstream(saved, api.deviceType, api.pon, api.sequentialNr));
        // Both frames are appended to one file whose header count reads 2, in twelve digits.
        Assert.Contains("Total frame count: 000000000002", File.ReadAllText(saved));

        LorvedorChannel color = frame.channels[2];
        LorvedorChannel.getMinMax(new[] { color }, out double colorMin, out double colorMax);
        Assert.Equal(new[] { color.min, color.max }, new[] { colorMin, colorMax });
        Assert.NotEqual(colorMin, colorMax);
        // Rgb24 gives four bytes per pixel; dropping every fourth leaves the three bytes per pixel
        // that the save methods take.
        byte[] bgr = color.calcColorData(LorvedorColorPalette.Rgb24, 0, 0, null).Where((v, i) => i % 4 != 3).ToArray();
        string png = Path.Combine(dir, "c.png"), jpg = Path.Combine(dir, "c.jpg");
        Assert.Equal(Status.Ok, LorvedorFrame.saveToPngFile(bgr, color.xRes, color.yRes, png));
        Assert.Equal(Status.Ok, LorvedorFrame.saveToJpgFile(bgr, color.xRes, color.yRes, jpg));
        using (var bmp = new Bitmap(png))
            Assert.Equal(Color.FromArgb((int)(frame.frameCounter & 0xff), 5, 7).ToArgb(), bmp.GetPixel(5, 7).ToArgb());
        using (var bmp = new Bitmap(jpg))
            Assert.Equal(new Size(160, 120), bmp.Size);
        // A crop to the right edge (end 1.0) keeps 159 columns, whose rows don't fill whole 4-byte
        // steps of the bitmap; the JPG keeps each pixel in its place all the same.
        LorvedorChannel cropped = color.cutToRoi(0.01, 0.0, 1.0, 1.0);
        // 0.01 * 160 = 1.6, and the crop starts at column 1, leaving 160 - 1 = 159 columns.
        Assert.Equal(new[] { 159, 120 }, new[] { cropped.xRes, cropped.yRes });
        bgr = cropped.calcColorData(LorvedorColorPalette.Rgb24, 0, 0, null).Where((v, i) => i % 4 != 3).ToArray();
        Assert.Equal(Status.Ok, LorvedorFrame.saveToJpgFile(bgr, cropped.xRes, cropped.yRes, jpg));
        using (var bmp = new Bitmap(jpg))
            foreach (var p in new[] { new Point(20, 10), new Point(140, 110) })
            {
                Color c = bmp.GetPixel(p.X, p.Y);
                // Cropped column x came from source column x + 1, hence green x + 1; 6 allows for
                // JPEG loss.
                Assert.True(Math.Abs(c.G - (p.X + 1)) <= 6 && Math.Abs(c.B - p.Y) <= 6, p + " holds " + c);
            }

        openStream(saved);
        // The first frame in the saved stream has the three channels of DistAmpColor.
        Assert.Equal(new[] { ChannelId.Distance, ChannelId.Amplitude, ChannelId.Color }, api.getNextFrame(3000).channels.Select(c => c.id).ToArray());
        openStream(grabbed);
        // The grabbed stream plays back from its start, so frames are drawn until the one with the
        // saved frame's counter appears.
        Assert.True(SpinWait.SpinUntil(() => api.getNextFrame(1000)?.frameCounter == frame.frameCounter, 5000));
        // A stream gives its device type from the data it holds, not from a live camera.
        Assert.Equal(DeviceType.Argos3dP320, api.getDeviceInfo().deviceType);
    }

    [X64Fact]
    public void LensParametersAreAPinholeLensOfTheFrameResolution()
    {
        open();
        Assert.Equal(Status.Ok, api.getLensParameters(out List<IntrinsicData> intData, out List<ExtrinsicData> extData));
        IntrinsicData lens = Assert.Single(intData);
        Assert.True(lens.isPinholeModel);
        // The lens matches the 160-column frames, with lens id 1.
        Assert.Equal(new[] { 160, 1 }, new[] { lens.xRes, lens.lensId });
        Assert.Single(extData);
    }

    [Fact]
    public void BenchRegistersAreServedByTheLabJack()
    {
        // No camera is opened: the bench registers work without a connection.
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.LabJackCommon, new double[] { 1, 0, 0, 0 }));
        Assert.Equal(Status.Ok, api.readRegister(LorvedorRegisterName.LabJackCommon, out LorvedorRegister common));
        Assert.Equal(1, common["Connected"]);
        Assert.True(common["SerialNumber"] > 0);

        // A digital output drives its line; as a digital input it reads that level back.
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.LabJackF4, new double[] { 0, 1, 0, 1 }));
        // The first write drives the line as a digital output at level 1; this one switches it to
        // input and clears the last value, so reading 1 shows the level on the line.
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.LabJackF4, new double[] { 0, 1, 1, 0 }));
        Assert.Equal(Status.Ok, api.readRegister(LorvedorRegisterName.LabJackF4, out LorvedorRegister pin));
        Assert.Equal(1, pin["Value"]);
        // The same line as an analog input reads the volts on it.
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.LabJackF4, new double[] { 0, 2, 1, 0 }));
        Assert.Equal(Status.Ok, api.readRegister(LorvedorRegisterName.LabJackF4, out pin));
        // Compared to three decimal places.
        Assert.Equal(3.3, pin["Value"], 3);
    }

    [Fact]
    public void ABenchPinNameOfTheP3xxJobDrivesTheLabJackLineItNames()
    {
        // F_94_... is a name of LabJackE1: what the job drives through it is read on that line.
        foreach (double level in new double[] { 1, 0 })
        {
            // Both levels are tried so that the value read follows each write and is not a
            // leftover from an earlier one.
            Assert.Equal(Status.Ok, api.writeRegister("F_94_ElnovexTofCmn_Ch0004_Wert", new double[] { 0, 1, 0, level }));
            Assert.Equal(Status.Ok, api.writeRegister("LabJackE1", new double[] { 0, 1, 1, 0 }));
            Assert.Equal(Status.Ok, api.readRegister("LabJackE1", out LorvedorRegister pin));
            Assert.Equal(level, pin["Value"]);
        }
    }

    [Fact]
    public void SignedMelexisSamplesOfAFrameKeepTheirSign()
    {
        // A bltframe of two 1x1 channels, in 12-bit and 11-bit signed format, each sample with
        // only its sign bit set.
        var w = new BinaryWriter(new MemoryStream());
        // Fields the check doesn't look at are written as zero bytes; the byte after them is the
        // channel count, 2.
        w.Write((byte)1);
        w.Write(new byte[3 + 12 + 8 + 1]);
        w.Write((byte)2);
        foreach (var channel in new[] { (id: ChannelId.Distance, format: DataFormat.UInt16Mlx12S, sample: 0x0800),
            (id: ChannelId.Amplitude, format: DataFormat.UInt16Mlx1C11S, sample: 0x0400) })
        {
            w.Write((int)channel.id); w.Write((ushort)1); w.Write((ushort)1); w.Write((int)channel.format);
            // The int 2 is the byte length of the one 16-bit sample that follows it.
            w.Write(new byte[12]); w.Write(2); w.Write((ushort)channel.sample); w.Write(0);
        }
        string file = Path.Combine(dir, "signed.bltframe");
        File.WriteAllBytes(file, ((MemoryStream)w.BaseStream).ToArray());
        LorvedorFrame frame = LorvedorFrame.deserializeFrame(file, api);
        // 0x0800 is the sign bit of a 12-bit value and reads -2048; 0x0400 is that of an 11-bit
        // value and reads -1024.
        Assert.Equal(new[] { -2048.0, -1024.0 }, frame.channels.Select(c => c.data[0]).ToArray());
    }

    [Fact]
    public void PanTiltAndCrkRegistersAnswerBeforeTheirPortIsSet()
    {
        // Closing the pan-tilt port and clearing its response need no open port and no query.
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.PanTiltPortname, 0UL));
        Assert.Equal(Status.Ok, api.writeRegister(LorvedorRegisterName.PanTiltResponse, 0UL));
        // The Crk unit has no port name yet.
        Assert.Equal(Status.NotConfigured, api.readRegister(LorvedorRegisterName.CrkMove, out LorvedorRegister _));
        Assert.Equal(Status.NotConfigured, api.writeRegister(LorvedorRegisterName.CrkInit, 1UL));
        Assert.Equal(Status.NotConfigured, api.writeRegister(LorvedorRegisterName.CrkMove, new double[] { 1, 0, 0, 0 }));
    }

    [Fact]
    public void CallsWhileDisconnectedGiveAnErrorStatus()
    {
        Assert.Equal(Status.NotConnected, api.setIntegrationTime(100));
        // A register write by address answers InvalidParameter here, not NotConnected.
        Assert.Equal(Status.InvalidParameter, api.writeRegister(0x10u, 1UL));
        Assert.NotEqual(Status.Ok, api.readRegisters(0x10, 2, out LorvedorRegister[] regs));
        Assert.NotEqual(Status.Ok, api.fpnUpdate(Path.Combine(dir, "fpn.bin")));
        // Without a connection there is no device info at all.
        Assert.Null(api.getDeviceInfo());
    }
}
