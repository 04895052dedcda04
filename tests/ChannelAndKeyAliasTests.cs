using System;
using System.IO;
using System.Linq;
using JalveTia;
using Xunit;
using Api = global::JalveTia.JalveTia;
using Key = JalveTia.Extras.Key;

// TelbeNix names channels and keys other than JalveTia does; each such name is an alias of the JalveTia member.
[Collection("JalveTia")]
public class ChannelAndKeyAliasTests
{
    [Fact]
    public void AConfigTagUnderOneKeyNameIsReadAndMarkedUsedUnderTheOther()
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] {
            "ModulationFrequencies 5000000;7500000",
            "CustomerFrameRate 40",
            "Regcheck_Names Mode0;Status",
            "prodConf_productName P320",
        });
        Extras extras = Extras.parseConfigFile(file);
        Assert.Equal(new uint[] { 5000000, 7500000 }, extras.getList<uint>(Key.ModulationFrequencyList));
        Assert.Equal(40f, extras.get<float>(Key.BasicsFrameRate));
        Assert.Equal(new[] { "Mode0", "Status" }, extras.getList<string>(Key.RegisterCheckNames));
        Assert.Equal("P320", extras.get<string>("ProductName"));
        // The unused-input check looks at what is left: a read under one name takes both.
        extras.remove(Key.ModulationFrequencyList);
        Assert.False(extras.containsKey("ModulationFrequencies"));

        File.AppendAllLines(file, new[] { "BasicsFrameRate 20" });
        Assert.Contains("second time", Assert.Throws<Exception>(() => Extras.parseConfigFile(file)).Message);
        File.Delete(file);
    }

    [Fact]
    public void ADeviceFrameRetainedByA003ChannelNameKeepsThatChannel()
    {
        var api = new Api();
        try {
            Assert.Equal(Status.Ok, api.open(new Config { deviceType = DeviceType.GenericEth, frameMode = FrameMode.DistAmpColor,
                useFrameArrived = true, frameQueueMode = QueueMode.DropOldest, frameQueueLength = 4 }));
            LorvedorFrame frame = api.getNextFrame(3000);
            // Calibrate's ToF/RGB captures expect the ToF image at index 1 and colour at index 2.
            Assert.Equal(ChannelId.Pixels, frame.channels[1].id);
            Assert.Equal(ChannelId.Rgb, frame.channels[2].id);
            foreach (var tof in new[] { ChannelId.TOF, ChannelId.Tof_Distance, ChannelId.PostprocessedTof })
                Assert.Same(frame.channels[1], frame.retain(tof).channels.Single());
            foreach (var rgb in new[] { ChannelId.RGB, ChannelId.Colour })
                Assert.Same(frame.channels[2], frame.retain(rgb).channels.Single());
        } finally {
            api.close();
        }
    }
}
