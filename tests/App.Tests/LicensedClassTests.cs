/*
 * Checks that validating the licensed class with no licence file is refused on every call. It also
 * checks that the status reaches the host that loaded this assembly.
 */
using System;
using System.ComponentModel;
using System.IO;
using Licensing;
using Resources;
using Xunit;

namespace App.Tests
{
    public class LicensedClassTests
    {
        [Fact]
        public void LicenseManagerRefusesTheLicensedClassEachTimeAndHandsTheStatusOn()
        {
            // Removes any licence file, so the check reads none and refuses.
            File.Delete(HardwareIdentifier.LicenseFilePath(null));
            Type licensed = Type.GetTypeFromHandle(Resolver.ResolveTypeHandle(33554545));
            LicenseRuntime.RuntimeSession session = LicenseRuntime.RuntimeSession.GetInstance();
            LicenseRuntime.LicenseStatus raised = LicenseRuntime.LicenseStatus.Unknown;
            Action<LicenseRuntime.LicenseStatus> handler = status => raised = status;
            session.StatusRaised += handler;
            try
            {
                for (int call = 0; call < 2; call++)
                {
                    session.Status = LicenseRuntime.LicenseStatus.Unknown;
                    LicenseException refusal = Assert.Throws<LicenseException>(() => LicenseManager.Validate(licensed));
                    // With no instance, the type-only LicenseException is thrown, and its message
                    // names the type.
                    Assert.Contains(licensed.FullName, refusal.Message);
                    Assert.Equal(LicenseRuntime.LicenseStatus.NotLicensed, session.GetStatus());
                }

                // Without exceptions the check returns, ends, and raises its status to this host.
                Assert.False(LicenseManager.IsValid(licensed));
                // The test runner, not this assembly, is the entry assembly, so the status goes
                // out through StatusRaised.
                Assert.Equal(LicenseRuntime.LicenseStatus.NotLicensed, raised);
                Assert.False(LicenseRuntime.RuntimeSession.BFFGAOFOAJOKCLKOBCOGBKOICHGNKALFGDKM);
            }
            finally
            {
                // The session is a process-wide singleton, so the handler must not outlive the
                // test.
                session.StatusRaised -= handler;
            }
        }
    }
}
