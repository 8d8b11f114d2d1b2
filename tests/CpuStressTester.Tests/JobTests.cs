/*
 * Each test runs the built program as a child process with HWMON_PATH pointing at a temporary
 * folder, so Computer.Open finds one coretemp driver with one sensor file, then checks the exit
 * code, the standard output and the elapsed time. Sensor writes the fake hwmon tree, Run starts
 * the process and caps it at 30 seconds, and Dispose removes the folder.
 */
using System.Diagnostics;
using Xunit;

namespace CpuStressTester.Tests;

/// <summary>
/// Each test starts the built program as its own process, as a user runs it, with HWMON_PATH set
/// to a folder laid out like /sys/class/hwmon. One class, so the runs don't compete for the cores.
/// </summary>
public class JobTests : IDisposable
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "CpuStressTester.dll");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _hwmon = Directory.CreateTempSubdirectory("hwmon").FullName;

    public void Dispose() => Directory.Delete(_hwmon, true);

    /// <summary>
    /// The name "coretemp" is in Computer's driver list; the value is in millidegrees, so 52000
    /// reads as 52000 / 1000f = 52.0°C.
    /// </summary>
    private void Sensor(int millidegrees)
    {
        Directory.CreateDirectory(Path.Combine(_hwmon, "hwmon0"));
        File.WriteAllText(Path.Combine(_hwmon, "hwmon0", "name"), "coretemp\n");
        File.WriteAllText(Path.Combine(_hwmon, "hwmon0", "temp1_input"), $"{millidegrees}\n");
    }

    private (int Code, string Output, TimeSpan Time) Run(string fileName, params string[] args)
    {
        // Standard input is redirected, so the child never reads the console of the test host.
        var start = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardInput = true };
        start.Environment["HWMON_PATH"] = _hwmon;
        var clock = Stopwatch.StartNew();
        using var process = Process.Start(start)!;
        // Output is drained asynchronously before waiting, so a full pipe cannot stall the child
        // while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        // On timeout the whole process tree is killed, and the next wait lets it finish exiting so
        // ExitCode can be read.
        if (!process.WaitForExit(30_000))
            process.Kill(true);
        process.WaitForExit();
        return (process.ExitCode, output.Result, clock.Elapsed);
    }

    [Fact]
    public void HelpShowsUsageWithoutRunning()
    {
        var help = Run("dotnet", Program, "--help");
        Assert.Equal(0, help.Code);
        Assert.StartsWith("Usage:", help.Output);
        Assert.DoesNotContain("Starting test", help.Output);

        // An unknown argument still exits with 0 and prints the usage text after the warning.
        var unknown = Run("dotnet", Program, "-x");
        Assert.Equal(0, unknown.Code);
        Assert.StartsWith("Warning: Unknown argument '-x'", unknown.Output);
        Assert.Contains("Usage:", unknown.Output);
    }

    [Fact]
    public void TimedRunEndsAfterDuration()
    {
        Sensor(52000);
        var run = Run("dotnet", Program, "-d", "2");
        Assert.Equal(0, run.Code);
        Assert.Contains("Test duration: 2 seconds", run.Output);
        Assert.Contains("Current CPU temperature: 52.0°C", run.Output);
        Assert.Contains("Maximum temperature: 52.0°C", run.Output);
        Assert.EndsWith("Test completed successfully.\n", run.Output);
        Assert.True(run.Time >= TimeSpan.FromSeconds(2), $"ended after {run.Time}");
    }

    [Fact]
    public void ThresholdStopsRun()
    {
        Sensor(60000);
        // The bad duration falls back to 60 seconds, so exit code 111 and an end under 15 seconds
        // show that the 60°C reading above 50 stopped the run.
        var run = Run("dotnet", Program, "-d", "abc", "-t", "50");
        Assert.Equal(111, run.Code);
        Assert.StartsWith("Warning: Invalid duration value, using default 60 seconds", run.Output);
        Assert.Contains("Test duration: 60 seconds", run.Output);
        Assert.EndsWith("Temperature threshold 50°C was exceeded!\n", run.Output);
        Assert.True(run.Time < TimeSpan.FromSeconds(15), $"ended after {run.Time}");
    }

    [Fact]
    public void SilentRunPrintsLinePerReading()
    {
        Sensor(52000);
        var run = Run("dotnet", Program, "-s", "-d", "2", "-t", "x");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("Warning: Invalid threshold value, threshold disabled\n", run.Output);
        Assert.DoesNotContain("CPU Stress Tester", run.Output);
        // Silent mode drops the banner but still prints one line per reading, so a 2-second run
        // yields at least two.
        string[] readings = run.Output.Split('\n').Where(line => line.StartsWith("Current CPU temperature: 52.0°C")).ToArray();
        Assert.True(readings.Length >= 2, run.Output);
        Assert.EndsWith("Test completed successfully.\n", run.Output);
    }

    [Fact]
    public void QAbortsRun()
    {
        Sensor(52000);
        // script gives the program a terminal; Q is typed into it after 3 s.
        var run = Run("bash", "-c", $"(sleep 3; printf q) | script -qec 'dotnet {Program} -d 60' /dev/null");
        Assert.Equal(1, run.Code);
        int abort = run.Output.IndexOf("Early termination requested...");
        Assert.True(abort > 0, run.Output);
        // Readings show while the run goes on, not only once the key is pressed.
        Assert.InRange(run.Output.IndexOf("Current CPU temperature: 52.0°C"), 0, abort);
        Assert.True(run.Time < TimeSpan.FromSeconds(20), $"ended after {run.Time}");
    }
}
