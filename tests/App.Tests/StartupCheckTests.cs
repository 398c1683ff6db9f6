/*
 * Runs HardwareIdentifier.InitializeLicenseData in a new AppDomain twice, once with no licence
 * file and once with a forged one. Each run must throw a LicenseException naming the validator
 * type, leave the session status NotLicensed, and skip the check on a second call in the same
 * domain. A new domain per run starts the static state afresh. Parallel test runs are turned off
 * because these tests share the licence file and static members.
 */
using System;
using System.ComponentModel;
using System.IO;
using Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    public class StartupCheckTests
    {
        [Fact]
        public void StartUpRefusesAMissingOrForgedLicenceOnceAProcess()
        {
            // LicenseFilePath(null) gives the file the start-up check reads. The finally block
            // deletes it so no licence file is left behind.
            string path = HardwareIdentifier.LicenseFilePath(null);
            try
            {
                File.Delete(path);
                string missing = RunInFreshDomain();
                // An Int32 length of 16, sixteen signature bytes 1 to 16, then the UTF-16 text
                // "AB" as the payload.
                File.WriteAllBytes(path, new byte[] { 16, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 65, 0, 66, 0 });
                string forged = RunInFreshDomain();

                foreach (string result in new[] { missing, forged })
                {
                    Assert.Contains("Licensing.HardwareIdentifier+LicenseValidator", result);
                    // The status and second-call markers come last in the result string, so
                    // EndsWith checks them while Contains checks the exception message.
                    Assert.EndsWith("|NotLicensed|second call ran no check", result);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string RunInFreshDomain()
        {
            // Reusing the current SetupInformation lets the new domain find the test and licensing
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("start-up", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // StartUpTwice is static and runs inside the new domain. Its result comes back as
                // a string through SetData and GetData.
                domain.DoCallBack(StartUpTwice);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void StartUpTwice()
        {
            string result;
            try
            {
                HardwareIdentifier.InitializeLicenseData();
                result = "granted";
            }
            catch (LicenseException e)
            {
                result = e.Message;
            }
            // The status is read after the first call, whether that call threw or not.
            result += "|" + LicenseRuntime.RuntimeSession.GetInstance().GetStatus();
            try
            {
                HardwareIdentifier.InitializeLicenseData();
                result += "|second call ran no check";
            }
            catch (LicenseException)
            {
                result += "|second call checked again";
            }
            AppDomain.CurrentDomain.SetData("result", result);
        }
    }
}
