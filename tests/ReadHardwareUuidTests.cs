/*
 * Builds SMBIOS tables in memory and on disk to test ReadHardwareUuid. The tool reads a
 * Linux-style folder named by SMBIOS_TABLES_DIR, while Parse takes a RawSMBIOSData buffer and must
 * throw on any malformed table. UUID bytes 1 to 16 come back with the first three groups
 * byte-reversed, as 04030201-0605-0807, and the last eight bytes in order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ReadHardwareUuidTests
{
    private static readonly byte[] Uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    /// <summary>
    /// End-of-table structure: type 127, length 4, a zero handle, then the two zero bytes that end
    /// its empty string set.
    /// </summary>
    private static readonly byte[] End = { 127, 4, 0, 0, 0, 0 };

    /// <summary>
    /// Type 1 structure with formatted length 27: an eight-byte header and string indexes, the UUID
    /// at offset 8, three more bytes, then two zero bytes for an empty string set, 29 bytes in all.
    /// </summary>
    private static byte[] Type1(byte[] uuid) => new byte[] { 1, 27, 0, 0, 0, 0, 0, 0 }.Concat(uuid).Concat(new byte[5]).ToArray();

    /// <summary>A RawSMBIOSData buffer of version 2.minor holding the given structures.</summary>
    private static byte[] Raw(byte minor, params byte[][] structures)
    {
        byte[] table = structures.SelectMany(s => s).ToArray();
        // The header holds a zero calling-method byte, major version 2, the given minor and a zero
        // revision, then the table length as a 32-bit integer; one Type1 plus End gives 29 + 6 =
        // 35.
        return new byte[] { 0, 2, minor, 0 }.Concat(BitConverter.GetBytes(table.Length)).Concat(table).ToArray();
    }

    /// <summary>A folder laid out as Linux exposes SMBIOS: a 64-bit entry point of version 3.2 and the table.</summary>
    private static string Tables()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // After the five-byte anchor come a zero checksum, the length 24 and version 3.2; fourteen
        // zero bytes then fill the entry point out to 24 bytes.
        File.WriteAllBytes(Path.Combine(folder, "smbios_entry_point"), "_SM3_"u8.ToArray().Concat(new byte[] { 0, 24, 3, 2, 0 }).Concat(new byte[14]).ToArray());
        // The DMI file is the bare table, without the RawSMBIOSData header that Parse expects.
        File.WriteAllBytes(Path.Combine(folder, "DMI"), Type1(Uuid).Concat(End).ToArray());
        return folder;
    }

    [Fact]
    public void PrintsTheUuid()
    {
        var (code, output, _) = Tool.Finish(Tool.Start("ReadHardwareUuid", new[] { "--uuid" }, ("SMBIOS_TABLES_DIR", Tables())));
        Assert.Equal((0, "04030201-0605-0807-090A-0B0C0D0E0F10"), (code, output));
    }

    [Fact]
    public void ProbesTheUuid()
    {
        var (code, output, _) = Tool.Finish(Tool.Start("ReadHardwareUuid", new[] { "--probe" }, ("SMBIOS_TABLES_DIR", Tables())));
        Assert.Equal(0, code);
        Assert.StartsWith("HARDWARE_UUID_READABLE: PASS.", output);
    }

    [Fact]
    public void FailsWithoutTables()
    {
        // A folder that does not exist must make the tool exit 1 with the unavailable marker on
        // standard error.
        var (code, _, error) = Tool.Finish(Tool.Start("ReadHardwareUuid", new[] { "--uuid" }, ("SMBIOS_TABLES_DIR", "/nonexistent")));
        Assert.Equal(1, code);
        Assert.StartsWith("DEVICE_FIRMWARE_UUID_UNAVAILABLE.", error);
    }

    [Theory]
    [InlineData("version")]
    [InlineData("length")]
    [InlineData("second")]
    [InlineData("zero")]
    [InlineData("ff")]
    [InlineData("unended")]
    [InlineData("padding")]
    public void ParseRefusesAMalformedTable(string fault)
    {
        // Baseline: a version 2.6 table with two zero padding bytes after the end structure
        // parses. Each case below therefore differs from an accepted table in one way.
        Assert.Equal("04030201-0605-0807-090A-0B0C0D0E0F10", ReadHardwareUuid.Parse(Raw(6, Type1(Uuid), End, new byte[2])));
        byte[] raw = fault switch
        {
            "version" => Raw(5, Type1(Uuid), End),
            "second" => Raw(6, Type1(Uuid), Type1(Uuid), End),
            "zero" => Raw(6, Type1(new byte[16]), End),
            "ff" => Raw(6, Type1(Enumerable.Repeat((byte)255, 16).ToArray()), End),
            "unended" => Raw(6, Type1(Uuid)),
            "padding" => Raw(6, Type1(Uuid), End, new byte[] { 0, 1 }),
            _ => Raw(6, Type1(Uuid), End),
        };
        // On a little-endian machine this lowers the declared length from 35 to 34, one byte short
        // of the table that follows.
        if (fault == "length") raw[4]--;
        // Every case must throw: version 2.5, a second type 1 structure, an all-zero or all-0xFF
        // UUID, no end structure, nonzero bytes after it, or a short length.
        Assert.ThrowsAny<Exception>(() => ReadHardwareUuid.Parse(raw));
    }
}
