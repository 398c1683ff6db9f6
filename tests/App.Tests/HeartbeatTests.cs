/*
 * Tests heartbeats that fail or get a reply with a foreign nonce. Such a heartbeat leaves the
 * shared status alone at first, and sets it to Expired after a 2.2-second wait with GraceDays 2.
 * StartServer calls StartLimits with only SupportUrl set, so no limit timer starts. Each test
 * calls the heartbeat itself instead of waiting for its timer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class HeartbeatTests
    {
        private class ServerMarker { }

        private static readonly LicenseRuntime.RuntimeSession Session = LicenseRuntime.RuntimeSession.GetInstance();

        private static int ClosedPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves that port
            // closed, so connections to it are refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void StartServer(string url)
        {
            Session.Status = LicenseRuntime.LicenseStatus.Unknown;
            HardwareIdentifier.StartLimits(new HardwareIdentifier.LicenseInfo { SupportUrl = url, GraceDays = 2 }, new UsageState(), typeof(ServerMarker), new byte[] { 1, 2, 3 });
        }

        private static void AssertExpiresAfterMaxAge(Action heartbeat)
        {
            heartbeat();
            Assert.Equal(LicenseRuntime.LicenseStatus.Unknown, Session.GetStatus());
            Thread.Sleep(2200);
            heartbeat();
            Assert.Equal(LicenseRuntime.LicenseStatus.Expired, Session.GetStatus());
        }

        [Fact]
        public void SoapHeartbeatToAClosedPortEndsTheSessionOnceMaxAgeHasPassed()
        {
            StartServer("http://127.0.0.1:" + ClosedPort() + "/");
            HardwareIdentifier.KeepAliveSession keepAlive = HardwareIdentifier.KeepAliveSession.Instance;
            AssertExpiresAfterMaxAge(() => keepAlive.CheckLicense(null));
            // Expiry clears both the shared instance and its timer field.
            Assert.Null(HardwareIdentifier.KeepAliveSession.Instance);
            Assert.Null(keepAlive.licenseTimer);
        }

        [Fact]
        public void WcfHeartbeatToAClosedPortEndsTheSessionOnceMaxAgeHasPassed()
        {
            StartServer("net.tcp://127.0.0.1:" + ClosedPort() + "/");
            // Expects this session to be the only one registered.
            Assert.Equal(1, HardwareIdentifier.ActivationSession.GetSessionCount());
            AssertExpiresAfterMaxAge(() => HardwareIdentifier.ActivationSession.NotifyAllSessions(null));
            Assert.Equal(0, HardwareIdentifier.ActivationSession.GetSessionCount());
        }

        private class WrongNonceServer : ILicenseService
        {
            public byte[] Validate(byte[] request)
            {
                // A reply laid out as signed content: length, signature, then a nonce that is not
                // the request's, and the product GUID from the request.
                byte[] reply = new byte[4 + 4 + 24];
                reply[0] = 4;
                // The GUID lands at bytes 16 to 31, after the length at 0 and the zero signature
                // at 4 to 7. Bytes 8 to 15, the nonce, stay zero.
                Array.Copy(request, 17, reply, 16, 16);
                return reply;
            }
        }

        [Fact]
        public void WcfReplyWithAnotherNonceDoesNotRenewTheSession()
        {
            Session.Status = LicenseRuntime.LicenseStatus.Unknown;
            // Built directly with the fake service and no channel factory, so its heartbeat calls
            // WrongNonceServer in process.
            HardwareIdentifier.ActivationSession session = new HardwareIdentifier.ActivationSession(1, new byte[0], typeof(ServerMarker).GUID, 2, "net.tcp://127.0.0.1:1/", 0, new HardwareIdentifier.LicenseInfo(), new WrongNonceServer(), null);
            AssertExpiresAfterMaxAge(() => session.ValidateWithServer(null));
        }
    }
}
