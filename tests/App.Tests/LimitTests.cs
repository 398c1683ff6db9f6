/*
 * Tests the four licence limits by calling StartLimits directly with hand-built settings and usage
 * state. It then polls the shared session for the counts and status each limit reports. Each test
 * uses its own marker type, so its stored usage state, kept under that type's GUID, stays apart
 * from that of other tests.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class LimitTests
    {
        private class DaysMarker { }
        private class DateMarker { }
        private class UsesMarker { }
        private class CounterMarker { }

        private static readonly LicenseRuntime.RuntimeSession Session = LicenseRuntime.RuntimeSession.GetInstance();

        /// <summary>
        /// Polls every 20 ms for up to 10 seconds, then checks once more so that a timeout fails
        /// the test.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            Assert.True(condition());
        }

        private static void Start(HardwareIdentifier.LicenseInfo license, UsageState state, Type type)
        {
            Session.Status = LicenseRuntime.LicenseStatus.Unknown;
            // The licence bytes are empty and no SupportUrl is set, so no heartbeat starts.
            HardwareIdentifier.StartLimits(license, state, type, HardwareIdentifier.EmptyBuffer);
        }

        [Fact]
        public void DaysAreCountedAcrossCalendarDaysAndNotWhenTheClockGoesBack()
        {
            // MaxDaysOffline is the day limit, here 3.
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo { AllowClockRollback = true, MaxDaysOffline = 3 };

            Session.DaysUsed = -1;
            // The last counted day lies ahead, as after the clock went back, so the count stays at
            // 1.
            Start(license, new UsageState { MaxSeats = 1, ExpiryDate = DateTime.Today.AddDays(5) }, typeof(DaysMarker));
            WaitFor(() => Session.DaysUsed == 1);

            Session.DaysUsed = -1;
            // Two days have passed since the last count: 1 + 2 = 3, which equals the limit and is
            // not refused.
            Start(license, new UsageState { MaxSeats = 1, ExpiryDate = DateTime.Today.AddDays(-2) }, typeof(DaysMarker));
            WaitFor(() => Session.DaysUsed == 3);
            Thread.Sleep(200);
            Assert.Equal(LicenseRuntime.LicenseStatus.Unknown, Session.GetStatus());

            // Three days have passed: 1 + 3 = 4, past the limit of 3.
            Start(license, new UsageState { MaxSeats = 1, ExpiryDate = DateTime.Today.AddDays(-3) }, typeof(DaysMarker));
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.ClassNotRegClass);
            Assert.Equal(4, Session.DaysUsed);
        }

        [Fact]
        public void TheExpiryDateIsReachedOnItsDayAndStaysReachedWhenTheClockGoesBack()
        {
            // With CheckDebugger set, the test expects a reached date to show as DebuggerDetected.
            // Here the date is tomorrow.
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo { FlagSetting29 = true, CheckDebugger = true, DateSetting30 = DateTime.Today.AddDays(1) };
            Start(license, new UsageState(), typeof(DateMarker));
            Thread.Sleep(300);
            Assert.Equal(LicenseRuntime.LicenseStatus.Unknown, Session.GetStatus());

            // A later time was already seen: the clock has been set back since.
            Start(license, new UsageState { IssueDate = DateTime.Today.AddDays(2) }, typeof(DateMarker));
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.DebuggerDetected);

            // The first task still ticks with its own licence, so this one gets another.
            Start(new HardwareIdentifier.LicenseInfo { FlagSetting29 = true, CheckDebugger = true, DateSetting30 = DateTime.Today }, new UsageState(), typeof(DateMarker));
            // An expiry date of today already counts as reached.
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.DebuggerDetected);
        }

        [Fact]
        public void UsesAreCountedAndPersistedSoTheNextRunReachesTheLimit()
        {
            UsageState before = new UsageState();
            // Earlier runs may have stored uses, so the limit is set relative to the count read
            // back.
            HardwareIdentifier.PersistLicense(ref before, typeof(UsesMarker), false, null);
            // CacheMinutes is the use limit: the stored uses plus 2.
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo { AutoRenew = true, CacheMinutes = before.LicenseTier + 2 };

            Start(license, before, typeof(UsesMarker));
            WaitFor(() => Session.UsageCount == before.LicenseTier + 1);
            UsageState persisted = new UsageState();
            // The tick holds SyncRoot until it has persisted.
            lock (HardwareIdentifier.SyncRoot)
            HardwareIdentifier.PersistLicense(ref persisted, typeof(UsesMarker), false, null);
            Assert.Equal(before.LicenseTier + 1, persisted.LicenseTier);
            Assert.Equal(LicenseRuntime.LicenseStatus.Unknown, Session.GetStatus());

            // The second start counts one more use, which brings the count to the stored uses plus
            // 2, the limit.
            Start(license, persisted, typeof(UsesMarker));
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.UsageLimitReached);
        }

        [Fact]
        public void RunMinutesUpEnforceAtOnceOrWhenEveryStartedLimitIsReached()
        {
            // Run minutes up, and a use limit that is not reached yet.
            HardwareIdentifier.LicenseInfo license = new HardwareIdentifier.LicenseInfo { EnforceStrict = true, ConnectTimeout = 0, AutoRenew = true, CacheMinutes = int.MaxValue, AllowFeature01 = true };
            // -1 marks that nothing has been reported yet, so the wait sees the uses tick.
            Session.UsageCount = -1;
            // ConnectTimeout 0 fires the run-minutes check at once. With AllowFeature01 set and
            // the use limit unreached, nothing is refused.
            Start(license, new UsageState(), typeof(CounterMarker));
            WaitFor(() => Session.UsageCount > 0);
            Thread.Sleep(300);
            Assert.Equal(LicenseRuntime.LicenseStatus.Unknown, Session.GetStatus());

            license.CacheMinutes = 1;
            Start(license, new UsageState(), typeof(CounterMarker));
            // With a limit of 1, the first use reaches it. Both limits fire close together, so the
            // test accepts either status.
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.UsageLimitReached || Session.GetStatus() == LicenseRuntime.LicenseStatus.ClassNotRegClass);

            // With no AllowFeature01 and no other limit, run minutes that are up refuse at once.
            Start(new HardwareIdentifier.LicenseInfo { EnforceStrict = true, ConnectTimeout = 0 }, new UsageState(), typeof(CounterMarker));
            WaitFor(() => Session.GetStatus() == LicenseRuntime.LicenseStatus.ClassNotRegClass);
        }
    }
}
