using System.Runtime.InteropServices;

namespace Dorsatec
{
    /// <summary>
    /// Gets the status of the device.
    /// </summary>
    public static class PowerStatus
    {

        /// <summary>
        /// Performs the actual native call.
        /// </summary>
        /// <param name="pSystemPowerStatusEx2">A SYSTEM_POWER_STATUS_EX2 object to populate</param>
        /// <param name="dwLen">The length of the SYSTEM_POWER_STATUS_EX2 structure.</param>
        /// <param name="fUpdate">true = if true, triggers flush of power status structure, false = use cached structure</param>
        /// <returns>
        /// The function returns the number of bytes copied into the buffer or 0 if it fails.
        /// </returns>
        [DllImport("coredll.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int GetSystemPowerStatusEx2(ref SYSTEM_POWER_STATUS_EX2 pSystemPowerStatusEx2, [ In] [MarshalAs(UnmanagedType.U4)] int dwLen, [ In] [MarshalAs(UnmanagedType.Bool)] bool fUpdate);

        /// <summary>
        /// Just a wrapper around the P/Invoke for the sake of aesthetics
        /// </summary>
        /// <param name="systemPowerStatusEx2">A SYSTEM_POWER_STATUS_EX2 object for which the method will attempt to populate.</param>
        /// <returns>true if successful, otherwise false.</returns>
        internal static bool GetStatus(ref SYSTEM_POWER_STATUS_EX2 systemPowerStatusEx2)
        {
            try
            {
                return (GetSystemPowerStatusEx2(ref systemPowerStatusEx2, Marshal.SizeOf(systemPowerStatusEx2), true) == Marshal.SizeOf(systemPowerStatusEx2));
            }
            catch
            {
                return false;
            }

        }
    }
}
