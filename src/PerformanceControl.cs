// The performance-control model: the CPU's power limits per platform and mode, set through Intel XTU.
using System;
using Intel.Xtu;
using Microsoft.Win32;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.PerformanceControl;

namespace MIRIVO.Cross.PerformanceControl
{
    public enum PerformanceMode { Balanced, Performance, Silent }
}

namespace MIRIVO.Bg.PerformanceControl.Model
{
    /// <summary>
    /// Holds one platform's limit table and the current mode, and writes a PL1/PL2 pair through
    /// XtuService on Start, Suspend, Stop, ResetParameters and a mode change made while running.
    /// </summary>
    public abstract class PowerControlBase
    {
        private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MIRIVO\PerformanceControl";
        private readonly int[] _defaultLimits;
        private readonly int[,] _modeLimits;
        /// <summary>
        /// Balanced, the enum's zero value, until InitSettings or SetPerformanceMode sets it.
        /// </summary>
        private PerformanceMode _mode;
        /// <summary>
        /// Decides only whether SetPerformanceMode applies a new mode at once; while it is false
        /// the mode is saved and waits for ResetParameters.
        /// </summary>
        private bool _running;

        /// <param name="defaultLimits">PL1, PL2 in watts when not tuning.</param>
        /// <param name="modeLimits">A row per PerformanceMode: PL1, PL2, then PL1, PL2 with an NVIDIA GPU.</param>
        protected PowerControlBase(int[] defaultLimits, int[,] modeLimits)
        {
            _defaultLimits = defaultLimits;
            _modeLimits = modeLimits;
        }

        public Platform Platform { get; private set; }
        public bool IsNvidiaGraphic { get; set; }
        public bool IsIntelXtuInit { get; private set; }

        /// <summary>
        /// A missing key or value, a value that is not a string, or a name that does not parse
        /// falls back to Balanced; the name is parsed case-sensitively, matching what
        /// SetPerformanceMode writes.
        /// </summary>
        public PerformanceMode GetPerformaceModeFromSInstance() =>
            Enum.TryParse(Registry.GetValue(SettingsKey, "Mode", null) as string, out PerformanceMode mode) ? mode : PerformanceMode.Balanced;

        public void InitSettings(Platform platform, PerformanceMode mode)
        {
            Platform = platform;
            _mode = mode;
        }

        public void InitCpuInfoFunctions() => IsIntelXtuInit = XtuService.Initialize();

        /// <summary>
        /// Runs XTU initialisation only if it has not yet succeeded, sets the control running, then
        /// writes the current mode's limits.
        /// </summary>
        public void Start()
        {
            if (!IsIntelXtuInit)
            {
                InitCpuInfoFunctions();
            }
            Resume();
            ResetParameters();
        }

        public void Suspend()
        {
            _running = false;
            XtuService.SetPowerLimits(_defaultLimits[0], _defaultLimits[1]);
        }

        public void Resume() => _running = true;

        public void ResetParameters()
        {
            // Columns 0–1 apply without an NVIDIA GPU and 2–3 with one. For example, AlderLake in
            // Silent with NVIDIA reads row 2, columns 2 and 3, which gives 20 W and 40 W.
            int column = IsNvidiaGraphic ? 2 : 0;
            XtuService.SetPowerLimits(_modeLimits[(int)_mode, column], _modeLimits[(int)_mode, column + 1]);
        }

        public void SetPerformanceMode(string value)
        {
            // Case is ignored, so "silent" is accepted; IsDefined rejects numeric strings such as
            // "5", which parse but name no mode. When it throws, neither the mode nor the registry
            // changes.
            if (!Enum.TryParse(value, true, out PerformanceMode mode) || !Enum.IsDefined(typeof(PerformanceMode), mode))
            {
                throw new ArgumentException($"Unknown performance mode '{value}'");
            }
            _mode = mode;
            // Saved before anything is applied, so GetPerformaceModeFromSInstance returns it even
            // while the control is suspended.
            Registry.SetValue(SettingsKey, "Mode", mode.ToString());
            if (_running)
            {
                ResetParameters();
            }
        }

        public void Stop() => Suspend();
    }

    /// <summary>
    /// Rows follow the PerformanceMode order: Balanced, Performance, Silent.
    /// </summary>
    public class TigerLakePowerControl : PowerControlBase
    {
        public TigerLakePowerControl() : base(new[] { 28, 64 }, new[,] { { 35, 64, 30, 60 }, { 45, 90, 40, 80 }, { 15, 30, 15, 28 } }) { }
    }

    public class AlderLakePowerControl : PowerControlBase
    {
        public AlderLakePowerControl() : base(new[] { 45, 115 }, new[,] { { 55, 115, 45, 100 }, { 65, 135, 55, 115 }, { 25, 45, 20, 40 } }) { }
    }

    public static class PowerControlFactory
    {
        /// <summary>
        /// Unknown, and any other value, throws NotSupportedException instead of returning null.
        /// </summary>
        public static PowerControlBase Get(Platform platform)
        {
            switch (platform)
            {
                case Platform.TigerLake:
                    return new TigerLakePowerControl();
                case Platform.AlderLake:
                    return new AlderLakePowerControl();
                default:
                    throw new NotSupportedException($"No power control for platform {platform}");
            }
        }
    }
}
