/*
 * Runs a CPU stress test on one busy task per logical processor for a set time, while a background
 * loop reads CPU temperature sensors through LibreHardwareMonitor. Main parses options into shared
 * static fields, opens the sensor Computer, then starts a key listener, the monitor loop and the
 * workers, which all watch one cancellation token. The monitor keeps the peak reading in _maxTemp
 * and sets _thresholdExceeded, which the workers poll so they stop early. Main then waits for the
 * monitor, closes the Computer and picks the exit code from those flags.
 * InitializeHardwareMonitoring must run before MonitorTemperature, since _computer starts as null.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

class CpuStressTester
{
    /// <summary>
    /// Peak of all temperature readings seen; it starts at 0, so a run with no readable sensor
    /// reports 0.0.
    /// </summary>
    private static float _maxTemp = 0;
    /// <summary>
    /// Cleared by Main's finally block, or by the monitor itself on threshold; the loop checks it
    /// once per pass, so monitoring ends within about a second.
    /// </summary>
    private static bool _monitoringActive = true;
    private static Computer _computer = null!;
    /// <summary>
    /// float.MaxValue means no threshold was given.
    /// </summary>
    private static float _temperatureThreshold = float.MaxValue;
    /// <summary>
    /// Written by the monitor thread, read by every worker and by Main to return 111.
    /// </summary>
    private static bool _thresholdExceeded = false;
    /// <summary>
    /// When silent, the banner is skipped and each reading gets its own line instead of overwriting
    /// one line.
    /// </summary>
    private static bool _silent = false;

    static int Main(string[] args)
    {
        // Load UTF-8 for testing arabic and other languages
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Parsing arguments
        int durationSeconds = 60;
        bool showHelp = false;
        
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--silent":
                case "-s":
                    _silent = true;
                    break;
                case "-d":
                case "--duration":
                    // The ++i consumes the next argument even when parsing fails, so "-d abc"
                    // warns, skips "abc" and keeps 60. A zero or negative duration makes the
                    // workers' loop end at once.
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int duration))
                    {
                        durationSeconds = duration;
                    }
                    else
                    {
                        Console.WriteLine("Warning: Invalid duration value, using default 60 seconds");
                    }
                    break;
                case "-t":
                case "--threshold":
                    // On failure the threshold stays float.MaxValue, which leaves it off.
                    if (i + 1 < args.Length && float.TryParse(args[++i], out float threshold))
                    {
                        _temperatureThreshold = threshold;
                    }
                    else
                    {
                        Console.WriteLine("Warning: Invalid threshold value, threshold disabled");
                    }
                    break;
                case "-h":
                case "--help":
                    showHelp = true;
                    break;
                // Any unknown token forces help, and help returns 0 before monitoring starts, even
                // if other options were valid.
                default:
                    Console.WriteLine($"Warning: Unknown argument '{args[i]}'");
                    showHelp = true;
                    break;
            }
        }

        if (showHelp)
        {
            PrintHelp();
            return 0;
        }

        if (!_silent)
        {
            Console.WriteLine("CPU Stress Tester with Temperature Monitoring");
            Console.WriteLine("===========================================");
            Console.WriteLine($"Test duration: {durationSeconds} seconds");
        }
        
        if (_temperatureThreshold < float.MaxValue)
        {
            if (!_silent)
                Console.WriteLine($"Temperature threshold: {_temperatureThreshold}°C");
        }
        
        InitializeHardwareMonitoring();

        if (!_silent)
        {
            Console.WriteLine("\nStarting test...");
            Console.WriteLine("Press 'Q' to abort test early.");
        }
        
        CancellationTokenSource cts = new CancellationTokenSource();
        var token = cts.Token;

        Task.Run(() =>
        {
            // ReadKey blocks a pool thread until a key arrives. Keys other than Q are skipped, so
            // Q aborts the run at any time.
            while (!token.IsCancellationRequested)
                if (Console.ReadKey(true).Key == ConsoleKey.Q)
                {
                    Console.WriteLine("\nEarly termination requested...");
                    // The cancel is seen by the monitor loop, by every worker loop and by WaitAll.
                    cts.Cancel();
                }
        });
        
        Task monitorTask = Task.Run(() => MonitorTemperature(token));
        
        try
        {
            // Environment.ProcessorCount gives one worker per logical processor.
            RunMultiCoreStressTest(durationSeconds, Environment.ProcessorCount, token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Test aborted by user.");
        }
        finally
        {
            // Stops the monitor when the workers end by time. Waiting before Close keeps the
            // monitor from reading sensors on a closed Computer.
            _monitoringActive = false;
            monitorTask.Wait();
            _computer.Close();
        }
        
        Console.WriteLine($"\nMaximum temperature: {_maxTemp:0.0}°C");
        
        // The threshold is checked before cancellation, so a run that hit it returns 111 even if Q
        // was also pressed.
        if (_thresholdExceeded)
        {
            Console.WriteLine($"Temperature threshold {_temperatureThreshold}°C was exceeded!");
            return 111; // Code for abnormal termination
        }
        
        if (token.IsCancellationRequested)
            return 1; // Code for a run aborted by the user
        
        Console.WriteLine("Test completed successfully.");
        return 0; // Code for successful termination
    }
    
    static void PrintHelp()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  CpuStressTester.exe [options]");
        Console.WriteLine("\nOptions:");
        Console.WriteLine("  -s, --silent              Silent mode");
        Console.WriteLine("  -d, --duration <seconds>  Test duration (default: 60)");
        Console.WriteLine("  -t, --threshold <temp>    Temperature threshold (°C) to abort test");
        Console.WriteLine("  -h, --help                Show this help");
        Console.WriteLine("\nExample:");
        Console.WriteLine("  stress_test.exe -d 120 -t 85");
    }
    
    static void InitializeHardwareMonitoring()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = false,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = false,
            IsControllerEnabled = false,
            IsNetworkEnabled = false,
            IsStorageEnabled = false
        };
        _computer.Open();
    }
    
    /// <summary>
    /// Every temperature sensor of the CPU hardware counts, not one chosen sensor. The printed Max
    /// is the peak before the current reading is folded in.
    /// </summary>
    static void MonitorTemperature(CancellationToken token)
    {
        while (_monitoringActive && !token.IsCancellationRequested)
        {
            foreach (var hardware in _computer.Hardware)
            {
                // Update refreshes the sensor values before they are read.
                hardware.Update();
                foreach (var sensor in hardware.Sensors)
                {
                    if (sensor.SensorType == SensorType.Temperature)
                    {
                        if (sensor.Value.HasValue)
                        {
                            string message = $"Current CPU temperature: {sensor.Value.Value:0.0}°C, " +
                                            $"Max: {_maxTemp:0.0}°C";
                            
                            if (!_silent)
                            {
                                Console.Write("\r");
                                Console.Write(message);
                            }
                            else
                            {
                                Console.WriteLine(message);
                            }
                            
                            if (sensor.Value.Value > _maxTemp)
                            {
                                _maxTemp = sensor.Value.Value;
                            }
                            
                            // Checking the threshold
                            if (_maxTemp >= _temperatureThreshold)
                            {
                                _thresholdExceeded = true;
                                _monitoringActive = false;
                                return; // Completing the monitoring stream
                            }
                        }
                    }
                }
            }
            // Sets the polling interval; a threshold hit can be seen up to about a second after it
            // happens.
            Thread.Sleep(1000);
        }
    }
    
    static void RunMultiCoreStressTest(int durationSeconds, int threadCount, CancellationToken token)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        var tasks = new Task[threadCount];
        
        for (int i = 0; i < threadCount; i++)
        {
            // The token passed to Task.Run means a task that has not started when Q is pressed is
            // cancelled without running.
            tasks[i] = Task.Run(() =>
            {
                // The time limit is only checked between batches of 1,000,000 iterations, so the
                // run can go slightly past durationSeconds.
                while (!token.IsCancellationRequested && stopwatch.Elapsed.TotalSeconds < durationSeconds && !_thresholdExceeded)
                {
                    // Heavy computationally intensive task
                    for (int j = 0; j < 1000000; j++)
                    {
                        // The result is discarded; the arithmetic exists only to load the core.
                        double result = Math.Sqrt(Math.Pow(j, 5));
                        
                        // Checking the completion and threshold
                        if (token.IsCancellationRequested || _thresholdExceeded)
                            break;
                    }
                }
            }, token);
        }
        
        // A Q press throws OperationCanceledException here, even when the workers end before
        // WaitAll sees the cancel, and Main reports it as a user abort. Reaching the threshold
        // ends the workers without cancelling, so that path returns normally.
        Task.WaitAll(tasks, token);
        token.ThrowIfCancellationRequested();
        stopwatch.Stop();
    }
}
