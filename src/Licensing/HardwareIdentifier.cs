/*
 * Acts as a LicenseProvider. GetLicense uses a static busy flag so that a call made while a check
 * is running gets a ProxyLicense, and otherwise passes the request to bfr. The BackgroundWorker
 * callbacks and InitializeLicenseData also reach bfr or the runtime session, and they hold
 * SyncRoot while doing so. Shared state lives in static fields that the static constructor sets
 * up, while the four random-number words belong to each instance. Helpers build messages from a
 * directory chosen by ResolveLicenseDirectory, hash text to hex, and draw xorshift pseudo-random
 * numbers once SeedRandom has primed the state.
 */
using App.Licensing;
using Resources;
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class HardwareIdentifier : LicenseProvider
	{
		/// <summary>
		/// Equal to the value LicenseCheckCode returns, and GetLicense compares against that same
		/// number.
		/// </summary>
		private const int LicenseCheckValue = 1718264361;
		/// <summary>
		/// Equals 2^-31, so multiplying it by a 31-bit draw gives a fraction in [0, 1); for
		/// example, 1073741824 gives 0.5.
		/// </summary>
		private const double NextScale = 4.656612873077393E-10;
		/// <summary>
		/// Equals 2^-32, so multiplying it by a full unsigned 32-bit draw gives a fraction in [0,
		/// 1).
		/// </summary>
		private const double HalfNextScale = 2.3283064365386963E-10;
		/// <summary>
		/// SeedA to SeedC are the fixed state words that SeedRandom puts beside the seed.
		/// </summary>
		private const uint SeedA = 842502087u;
		private const uint SeedB = 3579807591u;
		private const uint SeedC = 273326509u;
		private const uint HighBitFlag = 1073741824u;
		private const uint SignBit = 2147483648u;
		private const uint StepOne = 1u;
		private const uint StepTwo = 2u;
		private const uint StepOneAgain = 1u;
		private const uint StepTwoAgain = 2u;
		private const uint StepThree = 3u;
		private const uint StepFour = 4u;

		/// <summary>
		/// The worker callbacks and InitializeLicenseData hold this lock while they run their
		/// calls; the synchronous path in GetLicense does not take it.
		/// </summary>
		internal static object SyncRoot;
		internal static object ResourceLock;
		private static SortedList LicenseCache;
		private static SortedList ValidationCache;
		/// <summary>
		/// Set while GetLicense is handling a request, so a GetLicense call that arrives before it
		/// is cleared gets a ProxyLicense instead of a second check.
		/// </summary>
		private static bool IsLicenseBusy;
		/// <summary>
		/// Lets InitializeLicenseData run its check only on the first call.
		/// </summary>
		private static bool IsInitialized;
		internal static byte[] EmptyBuffer;
		/// <summary>
		/// The xorshift state words, which every draw shifts along by one. Until SeedRandom runs,
		/// all four are zero; every draw then stays zero, so NextRandom returns 0 and the range
		/// methods return their lower bound.
		/// </summary>
		private uint RngStateA;
		private uint RngStateB;
		private uint RngStateC;
		private uint RngStateD;
		private uint RngCounter;
		internal static byte[] KeyMaterial;
		internal static byte[] EncryptionKey;
		internal static string ProductName;
		internal static string ProductVersion;
		private static System.Timers.Timer RefreshTimer;
		private static DateTime LastCheckTime;
		private static byte[] CachedSignature;
		private static bool HasSignature;
		private static string CompanyName;
		private static string ContactEmail;
		private static string LicenseKeyHint;
		private static string CachedDeviceKey;
		private static bool IsTrialExpired;
		private static bool IsLocked;
		private static object StateLock;
		private static bool IsBusy;
		internal static bool IsValid;
		internal static int ValidationState;
		internal static LicenseInfo CurrentLicense;
		private static string PendingMessage;
		internal static string LastLicenseKey;
		internal static string DeviceKey;
		private static string CachedBiosSerial;
		private static bool BiosQueried;
		private static string CachedBoardIdentity;
		private static bool BoardQueried;
		private static string CachedDiskSerial;
		private static bool DiskQueried;
		private static string CachedMacAddress;
		private static bool MacQueried;
		private static Hashtable MacHashes;
		private static string CachedProcessorIdentity;
		private static bool ProcessorQueried;
		private static string CachedSystemUuid;
		private static bool SystemUuidQueried;
		private static string CachedFallbackIdentity;
		private static bool FallbackQueried;
		private static Hashtable Entitlements;
		private static string Notes;
		private static bool HasNotes;
		private static string Comment;
		private static bool HasComment;

		/// <summary>
		/// Unpacks the array that GetLicense builds by position: context, type, instance, then
		/// allowExceptions. Changing the order in one place breaks the casts here, and a non-bool
		/// in the last slot throws on unboxing. The License that bfr returns becomes args.Result.
		/// </summary>
		private void OnLicenseWorkDoWork(object sender, DoWorkEventArgs args)
		{
			object[] arguments = (object[])args.Argument;
			LicenseContext context = arguments[0] as LicenseContext;
			Type type = arguments[1] as Type;
			object instance = arguments[2];
			bool allowExceptions = (bool)arguments[3];
			bool lockTaken = false;
			object lockObject = default(object);
			try
			{
				Monitor.Enter(lockObject = HardwareIdentifier.SyncRoot, ref lockTaken);
				args.Result = this.bfr(context, type, instance, allowExceptions, false, false, false, string.Empty, string.Empty, null, false, false, false);
			}
			finally
			{
				if (lockTaken) Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Takes SyncRoot so that the session call cannot overlap a check that another holder of
		/// the same lock is running.
		/// </summary>
		private void OnLicenseWorkCompleted(object sender, RunWorkerCompletedEventArgs args)
		{
			bool lockTaken = false;
			object lockObject = default(object);
			try
			{
				Monitor.Enter(lockObject = HardwareIdentifier.SyncRoot, ref lockTaken);
				LicenseRuntime.RuntimeSession.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
			}
			finally
			{
				if (lockTaken) Monitor.Exit(lockObject);
			}
		}

		[DllImport("user32.dll", EntryPoint = "EnableWindow")]
		internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

		[DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
		public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);

		[DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool TerminateProcess(IntPtr hProcess, int uExitCode);

		[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern IntPtr GetCurrentProcess();

		private static int LicenseCheckCode()
		{
			return 1718264361;
		}

		[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pOutBufLen);

		[DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
		private static extern uint GetFileSize(uint hFile, IntPtr lpFileSizeHigh);

		[DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern uint ReadFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
		private static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// This overload returns the handle as IntPtr; the one above returns uint, which matches
		/// the uint handles taken by GetFileSize, ReadFile, WriteFile and CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
		private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(uint hObject);

		/// <summary>
		/// Fills a decoded format string with the license directory for the current LicenseManager
		/// context and with the assembly name, a decoded separator and fileName.
		/// FormatLicenseWarning builds the same pieces and differs only in the format id.
		/// </summary>
		internal static string FormatLicenseError(string fileName)
		{
			string directory = HardwareIdentifier.ResolveLicenseDirectory(LicenseManager.CurrentContext);
			return string.Format(LicenseChecker.DecodeString(3928), directory, Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.GetName().Name + LicenseChecker.DecodeString(884) + fileName);
		}

		internal static string FormatLicenseWarning(string fileName)
		{
			string directory = HardwareIdentifier.ResolveLicenseDirectory(LicenseManager.CurrentContext);
			return string.Format(LicenseChecker.DecodeString(3932), directory, Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.GetName().Name + LicenseChecker.DecodeString(884) + fileName);
		}

		/// <summary>
		/// Uses the same format id and name pieces as FormatLicenseError, but puts the user's temp
		/// path where the license directory would go.
		/// </summary>
		internal static string FormatTempFileError(string fileName)
		{
			return string.Format(LicenseChecker.DecodeString(3928), Path.GetTempPath(), Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.GetName().Name + LicenseChecker.DecodeString(884) + fileName);
		}

		/// <summary>
		/// Null or empty input returns an empty string without hashing. Encoding.Default depends on
		/// the machine's code page, so non-ASCII text can give different bytes, and so different
		/// hashes, on different systems. BitConverter.ToString writes each byte as two uppercase
		/// hex digits joined by hyphens, and a decoded string is then removed from that text.
		/// </summary>
		internal static string ComputeHash(string text)
		{
			if (text == null || text.Length == 0) return string.Empty;
			byte[] bytes = Encoding.Default.GetBytes(text);
			byte[] hash = LicenseChecker.HashData(bytes);
			return BitConverter.ToString(hash).Replace(LicenseChecker.DecodeString(2164), string.Empty);
		}

		/// <summary>
		/// Prefers the path that the context's type resolution service reports for the assembly. A
		/// null context, a missing service or a null path all fall through to the assembly's own
		/// location.
		/// </summary>
		internal static string ResolveLicenseDirectory(LicenseContext context)
		{
			string path = null;
			if (context != null)
			{
				ITypeResolutionService resolver = (ITypeResolutionService)context.GetService(Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(16777636)));
				if (resolver != null) path = Path.GetDirectoryName(resolver.GetPathOfAssembly(Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.GetName()));
			}
			// Path.GetDirectoryName returns null for a null path, so a service that cannot locate
			// the assembly also leads to the fallback below.
			if (path != null) return path;
			path = Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Assembly.CodeBase;
			// When CodeBase starts with the decoded prefix, Replace removes every occurrence of
			// it, not only the leading one. Otherwise the module's FullyQualifiedName supplies the
			// path.
			if (path.StartsWith(LicenseChecker.DecodeString(3936)))
				path = path.Replace(LicenseChecker.DecodeString(3936), string.Empty);
			else
				path = Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554537)).Module.FullyQualifiedName;
			return Path.GetDirectoryName(path);
		}

		/// <summary>
		/// Only the first word depends on the seed, and the other three are fixed, so equal seeds
		/// give equal sequences on any instance.
		/// </summary>
		internal void SeedRandom(int seed)
		{
			this.RngStateA = (uint)seed;
			this.RngStateB = SeedA;
			this.RngStateC = SeedB;
			this.RngStateD = SeedC;
		}

		/// <summary>
		/// One xorshift step keeps the low 31 bits of the new fourth word. If those bits are all
		/// ones (int.MaxValue), the method draws again, and each retry advances the state, so
		/// results run from 0 to int.MaxValue - 1.
		/// </summary>
		internal int NextRandom()
		{
			uint num = this.RngStateA ^ this.RngStateA << 11;
			this.RngStateA = this.RngStateB;
			this.RngStateB = this.RngStateC;
			this.RngStateC = this.RngStateD;
			this.RngStateD = (this.RngStateD ^ this.RngStateD >> 19 ^ (num ^ num >> 8));
			uint result;
			if ((result = (this.RngStateD & 2147483647u)) == 2147483647u) return this.NextRandom();
			return (int)result;
		}

		/// <summary>
		/// A negative maxValue throws. Otherwise the 31-bit draw becomes a fraction below 1, is
		/// multiplied by maxValue and is truncated, giving [0, maxValue), or 0 when maxValue is 0.
		/// For example, a draw of 1073741824 with maxValue 10 gives 5. Unlike NextRandom, this
		/// method does not redraw an all-ones value.
		/// </summary>
		internal int NextRandomScaled(int maxValue)
		{
			if (maxValue < 0) throw new Exception(LicenseChecker.DecodeString(3940) + maxValue.ToString() + LicenseChecker.DecodeString(3944));
			uint num = this.RngStateA ^ this.RngStateA << 11;
			this.RngStateA = this.RngStateB;
			this.RngStateB = this.RngStateC;
			this.RngStateC = this.RngStateD;
			return (int)(NextScale * (double)(int.MaxValue & (int)(this.RngStateD = (this.RngStateD ^ this.RngStateD >> 19 ^ (num ^ num >> 8)))) * (double)maxValue);
		}

		/// <summary>
		/// Any value from NextRandomInRange that falls outside [minValue, maxValue] is replaced by
		/// maxValue, so callers always get a result inside those bounds.
		/// </summary>
		internal int NextRandomRange(int minValue, int maxValue)
		{
			int value = this.NextRandomInRange(minValue, maxValue);
			if (value < minValue || value > maxValue) return maxValue;
			return value;
		}

		/// <summary>
		/// Throws when minValue exceeds maxValue. In the normal path, with min 5, max 15 and a
		/// fraction of 0.5, the span is 10 and the result is 5 + 5 = 10. Results lie in [minValue,
		/// maxValue), and equal bounds return minValue.
		/// </summary>
		private int NextRandomInRange(int minValue, int maxValue)
		{
			if (minValue > maxValue) throw new Exception(LicenseChecker.DecodeString(3948));
			uint num = this.RngStateA ^ this.RngStateA << 11;
			this.RngStateA = this.RngStateB;
			this.RngStateB = this.RngStateC;
			this.RngStateC = this.RngStateD;
			int span;
			// maxValue - minValue overflowed int. For example, -2000000000 to 2000000000 gives a
			// span of 4000000000. This path uses the full unsigned 32-bit draw times 1/2^32 and
			// computes the span and the sum in long.
			if ((span = maxValue - minValue) < 0) return (int)(minValue + (long)(HalfNextScale * (double)(this.RngStateD = (this.RngStateD ^ this.RngStateD >> 19 ^ (num ^ num >> 8))) * ((long)maxValue - (long)minValue)));
			return minValue + (int)(NextScale * (double)(int.MaxValue & (int)(this.RngStateD = (this.RngStateD ^ this.RngStateD >> 19 ^ (num ^ num >> 8)))) * (double)span);
		}

		/// <summary>
		/// The runtime session flag is set before the busy check, so it is set even for calls that
		/// only receive a ProxyLicense.
		/// </summary>
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			LicenseRuntime.RuntimeSession.BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM = true;
			if (HardwareIdentifier.IsLicenseBusy)
				return new ProxyLicense(this, string.Empty);
			// A licensed type created during the check would call GetLicense again; this flag
			// makes such a nested call return a proxy instead of recursing.
			HardwareIdentifier.IsLicenseBusy = true;
			bool flag = true;
			// At design time the flag stays false, so the request does not go to a background
			// worker.
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime) flag = false;
			BackgroundWorker backgroundWorker;
			License result;
			if (HardwareIdentifier.LicenseCheckCode() != 1718264361 && flag)
			{
				backgroundWorker = new BackgroundWorker();
				backgroundWorker.DoWork += this.OnLicenseWorkDoWork;
				backgroundWorker.RunWorkerCompleted += this.OnLicenseWorkCompleted;
				// The slot order must match the unpacking in OnLicenseWorkDoWork.
				object[] obj = new object[4];
				obj[0] = context;
				obj[1] = type;
				obj[2] = instance;
				obj[3] = allowExceptions;
				backgroundWorker.RunWorkerAsync(obj);
				return new ProxyLicense(this, string.Empty);
			}
			else
			{
				// The synchronous path clears the busy flag when the check ends, also when it
				// throws, so a refused check is not followed by ProxyLicenses for later calls.
				try
				{
					// The remaining parameters of bfr get fixed values: false flags, empty strings
					// and null.
					result = this.bfr(context, type, instance, allowExceptions, false, false, false, string.Empty, string.Empty, null, false, false, false);
				}
				finally
				{
					HardwareIdentifier.IsLicenseBusy = false;
				}
				// Runs only after bfr has returned normally; if bfr throws, the finally block
				// above still clears the busy flag, but this call is skipped.
				LicenseRuntime.RuntimeSession.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
				return result;
			}
		}

		/// <summary>
		/// The flag is set before the lock is taken, so a later call, including one made during the
		/// check, returns at once. The check runs on a new instance with a null context, instance
		/// true and allowExceptions true, and it is followed by the session call, all under
		/// SyncRoot.
		/// </summary>
		internal static void InitializeLicenseData()
		{
			if (!HardwareIdentifier.IsInitialized)
			{
				HardwareIdentifier.IsInitialized = true;
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					Monitor.Enter(lockObject = HardwareIdentifier.SyncRoot, ref lockTaken);
					new HardwareIdentifier().bfr(null, Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554545)), (object)true, true, false, false, false, string.Empty, string.Empty, null, false, false, false);
					LicenseRuntime.RuntimeSession.JFAHGDCLLGJFEOLLOCBBPHMLNNOBAEOBIGHA();
				}
				finally
				{
					if (lockTaken) Monitor.Exit(lockObject);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static HardwareIdentifier()
		{
			// Creates the locks and collections and sets the starting state: each cached hardware
			// string is empty with its queried flag false, ValidationState is -1, and
			// CurrentLicense and PendingMessage are null.
			HardwareIdentifier.SyncRoot = new object();
			HardwareIdentifier.ResourceLock = new object();
			HardwareIdentifier.LicenseCache = new SortedList();
			HardwareIdentifier.ValidationCache = new SortedList();
			HardwareIdentifier.IsLicenseBusy = false;
			HardwareIdentifier.IsInitialized = false;
			HardwareIdentifier.EmptyBuffer = new byte[0];
			// The two key buffers get their fixed lengths here: 32 bytes and 16 bytes.
			HardwareIdentifier.KeyMaterial = new byte[32];
			HardwareIdentifier.EncryptionKey = new byte[16];
			HardwareIdentifier.ProductName = string.Empty;
			HardwareIdentifier.ProductVersion = string.Empty;
			HardwareIdentifier.CachedSignature = new byte[0];
			HardwareIdentifier.HasSignature = false;
			HardwareIdentifier.CompanyName = string.Empty;
			HardwareIdentifier.ContactEmail = string.Empty;
			HardwareIdentifier.LicenseKeyHint = string.Empty;
			HardwareIdentifier.CachedDeviceKey = string.Empty;
			HardwareIdentifier.IsTrialExpired = false;
			HardwareIdentifier.IsLocked = false;
			HardwareIdentifier.StateLock = new object();
			HardwareIdentifier.IsBusy = false;
			HardwareIdentifier.IsValid = false;
			HardwareIdentifier.ValidationState = -1;
			HardwareIdentifier.CurrentLicense = null;
			HardwareIdentifier.PendingMessage = null;
			HardwareIdentifier.LastLicenseKey = string.Empty;
			HardwareIdentifier.DeviceKey = string.Empty;
			HardwareIdentifier.CachedBiosSerial = string.Empty;
			HardwareIdentifier.BiosQueried = false;
			HardwareIdentifier.CachedBoardIdentity = string.Empty;
			HardwareIdentifier.BoardQueried = false;
			HardwareIdentifier.CachedDiskSerial = string.Empty;
			HardwareIdentifier.DiskQueried = false;
			HardwareIdentifier.CachedMacAddress = string.Empty;
			HardwareIdentifier.MacQueried = false;
			HardwareIdentifier.MacHashes = new Hashtable();
			HardwareIdentifier.CachedProcessorIdentity = string.Empty;
			HardwareIdentifier.ProcessorQueried = false;
			HardwareIdentifier.CachedSystemUuid = string.Empty;
			HardwareIdentifier.SystemUuidQueried = false;
			HardwareIdentifier.CachedFallbackIdentity = string.Empty;
			HardwareIdentifier.FallbackQueried = false;
			HardwareIdentifier.Entitlements = new Hashtable();
			HardwareIdentifier.Notes = string.Empty;
			HardwareIdentifier.HasNotes = false;
			HardwareIdentifier.Comment = string.Empty;
			HardwareIdentifier.HasComment = false;
		}
	}
}
