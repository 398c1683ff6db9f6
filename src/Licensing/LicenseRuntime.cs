using System;

namespace Licensing
{
	/// <summary>
	/// This process's licence state, handed on to the program's own user (HDD) or to the program
	/// that loaded this assembly (ExternalAssembly).
	/// </summary>
	internal class LicenseRuntime
	{
		internal enum LicenseStatus
		{
			Unknown,
			Licensed,
			NotLicensed,
			Expired,
			DebuggerDetected,
			ClassNotRegClass,
			UsageLimitReached,
			UsageLimitReachedLocked
		}

		internal enum UsageMode
		{
			HDD,
			ExternalAssembly
		}

		internal class RuntimeSession
		{
			private static readonly RuntimeSession Instance = new RuntimeSession();

			/// <summary>
			/// Set while a check is under way; cleared when it ends.
			/// </summary>
			internal static bool BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM;

			internal volatile LicenseStatus Status;

			internal bool SuppressNotifications;

			internal int DaysUsed;

			internal int UsageCount;

			/// <summary>
			/// The licence that the check granted, held until a limit frees it.
			/// </summary>
			internal object LockHandle;

			/// <summary>
			/// Raised with each status handed on to the program that loaded this assembly.
			/// </summary>
			internal event Action<LicenseStatus> StatusRaised;

			internal static RuntimeSession GetInstance()
			{
				return Instance;
			}

			/// <summary>
			/// Runs when a check ends and hands its status on, unless notifications are suppressed.
			/// </summary>
			internal static void JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA()
			{
				BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM = false;
				if (Instance.SuppressNotifications) return;
				if (Instance.GetUsageMode() == UsageMode.HDD) Instance.ShowStatus(Instance.Status);
				if (Instance.GetUsageMode() == UsageMode.ExternalAssembly) Instance.RaiseStatus(Instance.Status);
			}

			/// <summary>
			/// Ends one licence server session.
			/// </summary>
			internal static void EndSession(string sessionId)
			{
				HardwareIdentifier.ActivationSession.CloseChannel(sessionId);
			}

			/// <summary>
			/// Ends every licence server session of this process.
			/// </summary>
			internal static void EndSession()
			{
				HardwareIdentifier.ActivationSession.DisposeAllTimers();
				HardwareIdentifier.ActivationSession.CloseAllChannels();
				HardwareIdentifier.KeepAliveSession keepAlive = HardwareIdentifier.KeepAliveSession.Instance;
				if (keepAlive != null) keepAlive.StopReminder();
			}

			/// <summary>
			/// HDD when this assembly is the program that runs; ExternalAssembly when another
			/// program loaded it.
			/// </summary>
			internal UsageMode GetUsageMode()
			{
				if (System.Reflection.Assembly.GetEntryAssembly() == typeof(RuntimeSession).Assembly) return UsageMode.HDD;
				return UsageMode.ExternalAssembly;
			}

			internal void SetStatus(LicenseStatus status)
			{
				Status = status;
			}

			internal LicenseStatus GetStatus()
			{
				return Status;
			}

			/// <summary>
			/// Hands the status to the program's own user.
			/// </summary>
			internal void ShowStatus(LicenseStatus status)
			{
				Status = status;
				Console.Error.WriteLine(status);
			}

			/// <summary>
			/// Hands the status to the program that loaded this assembly.
			/// </summary>
			internal void RaiseStatus(LicenseStatus status)
			{
				Status = status;
				Action<LicenseStatus> handler = StatusRaised;
				if (handler != null) handler(status);
			}

			internal void ReportStatus(LicenseStatus status)
			{
				ShowStatus(status);
			}

			internal void ReportExternalStatus(LicenseStatus status)
			{
				RaiseStatus(status);
			}

			internal void ReportDaysUsed(int days)
			{
				DaysUsed = days;
			}

			internal void SetUsageCount(int uses)
			{
				UsageCount = uses;
			}

			internal object GetLockHandle()
			{
				return LockHandle;
			}

			/// <summary>
			/// Frees the held licence and hands the status to the program's own user.
			/// </summary>
			internal void ReleaseLocalLock(object handle)
			{
				ReleaseLock(handle);
				ShowStatus(Status);
			}

			/// <summary>
			/// Frees the held licence and hands the status to the program that loaded this
			/// assembly.
			/// </summary>
			internal void ReleaseExternalLock(object handle)
			{
				ReleaseLock(handle);
				RaiseStatus(Status);
			}

			private void ReleaseLock(object handle)
			{
				IDisposable license = handle as IDisposable;
				if (license != null) license.Dispose();
				if (handle == LockHandle) LockHandle = null;
			}
		}
	}
}
