/*
 * Claims a named mutex for the session, prints one JSON line with this process's id and two folder
 * paths, then blocks reading standard input until it ends, so the lock lasts as long as the parent
 * keeps the stream open. Main drives the whole run: Folder resolves and checks each path, and
 * Quote turns it into a JSON string. Exit code 0 follows end of input, 10 means busy, 14 means
 * wrong arguments and 11 means any other failure, and each error code comes with a marker line on
 * standard error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class InstallerPrivacyLease
{
    private const string MutexName = @"Local\TELVENIADeskInstaller105";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateMutexW(IntPtr attributes, [MarshalAs(UnmanagedType.Bool)] bool initialOwner, string name);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern void SetLastError(uint error);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetFolderPathW(
        IntPtr owner,
        int folder,
        IntPtr token,
        uint flags,
        StringBuilder path);

    /// <summary>
    /// Returns the shell folder joined with suffix as a full path; a nonzero result, an empty
    /// buffer or an unrooted path throws, which Main turns into exit code 11.
    /// </summary>
    private static string Folder(int folder, string suffix)
    {
        var builder = new StringBuilder(260);
        if (SHGetFolderPathW(IntPtr.Zero, folder, IntPtr.Zero, 0, builder) != 0
            || builder.Length == 0
            || !Path.IsPathRooted(builder.ToString()))
        {
            throw new IOException();
        }

        return Path.GetFullPath(Path.Combine(builder.ToString(), suffix));
    }

    private static string Quote(string value)
    {
        var result = new StringBuilder("\"");
        for (var index = 0; index < value.Length; index += 1)
        {
            var character = value[index];
            if (character == '\\' || character == '"')
            {
                result.Append('\\').Append(character);
            }
            else if (character < ' ')
            {
                result.Append("\\u").Append(((int) character).ToString("x4"));
            }
            else if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    throw new IOException();
                }

                // The index += 1 inside the call skips the low half, so the loop does not visit it
                // again.
                result.Append(character).Append(value[index += 1]);
            }
            else if (char.IsLowSurrogate(character))
            {
                throw new IOException();
            }
            else
            {
                result.Append(character);
            }
        }

        return result.Append('"').ToString();
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "--hold")
        {
            Console.Error.WriteLine("INSTALLER_PRIVACY_LEASE_ARGUMENTS");
            return 14;
        }

        var mutex = IntPtr.Zero;
        try
        {
            // No byte order mark, so the first output bytes are the JSON; invalid characters throw
            // instead of being replaced.
            Console.OutputEncoding = new UTF8Encoding(false, true);
            // Cleared first so the error read next reflects only CreateMutexW.
            SetLastError(0);
            mutex = CreateMutexW(IntPtr.Zero, false, MutexName);
            var mutexError = Marshal.GetLastWin32Error();
            // CreateMutexW still returns a handle when the named mutex already exists, so this
            // check comes before the zero check, and the finally block closes that handle.
            if (mutexError == 183)
            {
                Console.Error.WriteLine("INSTALLER_PRIVACY_LEASE_BUSY");
                return 10;
            }
            if (mutex == IntPtr.Zero)
            {
                throw new IOException();
            }

            var backupRoot = Folder(0x001c, "TELVENIADesk-Installer-Backups");
            var workspaceRoot = Folder(0x001a, "clearbill-desktop");
            Console.WriteLine(
                "{\"version\":1,\"status\":\"held\",\"processId\":" + GetCurrentProcessId()
                + ",\"backupRoot\":" + Quote(backupRoot)
                + ",\"workspaceRoot\":" + Quote(workspaceRoot) + "}");
            // Flushed so the parent can read the line before the read loop blocks.
            Console.Out.Flush();

            var buffer = new byte[4096];
            using (var input = Console.OpenStandardInput())
            {
                // Read returns 0 only at end of stream; the data is discarded and the buffer wiped
                // on each pass.
                while (input.Read(buffer, 0, buffer.Length) > 0)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
            Array.Clear(buffer, 0, buffer.Length);
            return 0;
        }
        catch
        {
            Console.Error.WriteLine("INSTALLER_PRIVACY_LEASE_UNAVAILABLE");
            return 11;
        }
        finally
        {
            // Closing the handle releases the claim on every exit path.
            if (mutex != IntPtr.Zero)
            {
                CloseHandle(mutex);
            }
        }
    }
}
