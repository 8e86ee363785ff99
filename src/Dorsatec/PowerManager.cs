using System.Runtime.InteropServices;

namespace Dorsatec
{
    /// <summary>
    /// Status flag indicates if AC power is connected or not.
    /// </summary>
    public enum ACLineStatus : byte
    {

        Offline = 0,
        Online = 1,
        BackUp = 2,
        Unknown = 255
    }

    public enum RadioLineQuality
    {
        RadioOff = 0,
        NotAssociated = 1,
        Poor = 2,
        Fair = 3,
        Good = 4,
        Exelent = 5
    }

    /// <summary>
    /// Contains information about the power status of the system.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS_EX2
    {
        /// <summary>
        /// AC power status. This member can be one of the following values: 
        /// 0 - offline, 1 - online, or 255 - unknown status.
        /// </summary>
        public ACLineStatus ACLineStatus;

        /// <summary>
        /// Battery charge status. This member can be a combination of the 
        /// following values: 1(high), 2(low), 4(critical), 8(charging), or 
        /// 128(no battery). If no battery is present, the value of this memeber 
        /// is 128. If the status is unknown, the flag is 255.
        /// </summary>
        public byte BatteryFlag;

        /// <summary>
        /// Percentage of full battery charge remaining. This member can be a 
        /// value in the range 0 to 100, or 255 if status is unknown.
        /// </summary>
        public byte BatteryLifePercent;

        /// <summary>
        /// Reserved; set to zero.
        /// </summary>
        public byte Reserved1;

        /// <summary>
        /// Number of seconds of battery life remaining, or 0xFFFFFFFF if 
        /// remaining seconds are unknown.
        /// </summary>
        public uint BatteryLifeTime;

        /// <summary>
        /// Number of seconds of battery life when at full charge, or 
        /// 0xFFFFFFFF if full lifetime is unknown.
        /// </summary>
        public uint BatteryFullLifeTime;

        /// <summary>
        /// Reserved; set to zero.
        /// </summary>
        public byte Reserved2;

        /// <summary>
        /// Backup battery charge status. 
        /// </summary>
        public byte BackupBatteryFlag;

        /// <summary>
        /// Percentage of full backup battery charge remaining. This member can 
        /// be a value in the range 0 to 100, or 255 if status is unknown.        
        /// </summary>
        public byte BackupBatteryLifePercent;

        /// <summary>
        /// Reserved; set to zero.
        /// </summary>
        public byte Reserved3;

        /// <summary>
        /// Number of seconds of backup battery life remaining, or 
        /// 0xFFFFFFFF if remaining seconds are unknown.
        /// </summary>
        public uint BackupBatteryLifeTime;

        /// <summary>
        /// Number of seconds of backup battery life when at full charge, or 
        /// 0xFFFFFFFF if full lifetime is unknown.
        /// </summary>
        public uint BackupBatteryFullLifeTime;

        /// <summary>
        /// Backup battery voltage in milivolts
        /// </summary>
        public uint BatteryVoltage;

        /// <summary>
        /// Backup battery current in milliamps
        /// </summary>
        public uint BatteryCurrent;

        /// <summary>
        /// Average Backup battery current draw over BatteryAverageInterval
        /// in milliamps
        /// </summary>
        public uint BatteryAverageCurrent;

        /// <summary>
        /// Interval (in milliseconds) over which the BatteryAverageCurrent
        /// is computed.
        /// </summary>
        public uint BatteryAverageInterval;

        /// <summary>
        /// Total charge consumed from the battery, in milli-amp-hours
        /// since the utility was last reset.
        /// </summary>
        public uint BatterymAHourConsumed;

        /// <summary>
        /// Backup battery temperature in 0.1 degrees Kelvin. Will be
        /// 0xFFFFFFFF if temperature is unavailable or unknown.
        /// </summary>
        public uint BatteryTemperature;

        /// <summary>
        /// Backup Battery voltage in milivolts
        /// </summary>
        public uint BackupBatteryVoltage;

        public byte BatteryChemistry;
    }
}
