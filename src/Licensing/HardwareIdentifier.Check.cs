using App.Licensing;
using Resources;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Licensing
{
	internal partial class HardwareIdentifier : LicenseProvider
	{
		internal delegate void ActivateCompletedHandler(object sender, ActivateCompletedEventArgs e);

		/// <summary>
		/// The check. A licence whose signature fails, whose settings do not load, or that is
		/// locked to another machine is refused; a valid one starts its limits.
		/// </summary>
		private License bfr(LicenseContext context, Type type, object instance, bool allowExceptions, bool reserved1, bool reserved2, bool reserved3, string reservedText1, string reservedText2, object reservedData, bool reserved4, bool reserved5, bool reserved6)
		{
			LicenseRuntime.RuntimeSession session = LicenseRuntime.RuntimeSession.GetInstance();
			byte[] license = null;
			try
			{
				license = HardwareIdentifier.ReadFileBytes(HardwareIdentifier.LicenseFilePath(context));
			}
			catch
			{
			}
			HardwareIdentifier.IsValid = HardwareIdentifier.LicenseInfo.VerifyLicense(license);
			if (HardwareIdentifier.IsValid)
			{
				HardwareIdentifier.CurrentLicense = new HardwareIdentifier.LicenseInfo();
				// A licence locked to a machine names that machine's device key.
				HardwareIdentifier.IsValid = HardwareIdentifier.CurrentLicense.LoadSettings(license) && (!HardwareIdentifier.CurrentLicense.CheckMachine || HardwareIdentifier.CurrentLicense.DefaultKeyName == HardwareIdentifier.BuildDeviceKey());
			}
			if (!HardwareIdentifier.IsValid)
			{
				session.SetStatus(LicenseRuntime.LicenseStatus.NotLicensed);
				// LicenseException(type, instance) reads the instance's type, so a call without
				// an instance, such as LicenseManager.Validate(type), takes the type-only form.
				if (allowExceptions) throw instance == null ? new LicenseException(type) : new LicenseException(type, instance);
				return null;
			}
			UsageState state = new UsageState();
			HardwareIdentifier.PersistLicense(ref state, type, false, null);
			HardwareIdentifier.StartLimits(HardwareIdentifier.CurrentLicense, state, type, license);
			session.SetStatus(LicenseRuntime.LicenseStatus.Licensed);
			License granted = new ProxyLicense(this, string.Empty);
			session.LockHandle = granted;
			return granted;
		}

		/// <summary>
		/// The licence file: the assembly's name and "lic", joined by string 884, in the folder
		/// that ResolveLicenseDirectory gives.
		/// </summary>
		internal static string LicenseFilePath(LicenseContext context)
		{
			return Path.Combine(HardwareIdentifier.ResolveLicenseDirectory(context), Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.GetName().Name + LicenseChecker.DecodeString(884) + "lic");
		}

		/// <summary>
		/// Starts each limit that the licence switches on, all sharing one counter, and the
		/// heartbeat of the licence server that SupportUrl names.
		/// </summary>
		internal static void StartLimits(LicenseInfo license, UsageState state, Type type, byte[] licenseBytes)
		{
			HardwareIdentifier.ExecutionCounter counter = new HardwareIdentifier.ExecutionCounter();
			// Counted before any timer starts, so no tick sees a partial count.
			counter.PendingCount = (license.AllowClockRollback ? 1 : 0) + (license.FlagSetting29 ? 1 : 0) + (license.EnforceStrict ? 1 : 0) + (license.AutoRenew ? 1 : 0);
			// Each timer is assigned before it is started, since its callback disposes it.
			if (license.AllowClockRollback)
			{
				DayCountTask task = new DayCountTask(license, state, type, HardwareIdentifier.EmptyBuffer, HardwareIdentifier.EmptyBuffer);
				task.DayCounter = counter;
				DayCountTask.ActiveDayTask = task;
				task.DayTimer = new System.Threading.Timer(task.OnDayCheckTick, null, Timeout.Infinite, Timeout.Infinite);
				task.DayTimer.Change(0, 60000);
			}
			if (license.FlagSetting29)
			{
				DateCheckTask task = new DateCheckTask(license, state, type, HardwareIdentifier.EmptyBuffer, HardwareIdentifier.EmptyBuffer);
				task.CheckCounter = counter;
				DateCheckTask.ActiveTask = task;
				task.DateCheckTimer = new System.Threading.Timer(task.CheckDateAndNotify, null, Timeout.Infinite, Timeout.Infinite);
				task.DateCheckTimer.Change(0, 60000);
			}
			if (license.EnforceStrict)
			{
				ExpiryWatcher watcher = new ExpiryWatcher(license, type.Assembly);
				watcher.Counters = counter;
				ExpiryWatcher.Current = watcher;
				watcher.CheckTimer = new System.Threading.Timer(watcher.OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
				watcher.CheckTimer.Change(license.ConnectTimeout * 60000L, Timeout.Infinite);
			}
			if (license.AutoRenew)
			{
				TimerHolder holder = new TimerHolder(license, state, type, HardwareIdentifier.EmptyBuffer, HardwareIdentifier.EmptyBuffer);
				holder.Counter = counter;
				TimerHolder.ActiveTimerHolder = holder;
				holder.CheckTimer = new System.Threading.Timer(holder.CheckUsage, null, Timeout.Infinite, Timeout.Infinite);
				holder.CheckTimer.Change(0, Timeout.Infinite);
			}
			string url = license.SupportUrl;
			if (url.Length == 0) return;
			ulong machineId = BitConverter.ToUInt64(LicenseChecker.HashData(Encoding.Unicode.GetBytes(HardwareIdentifier.BuildDeviceKey())), 0);
			if (url.StartsWith(Uri.UriSchemeHttp + ":", StringComparison.OrdinalIgnoreCase) || url.StartsWith(Uri.UriSchemeHttps + ":", StringComparison.OrdinalIgnoreCase))
			{
				KeepAliveSession keepAlive = new KeepAliveSession(machineId, licenseBytes, type.GUID, license.GraceDays, url, 0, license);
				KeepAliveSession.Instance = keepAlive;
				keepAlive.licenseTimer = new System.Threading.Timer(keepAlive.CheckLicense, null, 60000, 60000);
			}
			else if (url.StartsWith(Uri.UriSchemeNetTcp + ":", StringComparison.OrdinalIgnoreCase))
			{
				NetTcpBinding binding = new NetTcpBinding();
				ChannelFactory<ILicenseService> factory = new ChannelFactory<ILicenseService>(binding, new EndpointAddress(url));
				ActivationSession session = new ActivationSession(machineId, licenseBytes, type.GUID, license.GraceDays, url, 0, license, null, factory);
				session.Binding = binding;
				session.Endpoint = url;
				ActivationSession.RegisterSession(session.SessionId, session);
				session.HeartbeatTimer = new System.Threading.Timer(session.ValidateWithServer, null, 60000, 60000);
			}
		}

		/// <summary>
		/// Reads (store false) or writes (store true) the usage state of a licensed type, kept in
		/// the user's local application data. Nothing stored yet reads as no days or uses counted,
		/// counting from today.
		/// </summary>
		internal static void PersistLicense(ref UsageState state, Type type, bool store, string path)
		{
			if (path == null) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), type.Assembly.GetName().Name, type.GUID.ToString());
			UsageState stored = new UsageState();
			stored.ExpiryDate = DateTime.Today;
			if (File.Exists(path))
			{
				using (BinaryReader reader = new BinaryReader(new MemoryStream(HardwareIdentifier.ReadFileBytes(path))))
				{
					stored.MaxSeats = reader.ReadInt32();
					stored.ExpiryDate = DateTime.FromBinary(reader.ReadInt64());
					stored.IssueDate = DateTime.FromBinary(reader.ReadInt64());
					stored.LicenseTier = reader.ReadInt32();
				}
			}
			if (!store)
			{
				state = stored;
				return;
			}
			// Each limit keeps its own copy and moves only its own fields forward, so the furthest
			// value of each field is kept, and no limit undoes another's count.
			MemoryStream output = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(output))
			{
				writer.Write(Math.Max(state.MaxSeats, stored.MaxSeats));
				writer.Write((state.ExpiryDate > stored.ExpiryDate ? state.ExpiryDate : stored.ExpiryDate).ToBinary());
				writer.Write((state.IssueDate > stored.IssueDate ? state.IssueDate : stored.IssueDate).ToBinary());
				writer.Write(Math.Max(state.LicenseTier, stored.LicenseTier));
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			HardwareIdentifier.WriteFileBytes(path, output.ToArray());
		}

		/// <summary>
		/// Runs the check again, as at start-up.
		/// </summary>
		internal static void RefreshLicenseState(bool allowExceptions)
		{
			lock (HardwareIdentifier.SyncRoot)
			{
				new HardwareIdentifier().bfr(null, Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554545)), (object)true, allowExceptions, false, false, false, string.Empty, string.Empty, null, false, false, false);
				LicenseRuntime.RuntimeSession.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
			}
		}

		internal static void ShowMessage(string message)
		{
			MessageBox.Show(message);
		}

		/// <summary>
		/// True when count bytes of a from aOffset equal those of b from bOffset.
		/// </summary>
		internal static bool MatchBytesAt(byte[] a, byte[] b, int aOffset, int bOffset, int count)
		{
			for (int i = 0; i < count; i++)
			{
				if (a[aOffset + i] != b[bOffset + i]) return false;
			}
			return true;
		}

		/// <summary>
		/// The first network adapter's address in hex, read through GetAdaptersInfo; empty when
		/// there is none.
		/// </summary>
		internal static string ReadAdapterAddress()
		{
			long size = 0;
			HardwareIdentifier.GetAdaptersInfo(IntPtr.Zero, ref size);
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			try
			{
				if (HardwareIdentifier.GetAdaptersInfo(buffer, ref size) != 0) return string.Empty;
				// IP_ADAPTER_INFO: Next, ComboIndex, AdapterName[260], Description[132], then
				// AddressLength and Address[8].
				int offset = IntPtr.Size + 4 + 260 + 132;
				int length = Math.Min(Marshal.ReadInt32(buffer, offset), 8);
				StringBuilder address = new StringBuilder();
				for (int i = 0; i < length; i++) address.Append(Marshal.ReadByte(buffer, offset + 4 + i).ToString("X2"));
				return address.ToString();
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
	}
}
