/*
 * Holds a Windows power request that keeps both the system and the display awake, reachable
 * through one lazily created shared instance. EnableConstantDisplayAndPower(true) creates the
 * request handle and sets both request types, and EnableConstantDisplayAndPower(false) clears them
 * and closes the handle. The _enabled flag links the two calls, so repeating the same argument
 * does nothing. Exceptions are logged rather than thrown.
 */
using System;
using System.Runtime.InteropServices;//included this to get access to structs
using CoffeeShare.Common;

namespace SylaNia.DataLayer
{
    internal class PowerManager
    {

        /// <summary>
        /// Kept as a field because PowerCreateRequest receives it by reference.
        /// </summary>
        private POWER_REQUEST_CONTEXT _PowerRequestContext;
        /// <summary>
        /// Handle returned by PowerCreateRequest; it is only used while _enabled is true.
        /// </summary>
        private IntPtr _PowerRequest;

        /// <summary>
        /// Version and flag values for the context; only the simple-string flag is used here.
        /// </summary>
        private const int POWER_REQUEST_CONTEXT_VERSION = 0;
        private const int POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x00000001;
        private const int POWER_REQUEST_CONTEXT_DETAILED_STRING = 0x00000002;

        private static PowerManager _instance;

        /// <summary>
        /// True between a completed enable and the next disable; it makes repeated enables or
        /// disables no-ops, so only one handle is open at a time.
        /// </summary>
        private bool _enabled = false;



        private PowerManager()
        {

        }

        public static PowerManager Instance
        {
            get
            {
                // Created on first access and returned on every later access.
                if (_instance == null)
                {
                    _instance = new PowerManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// For example, calling true, true, false creates one request, skips the second call, then
        /// clears and closes it.
        /// </summary>
        public void EnableConstantDisplayAndPower(bool enableConstantDisplayAndPower)
        {
            try
            {
                if (enableConstantDisplayAndPower)
                {
                    if (_enabled)
                        return;
                    _PowerRequestContext.Version = PowerManager.POWER_REQUEST_CONTEXT_VERSION;
                    _PowerRequestContext.Flags = PowerManager.POWER_REQUEST_CONTEXT_SIMPLE_STRING;
                    _PowerRequestContext.SimpleReasonString = "Continuous for fileshare";
                    _PowerRequest = PowerManager.PowerCreateRequest(ref _PowerRequestContext);
                    PowerManager.PowerSetRequest(_PowerRequest, PowerManager.PowerRequestType.PowerRequestSystemRequired);
                    PowerManager.PowerSetRequest(_PowerRequest, PowerManager.PowerRequestType.PowerRequestDisplayRequired);
                    // Set only after all three calls have returned, so an exception before this
                    // point leaves the flag false and the next enable tries again.
                    _enabled = true;
                }
                else
                {
                    if (!_enabled)
                        return;
                    PowerManager.PowerClearRequest(_PowerRequest, PowerManager.PowerRequestType.PowerRequestSystemRequired);
                    PowerManager.PowerClearRequest(_PowerRequest, PowerManager.PowerRequestType.PowerRequestDisplayRequired);
                    // The handle is closed only after both request types are cleared; the field
                    // keeps its old value until the next enable overwrites it.
                    PowerManager.CloseHandle(_PowerRequest);
                    _enabled = false;
                }
            }
            catch (Exception exc)
            {
                // Only the exception message is logged; the caller is not told that the call
                // failed.
                Logger.Instance.Error(@"PowerManager:EnableConstantDisplayAndPower", exc.Message);
            }

        }

        /// <summary>
        /// Sequential Unicode layout, so the reason string is passed to the Win32 call as a pointer
        /// to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;
        }

        /// <summary>
        /// Detailed-reason form of the context; EnableConstantDisplayAndPower does not use it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT_DETAILED
        {
            public uint Version;
            public uint Flags;
            public PowerRequestContextDetailedInformation DetailedInformation;
        }

        public struct PowerRequestContextDetailedInformation
        {
            public IntPtr LocalizedReasonModule;

            public uint LocalizedReasonId;

            public uint ReasonStringCount;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string[] ReasonStrings;
        }

        /// <summary>
        /// The values must match the Win32 request types: display is 0, system is 1 and away mode
        /// is 2.
        /// </summary>
        private enum PowerRequestType
        {
            PowerRequestDisplayRequired = 0,
            PowerRequestSystemRequired,
            PowerRequestAwayModeRequired,
            PowerRequestMaximum
        }

        [DllImport("kernel32.dll", ExactSpelling = true,
            CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int CloseHandle(IntPtr hObject);


        [DllImport("kernel32.dll", EntryPoint = "PowerCreateRequest")]
        static extern IntPtr PowerCreateRequest(ref POWER_REQUEST_CONTEXT Context);


        [DllImport("kernel32.dll", EntryPoint = "PowerSetRequest")]
        static extern bool PowerSetRequest(IntPtr PowerRequestHandle,
           PowerRequestType RequestType);


        [DllImport("kernel32.dll", EntryPoint = "PowerClearRequest")]
        static extern bool PowerClearRequest(IntPtr PowerRequestHandle,
           PowerRequestType RequestType);
    }
}
