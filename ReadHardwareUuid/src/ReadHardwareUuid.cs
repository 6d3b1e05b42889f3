/*
 * Reads the firmware's raw SMBIOS table through a Windows call, checks its header and structure
 * chain, and takes the 16-byte identifier from the type 1 structure. Main picks the output by
 * argument, Read fetches the buffer for Parse, and any failure ends in one error line and exit
 * code 1.
 */
using System;
using System.Runtime.InteropServices;

public static class ReadHardwareUuid
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[] buffer, uint size);

    public static string Parse(byte[] raw)
    {
        // The 4-byte field at offset 4 must equal the data length after the 8-byte header, so a
        // 1000-byte buffer needs 992 there.
        if (raw == null || raw.Length < 8 || raw.Length > 4 * 1024 * 1024
            || BitConverter.ToUInt32(raw, 4) != raw.Length - 8) throw new Exception();
        // Bytes 1 and 2 hold the major and minor version, and anything below 2.6 is refused.
        if (raw[1] < 2 || (raw[1] == 2 && raw[2] < 6)) throw new Exception();
        int offset = 8; string value = null; bool reachedEof = false;
        while (offset < raw.Length)
        {
            if (raw.Length - offset < 4) throw new Exception();
            // Each structure starts with its type and formatted length, and its string area
            // follows the formatted part.
            int type = raw[offset], length = raw[offset + 1];
            if (length < 4 || length > raw.Length - offset) throw new Exception();
            if (type == 1)
            {
                // A second type 1 structure, or one too short to hold 16 bytes at offset 8, is
                // refused.
                if (value != null || length < 24) throw new Exception();
                byte[] bytes = new byte[16]; Array.Copy(raw, offset + 8, bytes, 0, 16);
                bool zero = true, ff = true; foreach (byte b in bytes) { zero &= b == 0; ff &= b == 255; }
                // An identifier of all zero bytes or all 0xFF bytes counts as unset and is
                // rejected.
                if (zero || ff) throw new Exception();
                value = new Guid(bytes).ToString("D").ToUpperInvariant(); Array.Clear(bytes, 0, 16);
            }
            int stringStart = offset + length;
            // The string area ends at the first pair of zero bytes, and a missing pair throws.
            int end = stringStart; while (end + 1 < raw.Length && (raw[end] != 0 || raw[end + 1] != 0)) end++;
            if (end + 1 >= raw.Length) throw new Exception();
            offset = end + 2;
            // Type 127 ends the table, and only zero padding may follow it.
            if (type == 127) { reachedEof = true; break; }
        }
        if (value == null || !reachedEof) throw new Exception();
        while (offset < raw.Length) { if (raw[offset] != 0) throw new Exception(); offset++; }
        return value;
    }

    private static string Read()
    {
        // With a null buffer and size zero, the call returns the size the table needs.
        uint size = GetSystemFirmwareTable(0x52534D42u, 0, null, 0);
        if (size < 8 || size > 4 * 1024 * 1024) throw new Exception();
        byte[] raw = new byte[size];
        // The second call must fill exactly that size, and the buffer is wiped whether or not
        // parsing succeeds.
        try { if (GetSystemFirmwareTable(0x52534D42u, 0, raw, size) != size) throw new Exception(); return Parse(raw); }
        finally { Array.Clear(raw, 0, raw.Length); }
    }

    public static int Main(string[] args)
    {
        // No arguments or --probe only reports readability, --uuid prints the value without a
        // newline, and anything else fails.
        bool probe = args.Length == 0 || (args.Length == 1 && args[0] == "--probe");
        try
        {
            if (!probe && (args.Length != 1 || args[0] != "--uuid")) throw new Exception();
            string uuid = Read();
            if (probe) Console.WriteLine("HARDWARE_UUID_READABLE: PASS. Native Windows SMBIOS read works without WMI. No Windows settings were changed.");
            else Console.Out.Write(uuid);
            // The pause runs only when the tool is started without arguments.
            if (args.Length == 0) { Console.WriteLine("Press Enter to close."); Console.ReadLine(); }
            return 0;
        }
        catch
        {
            Console.Error.WriteLine("DEVICE_FIRMWARE_UUID_UNAVAILABLE. No Windows settings were changed.");
            if (args.Length == 0) { Console.WriteLine("Press Enter to close."); Console.ReadLine(); }
            return 1;
        }
    }
}
