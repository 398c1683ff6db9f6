using System;

namespace Licensing
{
	/// <summary>
	/// What the limits have counted, kept across runs by HardwareIdentifier.PersistLicense.
	/// </summary>
	internal struct UsageState
	{
		/// <summary>Days counted.</summary>
		internal int MaxSeats;
		/// <summary>The day last counted.</summary>
		internal DateTime ExpiryDate;
		/// <summary>The latest time seen.</summary>
		internal DateTime IssueDate;
		/// <summary>Uses counted.</summary>
		internal int LicenseTier;
	}
}
