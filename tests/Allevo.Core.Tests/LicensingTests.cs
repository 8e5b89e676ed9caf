/*
 * Runs the licensing calls of LicenseManager against real per-machine storage: evaluating and
 * starting a trial, detecting a tampered trial record or clock, handling unverified license files,
 * importing, activating over HTTP, deactivating and building an offline request code. Each test
 * instance gets its own family code, so its license file, seal file and registry key never meet
 * another test's. Managers for the same family share that persisted state, which is why a second
 * Manager() sees the trial the first one started. Most tests call Evaluate first, since the later
 * checks compare against the state it sets. Dispose removes everything the family created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Allevo.Core.Licensing;
using Allevo.Core.Logging;
using Allevo.Core.Util;
using Microsoft.Win32;
using Xunit;

namespace Allevo.Core.Tests
{
    /// <summary>The licensing jobs as an add-in runs them, each under a family code of its own.</summary>
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a new family such as "TEST" plus
        /// 12 upper-case hex digits and starts with no trial record.
        /// </summary>
        private readonly string _family = "TEST" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();

        /// <summary>
        /// The version "2.1.0" is what the offline request code later reports as "av".
        /// </summary>
        private LicenseManager Manager() => LicenseManager.ForMachine(_family, "2.1.0");

        public void Dispose()
        {
            // A server URL set by an activation test would otherwise reach every later test in the
            // process.
            Environment.SetEnvironmentVariable("ALLEVO_LICENSE_SERVER", null);
            new FileLicenseStorage(_family).Delete();
            // Attributes are reset first so a read-only flag cannot block the delete; a missing
            // file throws FileNotFoundException, an IOException, which is swallowed.
            string seals = Path.Combine(AppPaths.MachineData, "licenses", "." + _family.ToLowerInvariant() + ".st");
            try { File.SetAttributes(seals, FileAttributes.Normal); File.Delete(seals); } catch (IOException) { }
            // Passing false means a family that never wrote a registry key does not throw here.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AllevoYazilim\State\" + _family, false);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; stopping the listener at once leaves
            // that port with nothing listening.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void FirstEvaluateStartsTheTrialThatLaterManagersSee()
        {
            var mgr = Manager();
            Assert.Equal(LicenseState.Trial, mgr.Evaluate());
            // The difference must lie between -1 and 0 minutes because TrialEndsUtc was fixed
            // before DateTime.UtcNow is read here.
            Assert.InRange((mgr.TrialEndsUtc - DateTime.UtcNow.AddDays(mgr.TrialDays)).TotalMinutes, -1, 0);
            Assert.Equal(mgr.TrialDays, mgr.DaysLeft);
            Assert.True(mgr.IsUsable);
            Assert.True(mgr.IsEnabled("ANYPRODUCT"));
            Assert.True(mgr.HasFeature("PREMIUM"));

            // The new manager reads the stored trial start instead of starting a fresh trial, so
            // both end at the same instant.
            var again = Manager();
            Assert.Equal(LicenseState.Trial, again.Evaluate());
            Assert.Equal(mgr.TrialEndsUtc, again.TrialEndsUtc);
        }

        [Fact]
        public void TamperedTrialRecordEndsTheTrial()
        {
            Manager().Evaluate();
            // Overwriting "ts" with plain "x" in place of a sealed value makes the trial expired,
            // with zero days left.
            new MachineTrialStorage(_family).Write("ts", "x");
            var mgr = Manager();
            Assert.Equal(LicenseState.TrialExpired, mgr.Evaluate());
            Assert.False(mgr.IsUsable);
            Assert.False(mgr.IsEnabled("ANYPRODUCT"));
            Assert.Equal(0, mgr.DaysLeft);
        }

        [Fact]
        public void LastSeenFarAheadOfNowIsAClockRollback()
        {
            var mgr = Manager();
            mgr.Evaluate();
            // The value is sealed with the manager's own BindingId, so it passes the seal check;
            // being three days ahead of now is what yields Invalid with reason "Clock".
            new MachineTrialStorage(_family).Write("ls", SealedDate.Seal(DateTime.UtcNow.AddDays(3), mgr.BindingId));
            Assert.Equal(LicenseState.Invalid, mgr.Evaluate());
            Assert.Equal("Clock", mgr.InvalidReason);
            Assert.False(mgr.IsUsable);
        }

        [Fact]
        public void UnverifiedLicenseFileWaitsUntilTheTrialEnds()
        {
            // The file has a base64url JSON payload with the right family but a second segment
            // that is no vendor signature; while the trial runs it is not checked, so Info stays
            // null.
            new FileLicenseStorage(_family).Save(Base64Url.Encode(Encoding.UTF8.GetBytes("{\"v\":1,\"fam\":\"" + _family + "\"}")) + ".c2ln");
            var mgr = Manager();
            Assert.Equal(LicenseState.Trial, mgr.Evaluate());
            Assert.Null(mgr.Info);

            // Backdating "ts" by TrialDays + 1 days ends the trial, and only then is the saved
            // file checked and rejected with a reason starting "Signature".
            new MachineTrialStorage(_family).Write("ts", SealedDate.Seal(DateTime.UtcNow.AddDays(-mgr.TrialDays - 1), mgr.BindingId));
            Assert.Equal(LicenseState.Invalid, mgr.Evaluate());
            Assert.StartsWith("Signature", mgr.InvalidReason);
            Assert.False(mgr.IsEnabled("ANYPRODUCT"));
        }

        [Fact]
        public void ImportOfAFileNotSignedByTheVendorIsRefused()
        {
            var mgr = Manager();
            mgr.Evaluate();
            // A refused import stores nothing and leaves the trial state unchanged.
            var r = mgr.ImportLicenseFile("eyJ2IjoxfQ.AAAA");
            Assert.False(r.Ok);
            Assert.Equal("Signature", r.ErrorCode);
            Assert.Null(new FileLicenseStorage(_family).Load());
            Assert.Equal(LicenseState.Trial, mgr.State);
        }

        [Fact]
        public void ActivateIsRefusedByTheStandInServer()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var mgr = Manager();
            mgr.Evaluate();
            // The server started from LicenseServerStub.Program is disposed when the using block
            // ends.
            using (LicenseServerStub.Program.Start(url))
            {
                Environment.SetEnvironmentVariable("ALLEVO_LICENSE_SERVER", url);
                // The key is trimmed, upper-cased and stripped of its inner space, keeping the
                // dash: " swp1-abcd 2345 " is sent as "SWP1-ABCD2345".
                var r = mgr.Activate(" swp1-abcd 2345 ");
                Assert.False(r.Ok);
                Assert.Equal("Refused", r.ErrorCode);
                Assert.EndsWith("it was sent SWP1-ABCD2345", r.Message);
                Assert.Null(r.LicenseFile);
            }
            Assert.Equal(LicenseState.Trial, mgr.State);
            Assert.Null(new FileLicenseStorage(_family).Load());
        }

        [Fact]
        public void ActivateWithNoServerListeningIsANetworkError()
        {
            // FreePort released its port, so the connection is refused and Activate reports
            // "Network".
            Environment.SetEnvironmentVariable("ALLEVO_LICENSE_SERVER", "http://127.0.0.1:" + FreePort());
            var mgr = Manager();
            mgr.Evaluate();
            var r = mgr.Activate("SWP1-ABCD-2345");
            Assert.False(r.Ok);
            Assert.Equal("Network", r.ErrorCode);
            Assert.Equal(LicenseState.Trial, mgr.State);
        }

        [Fact]
        public void DeactivateWithoutAnAcceptedLicenseIsNotFound()
        {
            var mgr = Manager();
            mgr.Evaluate();
            Assert.Equal("NotFound", mgr.Deactivate().ErrorCode);
        }

        [Fact]
        public void OfflineRequestCodeCarriesKeyAndBinding()
        {
            var mgr = Manager();
            // No Evaluate is needed first; "swp1 abcd" comes back as "SWP1ABCD" in
            // base64url-encoded JSON.
            var code = mgr.OfflineRequestCode("swp1 abcd");
            IDictionary<string, object> o = Json.ParseObject(Encoding.UTF8.GetString(Base64Url.Decode(code)));
            Assert.Equal("SWP1ABCD", o["lk"]);
            Assert.Equal(_family, o["fam"]);
            // The binding type is "machine" because the manager was built with ForMachine.
            Assert.Equal("machine", o["bt"]);
            Assert.Equal(mgr.BindingId, o["bi"]);
            Assert.Equal(Environment.MachineName, o["mn"]);
            Assert.Equal("2.1.0", o["av"]);
        }
    }
}
