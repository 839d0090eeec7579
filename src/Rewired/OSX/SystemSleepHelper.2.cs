/*
 * Keeps the Mac from idle-sleeping while controller input keeps arriving. Callers report input
 * with HadInput and call Update regularly, and both use the global stopwatch's elapsed seconds. On
 * macOS 10.7 and later, Update holds a PreventUserIdleDisplaySleep power assertion from the first
 * new input until 30 seconds pass without input, then releases it. On older versions it calls
 * UpdateSystemActivity at most once every 30 seconds while there is new input.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Internal;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

namespace Rewired.OSX {
    public class SystemSleepHelper : IDisposable {

        static StopwatchBase SwtBs { get { return (StopwatchBase)Stopwatch.Global; } }
        const string SpRzStr = "Controller Input";
        /// <summary>
        /// The native return value is compared against this, so a zero return counts as success.
        /// </summary>
        static IntPtr IOPMAssertion_kIOReturnSuccess = IntPtr.Zero;
        static readonly bool isElCap;
        static readonly CFKeyResolver sleepAssertionActivity;
        static readonly CFKeyResolver preventUserIdleDisplaySleep;

        /// <summary>
        /// lstSysActTm is the time of the last reported input. lstCrtSysActTm is when activity was
        /// last reported to the system or the assertion was last released, so any input after it
        /// counts as new.
        /// </summary>
        double lstSysActTm;
        double lstCrtSysActTm;
        bool hadSleepAst;
        uint sysSlpAstId;
        bool disposed;

        static SystemSleepHelper() {
            sleepAssertionActivity = new CFKeyResolver(SpRzStr);

            var os = Environment.OSVersion.Version;
            isElCap = os.Major > 10 || os.Major == 10 && os.Minor >= 7;

            if(isElCap) preventUserIdleDisplaySleep = new CFKeyResolver("PreventUserIdleDisplaySleep");
        }

        [DllImport("/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices", EntryPoint = "UpdateSystemActivity", CallingConvention = CallingConvention.Cdecl)]
        [CustomObfuscation(rename = false)]
        private static extern short UpdateSystemActivity(byte OverallAct);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionRelease", CallingConvention = CallingConvention.Cdecl)]
        [CustomObfuscation(rename = false)]
        private static extern IntPtr IOPMAssertionRelease(uint AssertionID);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionCreateWithDescription", CallingConvention = CallingConvention.Cdecl)]
        [CustomObfuscation(rename = false)]
        private static extern IntPtr IOPMAssertionCreateWithDescription(
            IntPtr AssertionType, IntPtr Name, IntPtr Details, IntPtr HumanReadableReason, IntPtr LocalizationBundlePath, double Timeout, IntPtr TimeoutAction, out uint AssertionID);

        public void HadInput() {
            if(disposed)
                return;

            lstSysActTm = SwtBs.elapsedSeconds;
        }

        public void Update() {
            if(disposed)
                return;

            if(isElCap) UpCmplxOsApiSysAct();
            else UpSimpOsApiSysAct();
        }

        void UpSimpOsApiSysAct() {
            double tmNow = SwtBs.elapsedSeconds;

            // Example: with input at 40 s and the last report at 5 s, an Update at 40 s reports
            // activity and sets the mark to 40; further input must then wait until 70 s.
            if(lstSysActTm > lstCrtSysActTm && tmNow - lstCrtSysActTm >= 30.0d) {
                UpdateSystemActivity(0);
                lstCrtSysActTm = tmNow;
            }
        }

        void UpCmplxOsApiSysAct() {
            if(hadSleepAst) {
                if(SwtBs.elapsedSeconds - lstSysActTm >= 30.0d)
                    SlpAstRel();
            } else {
                if(lstSysActTm > lstCrtSysActTm)
                    SlpAstCrt();
            }
        }

        void SlpAstCrt() {
            if(hadSleepAst)
                return;

            // The assertion ID is kept so SlpAstRel can release it; a failed create leaves
            // hadSleepAst false, so the next Update retries.
            if(IOPMAssertionCreateWithDescription(CFKeyResolver.ToHandle(preventUserIdleDisplaySleep), CFKeyResolver.ToHandle(sleepAssertionActivity), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0.0d, IntPtr.Zero, out sysSlpAstId) == IOPMAssertion_kIOReturnSuccess)
                hadSleepAst = true;
        }

        void SlpAstRel() {
            if(!hadSleepAst)
                return;

            if(IOPMAssertionRelease(sysSlpAstId) == IOPMAssertion_kIOReturnSuccess) {
                hadSleepAst = false;
                // Moving the mark to the release time means only input after this point creates a
                // new assertion.
                lstCrtSysActTm = SwtBs.elapsedSeconds;
                sysSlpAstId = 0;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            if(disposed)
                return;

            // Only an explicit Dispose releases the assertion; the finalizer path just marks the
            // object disposed.
            if(disposing && isElCap)
                SlpAstRel();

            disposed = true;
        }

        ~SystemSleepHelper() {
            Dispose(false);
        }
    }
}
