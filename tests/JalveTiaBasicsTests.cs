/*
 * Checks pieces of JalveTia that need no open device: Extras reading a tag file (comments, lists,
 * lists of lists, hex, enums, defaults, culture-independent numbers, errors with their line), the
 * static register configuration and LorvedorRegister's field access, parsing and formatting, and
 * the OTP byte stream with its trailing checksum.
 */
using System;
using System.IO;
using System.Linq;
using JalveTia;
using Xunit;

// Shares the static register configuration with DeviceTests, whose JalveTia reloads it.
[Collection("JalveTia")]
public class JalveTiaBasicsTests
{
    [Fact]
    public void ParseConfigFileReadsTagsListsHexEnumsAndRejectsARepeatedTag()
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] {
            "# a comment line",
            "UdpDataPort 10002   # trailing comment",
            "ModulationFrequencies 5000;10000;20000",
            "VerifyZRefPoints 1;2;3;;4;5;6",
            "BltstreamFilename\tC:\\some dir\\file.bltstream",
            "RegisterCheckMaxs 0x1F",
            "SomeDeviceType Argos3dP320",
        });
        Extras extras = Extras.parseConfigFile(file);
        // The text after '#' is dropped before the value is parsed.
        Assert.Equal(10002, extras.get<int>(Extras.Key.UdpDataPort));
        Assert.Equal(new[] { 5000, 10000, 20000 }, extras.getList<int>("ModulationFrequencies"));
        // A doubled ';' splits the list into groups, so group 1 is 4;5;6.
        var listOfLists = extras.getListOfList<double>("VerifyZRefPoints");
        Assert.Equal(new[] { 4.0, 5, 6 }, listOfLists[1]);
        // A tab also separates tag from value, and the spaces inside the value are kept.
        Assert.Equal("C:\\some dir\\file.bltstream", extras.get<string>("BltstreamFilename"));
        Assert.Equal(31, extras.get<int>("RegisterCheckMaxs"));
        Assert.Equal(DeviceType.Argos3dP320, extras.get<DeviceType>("SomeDeviceType"));
        // TcpControlPort is absent, so the given default 7 comes back.
        Assert.Equal(7, extras.get(Extras.Key.TcpControlPort, 7));

        File.AppendAllLines(file, new[] { "UdpDataPort 10003" });
        var e = Assert.Throws<Exception>(() => Extras.parseConfigFile(file));
        Assert.Contains("line 8", e.Message);
        File.WriteAllLines(file, new[] { "NoValueHere" });
        Assert.Throws<Exception>(() => Extras.parseConfigFile(file));
        File.Delete(file);
    }

    [Fact]
    public void NumbersKeepTheirDecimalPointOnACommaDecimalMachine()
    {
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // de-DE writes 1.5 as "1,5"; reading and set must still use the point.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "VerifyOffsetTolerance 1.5" });
            Extras extras = Extras.parseConfigFile(file);
            File.Delete(file);
            Assert.Equal(1.5, extras.get<double>(Extras.Key.VerifyOffsetTolerance));
            extras.set(Extras.Key.VerifyOffsetTolerance, 2.5);
            Assert.Equal(2.5, extras.get<double>(Extras.Key.VerifyOffsetTolerance));
        }
        finally
        {
            // The culture is put back so that later tests on this thread are unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void RegisterConfigurationLoadsAndRegistersAreSetAndReadByFieldNames()
    {
        string msg = LorvedorTofApiHelper.init();
        // init returns an empty string on success, else the message shown by the assert.
        Assert.True(msg == "", msg);

        var conf = LorvedorTofApiHelper.getRegisterConfiguration(DeviceType.Argos3dP320, "calibstatus");
        Assert.Equal(0x21, conf.address);
        // Looking up by address gives the same configuration object as by name.
        Assert.Same(conf, LorvedorTofApiHelper.getRegisterConfiguration(DeviceType.Argos3dP320, 0x21));
        Assert.NotNull(LorvedorTofApiHelper.getRegisterConfiguration(DeviceType.Argos3dP320, "LfuOffset"));
        Assert.Null(LorvedorTofApiHelper.getRegisterConfiguration(DeviceType.Argos3dP320, "NoSuchRegister"));
        Assert.Contains("0x0001: Mode0", LorvedorTofApiHelper.getRegisterNames(DeviceType.TimUp19kS3Eth));

        var reg = new LorvedorRegister(conf);
        reg["Status"] = 200;
        reg["ImgNr"] = 3;
        reg["NoLensCalib"] = 1;
        // Status takes bits 0 to 7, ImgNr starts at bit 8 and NoLensCalib is bit 14: 200 + 768 +
        // 16384 = 17352 = 0x43c8.
        Assert.Equal((ulong)(200 | 3 << 8 | 1 << 14), reg.rawValue);
        // Field names are matched without regard to case; an unknown name reads NaN.
        Assert.Equal(3, reg["imgnr"]);
        Assert.True(double.IsNaN(reg["NoSuchField"]));
        Assert.Throws<ArgumentOutOfRangeException>(() => reg["ImgNr"] = 4);
        // The indexer throws for a value out of range, while set reports it as a status.
        Assert.Equal(Status.InvalidParameter, reg.set("Status", 256));

        var copy = new LorvedorRegister(conf).parse(reg.toString(""));
        Assert.Equal(reg.rawValue, copy.rawValue);
        Assert.Equal("0x43c8", reg.toString("x"));
        // 0x10000 is more than the register holds; "1 2" gives two values for one raw word.
        Assert.Throws<ArgumentOutOfRangeException>(() => copy.parse("0x10000"));
        Assert.Throws<ArgumentException>(() => copy.parse("1 2"));

        // Local registers: signed fields with factors, and no raw access.
        var offset = new LorvedorRegister(LorvedorTofApiHelper.getRegisterConfiguration(DeviceType.Argos3dP320, "LfuOffset"));
        offset.parse(new double[] { 0, 0, 1, 0, -12.5 });
        Assert.Equal(-12.5, offset["LfuOffset [mm]"]);
        Assert.Equal(1, offset["Invert"]);
        Assert.Throws<Exception>(() => offset.parse("0x1"));
    }

    [Fact]
    public void OtpStreamCarriesItsFieldsAndTheCrc16OfThem()
    {
        byte[] otp = LorvedorTofApiHelper.createOtpStream(0xB320, 0x0011223344AB, 0x012345, 150203001, 2);
        Assert.Equal(new byte[] { 0xA5, 0x83, 0x03, 0xB3, 0x20, 0x00, 0x11, 0x22, 0x33, 0x44, 0xAB, 0x01, 0x23, 0x45 }, otp.Take(14));
        Assert.Equal(21 + 4 + 2 + 2, otp.Length);
        int n = otp.Length - 2;
        // The checksum is stored big-endian in the last two bytes and covers all bytes before
        // them.
        Assert.Equal(Crc16Arc(otp, n), (otp[n] << 8) | otp[n + 1]);

        // Byte 2 is 0x03 in the first stream and 0x01 with these arguments.
        Assert.Equal(0x01, LorvedorTofApiHelper.createOtpStream(0xB320, 1, 1, 0, 2)[2]);
    }

    /// <summary>
    /// Shifts right and XORs 0xA001 whenever the bit shifted out was 1, starting from 0 with no
    /// final inversion, over the first count bytes.
    /// </summary>
    static int Crc16Arc(byte[] data, int count)
    {
        int crc = 0;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
