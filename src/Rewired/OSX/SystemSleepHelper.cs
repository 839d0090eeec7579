/*
 * Keeps a Mac from idling into sleep while controller input keeps arriving. Callers report input
 * with HadInput and call Update periodically. Update chooses a method once, by OS version in the
 * static constructor: on 10.7 and later it holds a power assertion while input is recent, and on
 * earlier versions it sends an activity report at most every 30 seconds. Both paths compare the
 * same timestamps, lastInputTime and lastActivityTime, taken from a shared global stopwatch.
 */
using System.Runtime.InteropServices;
using System;
using System.Runtime.CompilerServices;

namespace Rewired.OSX {
    
    public class SystemSleepHelper : IDisposable {
        const uint AssertionLevelOff = 0u;
        const uint AssertionLevelOn = 255u;
        private static readonly CfString assertionName;
        private enum PowerLevel : byte {
            
            Level0 = 0,
            
            Level1 = 1,
            
            Level2 = 2,
            
            Level3 = 3,
            
            Level4 = 4,
        }
        
        [CustomObfuscation(rename=false)]
        [DllImport("/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices", 
            EntryPoint="UpdateSystemActivity", 
            CallingConvention=CallingConvention.Cdecl)]
        private static extern short UpdateSystemActivity(byte OverallAct);

        /// <summary>
        /// The IOKit assertion calls return zero on success, so results are compared against this
        /// zero pointer.
        /// </summary>
        static nint returnSuccess = System.IntPtr.Zero;

        [CustomObfuscation(rename = false)]
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit",
            EntryPoint = "IOPMAssertionRelease",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint IOPMAssertionRelease(uint AssertionID);

        [CustomObfuscation(rename = false)]
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit",
            EntryPoint = "IOPMAssertionCreateWithDescription",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern nint IOPMAssertionCreateWithDescription(nint AssertionType, nint Name, nint Details, nint HumanReadableReason, nint LocalizationBundlePath, double Timeout, nint TimeoutAction, out uint AssertionID);

        private static readonly CfString assertionType;

        private static readonly global::System.Boolean useAssertions;

        /// <summary>
        /// Version check examples: 10.6 gives activity reports; 10.7, 10.15 and 11.0 give
        /// assertions. The assertion type string is created only when assertions are used.
        /// </summary>
        static SystemSleepHelper() {
            SystemSleepHelper.assertionName = new global::CfString("Controller Input");
            global::System.Version version = System.Environment.OSVersion.Version;
            SystemSleepHelper.useAssertions = version.Major > 10 || (version.Major == 10 && version.Minor >= 7);
            if (SystemSleepHelper.useAssertions) {
                SystemSleepHelper.assertionType = new global::CfString("PreventUserIdleDisplaySleep");
            }
        }

        /// <summary>
        /// Stopwatch seconds of the latest HadInput call.
        /// </summary>
        private System.Double lastInputTime;

        /// <summary>
        /// Time of the last activity report or, on the assertion path, of the last successful
        /// release.
        /// </summary>
        private System.Double lastActivityTime;

        private System.Boolean assertionActive;

        private System.UInt32 assertionId;

        private System.Boolean disposed;

        /// <summary>
        /// Only records the time; nothing reaches the OS until the next Update.
        /// </summary>
        public void HadInput() {
            if (disposed) {
                return;
            }
            lastInputTime = ((Rewired.Utils.Classes.Utility.StopwatchBase)Rewired.Utils.Classes.Utility.Stopwatch.Global).elapsedSeconds;
        }

        /// <summary>
        /// After Dispose this does nothing, so it is safe to keep calling from a loop.
        /// </summary>
        public void Update() {
            if (disposed) {
                return;
            }
            if (useAssertions) {
                UpdateWithAssertions();
                return;
            }
            UpdateWithActivityReports();
        }

        private void UpdateWithActivityReports() {
            System.Double now = ((Rewired.Utils.Classes.Utility.StopwatchBase)Rewired.Utils.Classes.Utility.Stopwatch.Global).elapsedSeconds;
            // Example: last report at 0, input at 12, Update at 31 gives a report at 31; with no
            // input after 31, no further reports are sent.
            if (lastInputTime > lastActivityTime && now - lastActivityTime >= 30d) {
                UpdateSystemActivity(0);
                lastActivityTime = now;
            }
        }
        
        private void UpdateWithAssertions() {
            if (assertionActive) {
                // Releases once 30 seconds pass with no input, then returns so the assertion is
                // not recreated in the same Update.
                if (((Rewired.Utils.Classes.Utility.StopwatchBase)Rewired.Utils.Classes.Utility.Stopwatch.Global).elapsedSeconds - lastInputTime >= 30d) {
                    ReleaseAssertion();
                    return;
                }
            }
            // Because a release sets lastActivityTime, only input that arrives after the release
            // creates a new assertion; for example, input at 5 creates one, it is released at 35,
            // and input at 40 creates another.
            if (lastInputTime > lastActivityTime) {
                CreateAssertion();
            }
        }

        private void CreateAssertion() {
            if (assertionActive) {
                return;
            }
            // A zero timeout with no timeout action means the assertion lasts until
            // ReleaseAssertion runs.
            System.IntPtr retval = IOPMAssertionCreateWithDescription((nint)SystemSleepHelper.assertionType, (nint)SystemSleepHelper.assertionName, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0d, System.IntPtr.Zero, out assertionId);
            // On failure assertionActive stays false and lastInputTime stays ahead of
            // lastActivityTime, so the next Update tries again.
            if (retval == returnSuccess) {
                assertionActive = true;
            }
        }

        private void ReleaseAssertion() {
            if (!assertionActive) {
                return;
            }
            System.IntPtr retval = IOPMAssertionRelease(assertionId);
            // A failed release keeps the assertion marked active, so it is retried on later
            // Updates.
            if (retval == returnSuccess) {
                assertionActive = false;
                lastActivityTime = ((Rewired.Utils.Classes.Utility.StopwatchBase)Rewired.Utils.Classes.Utility.Stopwatch.Global).elapsedSeconds;
                assertionId = 0u;
            }
        }

        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }
            // The finalizer path passes false and so makes no native release call; only an
            // explicit Dispose releases a held assertion.
            if (disposing && useAssertions) {
                ReleaseAssertion();
            }
            disposed = true;
        }

        ~SystemSleepHelper() {
            Dispose(false);
        }
    }
}
