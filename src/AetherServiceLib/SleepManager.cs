/*
 * Stops the Windows machine from sleeping on its own by holding a kernel32 power request of the
 * system-required kind, and lets it sleep again by clearing that request. One static handle,
 * guarded by one lock, records whether a request is held. DisableAutoSleep creates and sets the
 * request, and EnableAutoSleep clears it and zeroes the handle. Both return 0 on success and -1
 * otherwise, so a second call of the same kind in a row returns -1.
 */
using System;
using System.Net.Sockets;
using System.Timers;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Runtime.InteropServices;
using System.ServiceModel.Description;




namespace AetherServiceLib
{
	public class SleepManager
	{

        /// <summary>
        /// Handle from PowerCreateRequest, or IntPtr.Zero when no request is held; it is read and
        /// written only under obj_lock.
        /// </summary>
        private static IntPtr wpcPowerRequest = IntPtr.Zero;
        private static object obj_lock = new object();
        /// <summary>
        /// Passed by reference to PowerCreateRequest; with Flags set to the simple-string flag, the
        /// reason text is marshalled as a wide-character string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;
        }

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

        const int POWER_REQUEST_CONTEXT_VERSION = 0;
        const int POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x1;
        const int POWER_REQUEST_CONTEXT_DETAILED_STRING = 0x2;
        private enum PowerRequestType
        {
            PowerRequestDisplayRequired,
            PowerRequestSystemRequired,
            PowerRequestAwayModeRequired,
            PowerRequestMaximum
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr PowerCreateRequest(ref POWER_REQUEST_CONTEXT Context);

        [DllImport("kernel32.dll")]
        private static extern bool PowerSetRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

        [DllImport("kernel32.dll")]
        private static extern bool PowerClearRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);


        public static int EnableAutoSleep()
		{


            lock (obj_lock)
			{
                if (wpcPowerRequest != IntPtr.Zero)
                {
                    // The handle is zeroed even when PowerClearRequest fails, so a later
                    // DisableAutoSleep always creates a fresh request.
                    bool b = PowerClearRequest(wpcPowerRequest, PowerRequestType.PowerRequestSystemRequired);

                    wpcPowerRequest = IntPtr.Zero;

                    if (b)
                    {
                        return 0;
                    }
                }
				
			}

            return -1;
		}

		public static int DisableAutoSleep()
		{
			lock(obj_lock)
			{
                // When a request is already held, nothing new is created and the call returns -1,
                // although the machine stays awake.
                if (wpcPowerRequest == IntPtr.Zero)
                {
                    POWER_REQUEST_CONTEXT pwc;

                    pwc.Version = POWER_REQUEST_CONTEXT_VERSION;
                    pwc.Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING;
                    pwc.SimpleReasonString = "PocketCloud need computer to be awake for remote connections.";

                    wpcPowerRequest = PowerCreateRequest(ref pwc);

                    // If PowerSetRequest fails, the handle is kept and the method returns -1, but
                    // a later EnableAutoSleep still clears it.
                    if (wpcPowerRequest != IntPtr.Zero)
                    {
                        if (PowerSetRequest(wpcPowerRequest, PowerRequestType.PowerRequestSystemRequired))
                        {
                            return 0;
                        }
                    }
                }
		
	

			}

            return -1;
		}
		
		
	}


}
