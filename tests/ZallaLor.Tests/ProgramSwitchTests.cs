/*
 * Runs ZallaLor.exe from the test output folder as its own process with start switches. It checks
 * the exit code, the combined output and, for --check, the JSON report the program writes.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZallaLor.Tests;

/// <summary>The start switches, run as a user runs them: ZallaLor.exe in its own process.</summary>
public sealed class ProgramSwitchTests
{
    internal static (int Code, string Output) RunProgram(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZallaLor.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        // Standard output is read to its end before standard error, and WaitForExit then makes
        // ExitCode available.
        var output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        return (proc.ExitCode, output);
    }

    [Fact]
    public void CheckWritesAPassingReport()
    {
        var outDir = Path.Combine(Path.GetTempPath(), "zallalor-check-" + Guid.NewGuid().ToString("N"));
        var (code, output) = RunProgram("--check", outDir);
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "zallalor-check.json")));
        // The report is parsed before the exit code is checked, and a failure message carries both
        // the program output and the report.
        Assert.True(code == 0, output + report.RootElement);
        Assert.Equal(3, report.RootElement.GetProperty("passed").GetInt32());
        Assert.Equal(0, report.RootElement.GetProperty("failed").GetInt32());
    }

    [Fact]
    public void SmokeUiBuildsTheMainWindow()
    {
        var (code, output) = RunProgram("--smoke-ui");
        Assert.Equal(0, code);
        Assert.Contains("ZALLALOR_UI_SMOKE_OK", output);
    }
}
