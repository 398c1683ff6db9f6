using System;
using System.ComponentModel;
using Licensing;
using Resources;

namespace App
{
    internal static class Program
    {
        /// <summary>
        /// Runs the start-up licence check; with the argument "validate", validates the licensed
        /// class through LicenseManager instead, as LicenseValidator.ValidateLicense does. A
        /// refusal is printed and ends the program with exit code 1.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0 && args[0] == "validate")
                    LicenseManager.Validate(Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554545)));
                else
                    HardwareIdentifier.InitializeLicenseData();
            }
            catch (LicenseException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
