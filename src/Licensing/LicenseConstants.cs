namespace Licensing
{
	/// <summary>
	/// Tokens that a licence's message texts carry, replaced by the values of the limit that shows
	/// the message.
	/// </summary>
	internal static class LicenseConstants
	{
		/// <summary>Days used.</summary>
		internal const string SpareKey15 = "%DAYSUSED%";
		/// <summary>Days left.</summary>
		internal const string SpareKey16 = "%DAYSLEFT%";
		/// <summary>Uses left.</summary>
		internal const string SpareKey17 = "%USESLEFT%";
		/// <summary>Day limit.</summary>
		internal const string SpareKey18 = "%DAYLIMIT%";
		/// <summary>Expiry date.</summary>
		internal const string SpareKey19 = "%EXPIRYDATE%";
		/// <summary>Today's date.</summary>
		internal const string SpareKey20 = "%TODAY%";
		/// <summary>Uses counted.</summary>
		internal const string SpareKey25 = "%USES%";
		/// <summary>Use limit.</summary>
		internal const string SpareKey26 = "%USELIMIT%";
	}
}
