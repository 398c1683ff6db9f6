// Stand-in for the hidden string table of LicenseChecker. The real table is encoded in the
// product and is not decoded here: each number gives a placeholder made from its own digits,
// distinct for each number and never empty, so the code that reads a string still runs.
using System.Globalization;

namespace App.Licensing
{
    internal partial class LicenseChecker
    {
        internal static string DecodeString(int e)
        {
            return "_" + e.ToString(CultureInfo.InvariantCulture);
        }
    }
}
