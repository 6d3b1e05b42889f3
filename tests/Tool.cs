using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs a built tool as its users do, from its own output folder beside its stand-ins: the tests'
/// tests/bin/Debug/net10.0 becomes the tool's VerifyAuthenticode/bin/Debug/net10.0.
/// </summary>
internal static class Tool
{
    internal static Process Start(string name, string[] args, params (string Key, string Value)[] environment)
    {
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        string output = Path.GetRelativePath(Path.Combine(root, "tests"), AppContext.BaseDirectory);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(root, name, output, name + ".dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) info.Environment[key] = value;
        return Process.Start(info);
    }

    /// <summary>Ends the tool's standard input and waits for its exit code and output.</summary>
    internal static (int Code, string Output, string Error) Finish(Process process)
    {
        using (process)
        {
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }
    }
}
