// Stand-in for LibreHardwareMonitorLib, reading the CPU's Linux hwmon sensor files.
// Only the members that CpuStressTester calls are here. The folder searched is the environment
// variable HWMON_PATH, default /sys/class/hwmon.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType
    {
        Temperature
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        // Names that CPU temperature drivers give in an hwmon folder's name file.
        private static readonly string[] CpuDrivers = { "coretemp", "k10temp", "zenpower", "cpu_thermal" };

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HWMON_PATH") ?? "/sys/class/hwmon";
            if (!IsCpuEnabled || !Directory.Exists(root))
                return;
            foreach (string folder in Directory.GetDirectories(root, "hwmon*").Order())
            {
                string nameFile = Path.Combine(folder, "name");
                if (File.Exists(nameFile) && CpuDrivers.Contains(File.ReadAllText(nameFile).Trim()))
                    Hardware.Add(new HwmonCpu(folder));
            }
        }

        public void Close()
        {
            Hardware.Clear();
        }
    }

    /// <summary>One hwmon folder of a CPU driver; each tempK_input file in it is one sensor.</summary>
    internal class HwmonCpu : IHardware
    {
        public HwmonCpu(string folder)
        {
            Sensors = Directory.GetFiles(folder, "temp*_input").Order()
                .Select(file => new HwmonTemperature(file)).ToArray();
        }

        public ISensor[] Sensors { get; }

        public void Update()
        {
            foreach (HwmonTemperature sensor in Sensors)
                sensor.Read();
        }
    }

    internal class HwmonTemperature : ISensor
    {
        private readonly string _file;

        public HwmonTemperature(string file)
        {
            _file = file;
        }

        public SensorType SensorType => SensorType.Temperature;

        public float? Value { get; private set; }

        /// <summary>Reads the file anew; it holds millidegrees Celsius. No reading leaves Value null.</summary>
        public void Read()
        {
            try
            {
                Value = int.TryParse(File.ReadAllText(_file).Trim(), out int milli) ? milli / 1000f : null;
            }
            catch (IOException)
            {
                Value = null;
            }
        }
    }
}
