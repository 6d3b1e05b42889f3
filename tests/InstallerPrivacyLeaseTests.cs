/*
 * Runs the lease tool as separate processes to check three things: a holder reports its lease as
 * one JSON line, a second holder is refused while the first runs, and closing the holder's input
 * frees the lease.
 */
using System.IO;
using System.Text.Json;
using Xunit;

public class InstallerPrivacyLeaseTests
{
    [Fact]
    public void HoldsTheLeaseUntilInputEnds()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // Directory names containing a quote and a backslash mean the paths read back from the
        // JSON only match if the tool escapes both characters.
        string data = Path.Combine(root, "data \"quoted\""), config = Path.Combine(root, "config \\ slash");
        var first = Tool.Start("InstallerPrivacyLease", new[] { "--hold" }, ("XDG_DATA_HOME", data), ("XDG_CONFIG_HOME", config));
        // ReadLine blocks until the holder prints its status line, so the asserts below run while
        // the lease is held.
        using (JsonDocument line = JsonDocument.Parse(first.StandardOutput.ReadLine()))
        {
            Assert.Equal("held", line.RootElement.GetProperty("status").GetString());
            Assert.Equal(first.Id, line.RootElement.GetProperty("processId").GetInt32());
            Assert.Equal(data, Path.GetDirectoryName(line.RootElement.GetProperty("backupRoot").GetString()));
            Assert.Equal(config, Path.GetDirectoryName(line.RootElement.GetProperty("workspaceRoot").GetString()));
        }
        // This second holder starts with the test's inherited environment, not the temporary
        // folders, and still gets exit 10 and the busy marker on standard error.
        var (busy, _, error) = Tool.Finish(Tool.Start("InstallerPrivacyLease", new[] { "--hold" }));
        Assert.Equal((10, "INSTALLER_PRIVACY_LEASE_BUSY\n"), (busy, error));
        // Finish closes the first holder's input, which ends its hold with exit 0; the fresh hold
        // that follows then succeeds.
        Assert.Equal(0, Tool.Finish(first).Code);
        Assert.Equal(0, Tool.Finish(Tool.Start("InstallerPrivacyLease", new[] { "--hold" })).Code);
    }

    [Theory]
    [InlineData("--release", 14, "INSTALLER_PRIVACY_LEASE_ARGUMENTS\n")]
    [InlineData("--hold", 11, "INSTALLER_PRIVACY_LEASE_UNAVAILABLE\n")]
    public void RefusesWithItsMarker(string argument, int code, string marker)
    {
        // With HOME and both XDG variables empty, --hold must exit 11; --release is refused as an
        // argument with 14; in both cases nothing reaches standard output.
        var (exit, output, error) = Tool.Finish(Tool.Start("InstallerPrivacyLease", new[] { argument }, ("HOME", ""), ("XDG_DATA_HOME", ""), ("XDG_CONFIG_HOME", "")));
        Assert.Equal((code, "", marker), (exit, output, error));
    }
}
