/*
 * Timer callbacks that enforce licence limits while the program runs. Each task keeps the licence
 * settings, a usage state and the licensed type, and on each tick checks its limit under SyncRoot.
 * Changed usage is written back through PersistLicense. Once an execution counter reaches its
 * threshold, a task sets a session status, releases the lock for the current usage mode, may show
 * a message, and may end the process with exit code 1. ReminderCallback ends the process later if
 * the message path has not already done so.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Services;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Management;
using Microsoft.Win32;

using System.ServiceModel;
using Timer = System.Threading.Timer;
using Form = System.Windows.Forms.Form;

namespace Licensing
{
    internal partial class HardwareIdentifier : LicenseProvider
    {
        private partial class ExpiryWatcher
        {
            /// <summary>
            /// Runs the expiry enforcement for ExpiryWatcher. CheckTimer is disposed first so this
            /// callback runs only once; the empty catch covers a timer that is already disposed or
            /// was never set.
            /// </summary>
            internal void OnTimerTick(object state)
            {
                try
                {
                    CheckTimer.Dispose();
                }
                catch
                {
                }

                // IsRunning ensures this watcher adds to FailureCount only once, even if the
                // method runs again.
                if (IsRunning == false)
                {
                    Counters.FailureCount++;
                    IsRunning = true;
                }

                try
                {
                    // With AllowFeature01 set, enforcement waits until FailureCount reaches
                    // PendingCount (for example, PendingCount 2 needs two recorded failures).
                    // Without it, any recorded failure is enough.
                    if (License.AllowFeature01 && Counters.PendingCount <= Counters.FailureCount
                      || License.AllowFeature01 == false && Counters.FailureCount > 0)
                    {
                        // The status is DebuggerDetected when the licence asks for CheckDebugger,
                        // and ClassNotRegClass otherwise.
                        if (License != null && License.CheckDebugger)
                            LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.DebuggerDetected);
                        else
                            LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.ClassNotRegClass);

                        // Releases the lock that matches the session's usage mode. HDD releases
                        // the local lock and ExternalAssembly releases the external lock, both
                        // using the session's current lock handle.
                        if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD)
                            LicenseRuntime.RuntimeSession.GetInstance().ReleaseLocalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());
                        if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly)
                            LicenseRuntime.RuntimeSession.GetInstance().ReleaseExternalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());

                        if (License.AllowFeature09)
                        {
                            if (License.AllowFeature04)
                            {
                                // Before the message, a reminder timer is armed: its first tick
                                // comes after ValidationState milliseconds and it repeats every 30
                                // seconds. ReminderCallback then ends the process even if the
                                // message is still open.
                                if (IsValid)
                                    ReminderCallback.ReminderTimer = new Timer(new ReminderCallback().OnReminderTick, null, ValidationState, 30000);
                                try
                                {
                                    EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                }
                                catch
                                {
                                }
                            }

                            var message = License.TextSetting66;
                            ShowMessage(message);
                        }
                        // With AllowFeature04 the process is ended with exit code 1. Without it,
                        // only the status change and lock release take effect.
                        if (License.AllowFeature04)
                        {
                            try
                            {
                                TerminateProcess(GetCurrentProcess(), 1);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Дата последней проверки
        /// </summary>
        private class DayCountTask
        {
            /// <summary>
            /// Holds the current day-count task so it can be found and released. ReleaseDayTask
            /// sets it back to null.
            /// </summary>
            internal static DayCountTask ActiveDayTask;
            internal Timer DayTimer;
            private LicenseInfo settings;
            /// <summary>
            /// Execution counter for this check; its FailureCount and PendingCount decide when
            /// enforcement starts.
            /// </summary>
            internal ExecutionCounter DayCounter;
            private UsageState state;
            private Type licensedType;
            private byte[] PrimaryBlob=new byte[0];private byte[] SecondaryBlob=new byte[0];
            /// <summary>
            /// Ensures this instance adds to DayCounter.FailureCount only once.
            /// </summary>
            private bool countIncremented;

            public DayCountTask(LicenseInfo license, UsageState moopsi, Type type, byte[] bc, byte[] destiny)
            {
                settings = license;
                state = moopsi;
                licensedType = type;
                PrimaryBlob = bc;
                SecondaryBlob = destiny;
            }

            /// <summary>
            /// Stops future day checks by disposing DayTimer, if one was set, and clears
            /// ActiveDayTask.
            /// </summary>
            public void ReleaseDayTask()
            {
                if (DayTimer != null)
                {
                    DayTimer.Dispose();
                }
                ActiveDayTask = null;
            }

            /// <summary>
            /// Counts days of use, using state.ExpiryDate as the date of the last count and
            /// state.MaxSeats as the running total.
            /// </summary>
            internal void OnDayCheckTick(object x)
            {
                lock (SyncRoot)
                {
                    var x2 = state.MaxSeats;
                    // The last count is stored as a midnight date, so .Days gives whole days since
                    // then. For example, two days and ten hours later gives 2.
                    var timespanDays = Math.Abs(DateTime.Now.Subtract(state.ExpiryDate).Days);
                    // True whenever at least one whole day lies between now and the stored date,
                    // in either direction.
                    if (x2 != state.MaxSeats + timespanDays)
                    {
                       
                        // Days are added only when the clock has moved forward. If the clock is
                        // earlier than the stored date, no days are added, but the stored date is
                        // still reset to today.
                        if (DateTime.Now.CompareTo(state.ExpiryDate) > 0)
                        {
                            state.MaxSeats += timespanDays;
                        }

                        // Keeps only the date part, so later ticks on the same day produce a
                        // difference of 0 and skip this block.
                        var dateNow = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                        state.ExpiryDate = dateNow;

                        LicenseRuntime.RuntimeSession.GetInstance().ReportDaysUsed(state.MaxSeats);
                        // Reports the new total to the session and persists it, so the count
                        // survives a restart.
                        HardwareIdentifier.PersistLicense(ref state, licensedType, true, null);
                    }

                    // Enforcement applies once the days used exceed MaxDaysOffline. Equal to the
                    // limit still passes.
                    if (state.MaxSeats > settings.MaxDaysOffline)
                    {
                        if (countIncremented == false)
                        {
                            DayCounter.FailureCount++;
                            countIncremented = true;
                        }
                        if (settings.AllowFeature01 && DayCounter.PendingCount <= DayCounter.FailureCount
                          || settings.AllowFeature01 == false && DayCounter.FailureCount > 0)
                        {
                            try
                            {
                                if (settings != null && settings.CheckDebugger)
                                    LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.DebuggerDetected);
                                else
                                    LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.ClassNotRegClass);

                                if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD)
                                    LicenseRuntime.RuntimeSession.GetInstance().ReleaseLocalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());
                                if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly)
                                    LicenseRuntime.RuntimeSession.GetInstance().ReleaseExternalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());

                                // Stops this timer so enforcement does not repeat on later ticks.
                                DayTimer.Dispose();

                                if (settings.AllowFeature06)
                                {
                                    // Remaining days are clamped at zero. For example,
                                    // MaxDaysOffline 30 and 33 days used gives -3, which becomes
                                    // 0.
                                    var day = settings.MaxDaysOffline - state.MaxSeats;
                                    if (day < 0)
                                        day = 0;
                                    // The message placeholders are filled with days used, the day
                                    // limit and days remaining.
                                    var sa = settings.ExpiredMessage;
                                    sa = sa.Replace(LicenseConstants.SpareKey15, state.MaxSeats.ToString());
                                    sa = sa.Replace(LicenseConstants.SpareKey18, settings.MaxDaysOffline.ToString());
                                    sa = sa.Replace(LicenseConstants.SpareKey16, day.ToString());

                                    if (settings.AllowFeature04)
                                    {
                                        if (IsValid)
                                            ReminderCallback.ReminderTimer = new Timer(new ReminderCallback().OnReminderTick, null, ValidationState, 30000);
                                        try
                                        {
                                            EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch
                                        {
                                        }
                                    }


                                    ShowMessage(sa);
                                }
                                if (settings.AllowFeature04)
                                {
                                    try
                                    {
                                        TerminateProcess(GetCurrentProcess(), 1);
                                    }
                                    catch
                                    {
                                    }
                                    // Leaves the method if TerminateProcess returned, which skips
                                    // any further work inside the lock.
                                    return;
                                }


                            }
                            catch
                            {
                            }
                        }
                    }

                }//lock
            }
        }

        /// <summary>
        /// Дата последней проверки
        /// </summary>
        private class DateCheckTask 
        {
            /// <summary>
            /// Holds the current date-check task; ReleaseCheckTask clears it.
            /// </summary>
            internal static DateCheckTask ActiveTask;

            internal Timer DateCheckTimer; 
            internal ExecutionCounter CheckCounter;
            private LicenseInfo settings;
            private UsageState state;
            private Type licensedType;
            private byte[] PrimaryBuffer=new byte[0];private byte[] SecondaryBuffer=new byte[0];
            /// <summary>
            /// Ensures this instance adds to CheckCounter.FailureCount only once.
            /// </summary>
            private bool countIncremented;
            /// <summary>
            /// Stops future date checks by disposing DateCheckTimer, if one was set, and clears
            /// ActiveTask.
            /// </summary>
            public void ReleaseCheckTask()
            {
                if (DateCheckTimer != null)
                {
                    DateCheckTimer.Dispose();
                }
                ActiveTask = null;
            }

            public DateCheckTask(LicenseInfo license, UsageState moopsi, Type type, byte[] bc, byte[] destiny)
            {
                settings = license;
                state = moopsi;
                licensedType = type;
                PrimaryBuffer = bc;
                SecondaryBuffer = destiny;
            }

            /// <summary>
            /// Compares the latest time seen against the cutoff in DateSetting30. The parameter
            /// hides the field, so the field is reached as this.state.
            /// </summary>
            internal void CheckDateAndNotify(object state)
            {
                lock (SyncRoot)
                {
                    // IssueDate only moves forward. If it stands at day 10 and the clock is set
                    // back to day 5, it stays at day 10, so moving the clock back does not undo
                    // progress toward the cutoff.
                    if (DateTime.Compare( DateTime.Now, this.state.IssueDate)>=0)
                    {
                        this.state.IssueDate = DateTime.Now;
                        // Each forward move is persisted right away, so the highest time seen is
                        // kept across runs.
                        HardwareIdentifier.PersistLicense(ref this.state, licensedType, true, null);
                    }
                    // Enforcement applies once the recorded time reaches or passes the cutoff.
                    if (this.state.IssueDate >= settings.DateSetting30)
                    {
                        if (countIncremented == false)
                        {
                            CheckCounter.FailureCount++;
                            countIncremented = true;
                        }
                        // Same threshold rule as the other tasks: wait for PendingCount failures
                        // when AllowFeature01 is set, otherwise act on the first failure.
                        if (settings.AllowFeature01 && CheckCounter.PendingCount <= CheckCounter.FailureCount
                          || settings.AllowFeature01 == false && CheckCounter.FailureCount > 0)
                        {
                            try
                            {
                                if (settings != null && settings.CheckDebugger)
                                    LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.DebuggerDetected);
                                else
                                    LicenseRuntime.RuntimeSession.GetInstance().SetStatus(LicenseRuntime.LicenseStatus.ClassNotRegClass);

                                if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD)
                                    LicenseRuntime.RuntimeSession.GetInstance().ReleaseLocalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());
                                if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly)
                                    LicenseRuntime.RuntimeSession.GetInstance().ReleaseExternalLock(LicenseRuntime.RuntimeSession.GetInstance().GetLockHandle());
                                // Stops this timer so the date check is not enforced again on
                                // later ticks.
                                DateCheckTimer.Dispose();
                                if (settings.AllowFeature07)
                                {
                                    // The message is filled with the cutoff date and the current
                                    // time.
                                    var sa = settings.TextSetting57;
                                    sa = sa.Replace(LicenseConstants.SpareKey19, settings.DateSetting30.ToString());
                                    sa = sa.Replace(LicenseConstants.SpareKey20, DateTime.Now.ToString());

                                    if (settings.AllowFeature04)
                                    {
                                        if (IsValid)
                                            ReminderCallback.ReminderTimer = new Timer(new ReminderCallback().OnReminderTick, null, ValidationState, 30000);
                                        try
                                        {
                                            EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch
                                        {
                                        }
                                    }


                                    ShowMessage(sa);
                                }
                                if (settings.AllowFeature04)
                                {
                                    try
                                    {
                                        TerminateProcess(GetCurrentProcess(), 1);
                                    }
                                    catch
                                    {
                                    }
                                    // Leaves the method if TerminateProcess returned.
                                    return;
                                }


                            }
                            catch
                            {
                            }
                        }
                    }

                }//lock
            }
        }

        /// <summary>
        /// Delayed fallback termination, armed before an expiry message is shown.
        /// </summary>
        private class ReminderCallback
        {
            internal static Timer ReminderTimer;
            internal void OnReminderTick(object x)
            {
                // Disposes the shared timer first so the 30-second repeat does not fire again.
                ReminderTimer.Dispose();

                try
                {
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }

        private partial class TimerHolder
        {
            /// <summary>
            /// Holds the current TimerHolder; ReleaseTimerHolder disposes its timer and clears this
            /// reference.
            /// </summary>
            internal static TimerHolder ActiveTimerHolder;
            internal Timer CheckTimer;
            private LicenseInfo settings;
            private UsageState state;
            internal ExecutionCounter Counter;
            /// <summary>
            /// Flag that the counter has already been incremented, so Counter.FailureCount is
            /// raised at most once per instance.
            /// </summary>
            private bool countIncremented;
            private Type licensedType;

            public void ReleaseTimerHolder()
            {
                if (CheckTimer != null)
                {
                    CheckTimer.Dispose();
                }
                ActiveTimerHolder = null;
            }

            private byte[] PrimaryPayload = new byte[0];
            private byte[] SecondaryPayload = new byte[0];

            /// <summary>
            /// Stores the settings, usage state, licensed type and the two byte arrays. Nothing is
            /// checked here; the timer and counter are assigned separately.
            /// </summary>
            public TimerHolder(LicenseInfo license, UsageState moopsi, Type type, byte[] bc, byte[] destiny)
            {
                settings = license;
                state = moopsi;
                licensedType = type;
                PrimaryPayload = bc;
                SecondaryPayload = destiny;
            }
        }
    }
}
