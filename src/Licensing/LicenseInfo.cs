/*
 * Holds one licence's settings as plain fields, with strings empty, flags false and numbers zero
 * until set. It also holds a key set shared by all instances and a reader for length-prefixed
 * blocks. The check compares DefaultKeyName with the device key when CheckMachine is set.
 * StartLimits turns four of the flags into running limits and reads SupportUrl to choose a
 * heartbeat. ReadBlock walks a byte buffer one block at a time through an offset the caller holds.
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
	internal partial class HardwareIdentifier
	{
		/// <summary>
		/// A licence's settings, one field per LoadSettings case, and the key that checks its
		/// signature.
		/// </summary>
		internal partial class LicenseInfo
		{
			/// <summary>
			/// Static, so every LicenseInfo reads the same key set.
			/// </summary>
			internal static KeyBlockSet Keys;

			internal List<string> Messages = new List<string>();

			internal Dictionary<string, string> KeyCache = new Dictionary<string, string>();

			internal bool CheckDisk;
			internal bool CheckNetwork;
			/// <summary>
			/// Left empty, StartLimits returns before any heartbeat. An http or https address
			/// starts a KeepAliveSession, a net.tcp one an ActivationSession, and any other scheme
			/// nothing.
			/// </summary>
			internal string SupportUrl = string.Empty;
			internal string SupportEmail = string.Empty;
			internal bool CheckExpiry;
			internal bool FlagSetting5;
			internal bool FlagSetting6;
			internal bool CheckMachine;
			internal bool CheckTamper;
			internal bool AllowCopy;
			internal bool CheckClock;
			internal bool AllowPrint;
			internal bool CheckRegistry;
			internal bool CheckTrial;
			internal bool CheckDebugger;
			internal string CustomerNote = string.Empty;
			internal bool CheckVersion;
			internal bool AllowExport;
			internal bool CheckVirtualMachine;
			internal bool CheckSandbox;
			internal bool CheckRemote;
			internal int NumberSetting22;
			internal string DefaultKeyName = string.Empty;
			internal int NumberSetting24;
			internal int NumberSetting25;
			internal bool AllowOffline;
			/// <summary>
			/// AllowClockRollback, FlagSetting29, EnforceStrict and AutoRenew each start one limit
			/// in StartLimits and each add one to the shared PendingCount, so with two of them set
			/// the count is 2.
			/// </summary>
			internal bool AllowClockRollback;
			internal int MaxDaysOffline;
			internal bool FlagSetting29;
			internal DateTime DateSetting30;
			internal bool FlagSetting31;
			internal int MaxAttempts;
			internal bool EnforceStrict;
			internal int ConnectTimeout;
			internal bool AutoRenew;
			internal int CacheMinutes;
			internal bool FlagSetting37;
			internal int Generation;
			internal bool AllowTransfer;
			internal bool AllowFeature01;
			internal bool AllowFeature02;
			internal bool AllowFeature03;
			internal bool AllowFeature04;
			internal bool AllowFeature05;
			internal bool AllowFeature06;
			internal bool AllowFeature07;
			internal bool AllowFeature08;
			internal bool AllowFeature10;
			internal bool AllowFeature11;
			internal bool AllowFeature12;
			internal bool FlagSetting51;
			internal bool AllowFeature13;
			internal bool AllowFeature15;
			internal bool AllowFeature14;
			internal bool AllowFeature09;
			internal string ExpiredMessage = string.Empty;
			internal string TextSetting57 = string.Empty;
			internal string ActivationMessage = string.Empty;
			internal string OfflineMessage = string.Empty;
			internal string ErrorMessage = string.Empty;
			internal string RenewMessage = string.Empty;
			internal string CopyMessage = string.Empty;
			internal string PrintMessage = string.Empty;
			internal string ExportMessage = string.Empty;
			internal string ContactMessage = string.Empty;
			internal string TextSetting66 = string.Empty;
			internal bool AllowLegacy;
			internal int GraceDays;
			internal string LicenseFile = string.Empty;
			internal string LicenseFileName = string.Empty;

			/// <summary>
			/// Reads an Int32 length at offset, then that many bytes, and moves offset past them.
			/// </summary>
			internal static byte[] ReadBlock(ref int offset, byte[] data)
			{
				// On a little-endian machine, bytes 03 00 00 00 AA BB CC at offset 0 give AA BB CC
				// and leave offset at 7. A length running past the buffer makes Array.Copy throw.
				int length = BitConverter.ToInt32(data, offset);
				byte[] block = new byte[length];
				Array.Copy(data, offset + 4, block, 0, length);
				offset += 4 + length;
				return block;
			}
		}
	}
}
