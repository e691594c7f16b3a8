using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LorviVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // GActivateKeyPath is static and APIDomain comes from the environment: these tests run one at a time.
    public class SoftwareActivateTests : IDisposable
    {
        private static readonly string StandIn = StartStandIn();
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets a fresh, empty directory.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private string KeyPath { get { return Path.Combine(dir, "GWAKey"); } }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartStandIn()
        {
            string port = FreePort().ToString();
            // With only this pair, an update check for Demo gets "2.0.1" back and any other name
            // gets an empty answer.
            LicenseServer.Program.Start(new[] { port, "Demo=2.0.1" });
            return "http://127.0.0.1:" + port + "/";
        }

        private SoftwareActivate Open(string apiDomain)
        {
            // The address is set before construction; the key path points into this test's
            // directory, so no key exists until a test writes one.
            Environment.SetEnvironmentVariable("APIDomain", apiDomain);
            return new SoftwareActivate("Demo", KeyPath);
        }

        // A key file in the protocol's 15-item form, encoded by the library itself; none of them verifies.
        private void WriteKey(string sn, DateTime avaiableDate)
        {
            // Unpadded month and day with a 12-hour clock and AM/PM, in the invariant culture so
            // the text is the same on any machine locale.
            string date = avaiableDate.ToString("M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
            // Fifteen comma-separated items: the serial first, the given date at items five, six
            // and fourteen, the software name at item eight, and the current UTC time as a
            // ToBinary long last.
            string content = sn + ",,,KEY," + date + "," + date + ",P,Demo,,,N,N,," + date + "," + DateTime.UtcNow.ToBinary();
            // EcodeString is private static and reached only by reflection; if it is renamed or
            // its parameters change, GetMethod gives null or Invoke throws, and every test writing
            // a key fails.
            MethodInfo encode = typeof(SoftwareActivate).GetMethod("EcodeString", BindingFlags.NonPublic | BindingFlags.Static);
            File.WriteAllText(KeyPath, (string)encode.Invoke(null, new object[] { content }));
        }

        public void Dispose()
        {
            // Clearing APIDomain keeps this test's server address from reaching the next test; the
            // recursive delete also takes any log files written here.
            Environment.SetEnvironmentVariable("APIDomain", null);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QueryGKeyInfo_without_key_file_gives_minus_25()
        {
            SoftwareActivate activate = Open(StandIn);
            Assert.Equal(-25, activate.QueryGKeyInfo());
            Assert.Equal("No GKey file!", activate.PrivobexActivateDesc);
        }

        [Fact]
        public void Malformed_key_file_gives_9()
        {
            SoftwareActivate activate = Open(StandIn);
            File.WriteAllText(KeyPath, "not a key");
            // Both query methods give 9 for the same unreadable file.
            Assert.Equal(9, activate.QueryGKeyInfo());
            Assert.Equal(9, activate.QueryGKeyInfoWithOutSN());
            Assert.Equal("GKey File Format is incorrect!!", activate.PrivobexActivateDesc);
        }

        [Fact]
        public void Key_of_another_unit_gives_8_and_an_expired_key_gives_5_until_activation_deletes_it()
        {
            Environment.SetEnvironmentVariable("APIDomain", StandIn);
            // The three-argument constructor supplies the unit serial SN1, which Open cannot pass.
            SoftwareActivate activate = new SoftwareActivate("Demo", KeyPath, "SN1");
            WriteKey("SN2", DateTime.UtcNow.AddDays(30));
            // The key names SN2 and is dated thirty days ahead, so the serial mismatch alone gives
            // 8.
            Assert.Equal(8, activate.QueryGKeyInfo());
            WriteKey("SN1", DateTime.UtcNow.AddDays(-1));
            // Same serial but dated a day back gives 5.
            Assert.Equal(5, activate.QueryGKeyInfo());
            Assert.Equal("GKey File Expiered", activate.PrivobexActivateDesc);
            Assert.Equal(26, activate.ActivatePrivobexSoftware());
            Assert.False(File.Exists(KeyPath));
        }

        [Fact]
        public void DeleteGKey_removes_the_key_file()
        {
            SoftwareActivate activate = Open(StandIn);
            File.WriteAllText(KeyPath, "not a key");
            Assert.True(activate.DeleteGKey());
            Assert.False(File.Exists(KeyPath));
        }

        [Fact]
        public void VerifyLastCertificationDate_refuses_a_date_ahead_of_the_clock()
        {
            SoftwareActivate activate = Open(StandIn);
            // The field holds a DateTime.ToBinary long as text: an hour ago passes, ten minutes
            // ahead fails, and text that does not parse gives false rather than throwing.
            activate.sLastCertificationDate = DateTime.UtcNow.AddHours(-1).ToBinary().ToString();
            Assert.True(activate.VerifyLastCertificationDate());
            activate.sLastCertificationDate = DateTime.UtcNow.AddMinutes(10).ToBinary().ToString();
            Assert.False(activate.VerifyLastCertificationDate());
            activate.sLastCertificationDate = "not a date";
            Assert.False(activate.VerifyLastCertificationDate());
        }

        [Fact]
        public void Activation_without_a_server_gives_minus_25()
        {
            // Nothing listens on a fresh free port, so the connection check fails and activation
            // returns -25.
            SoftwareActivate activate = Open("http://127.0.0.1:" + FreePort() + "/");
            Assert.False(activate.CheckForInternetConnection());
            Assert.Equal(-25, activate.ActivatePrivobexSoftware());
        }

        [Theory]
        [InlineData("plain")]
        [InlineData("SLA")]
        [InlineData("PO")]
        [InlineData("EULA")]
        public void Every_activation_form_is_refused_by_the_stand_in(string form)
        {
            SoftwareActivate activate = Open(StandIn);
            Assert.True(activate.CheckForInternetConnection());
            // All four activation forms are refused the same way; the raw reply is kept in
            // PrivobexServerDesc and no key file is written.
            int result = form == "SLA" ? activate.ActivatePrivobexSoftware_withSLA()
                : form == "PO" ? activate.ActivatePrivobexSoftware_withPO()
                : form == "EULA" ? activate.ActivatePrivobexSoftware_withEULA()
                : activate.ActivatePrivobexSoftware();
            Assert.Equal(26, result);
            Assert.Equal("Activate:26", activate.PrivobexServerDesc);
            Assert.False(File.Exists(KeyPath));
        }

        [Fact]
        public void ErollDeviceIntoOrder_keeps_the_server_reply()
        {
            SoftwareActivate activate = Open(StandIn);
            activate.ErollDeviceIntoOrder();
            Assert.Equal("Activate:26", activate.PrivobexServerDesc);
        }

        [Fact]
        public void CheckNewPrivobexSoftware_reads_the_server_version()
        {
            SoftwareActivate activate = Open(StandIn);
            activate.CheckNewPrivobexSoftware();
            Assert.Equal("2.0.1", activate.PrivobexServerSWVer);
        }

        [Fact]
        public void DateTimeDateCalibration_reads_the_server_clock()
        {
            SoftwareActivate activate = Open(StandIn);
            DateTime server = DateTime.FromBinary(activate.DateTimeDateCalibration());
            Assert.True(Math.Abs((server - DateTime.UtcNow).TotalMinutes) < 1);
        }

        [Fact]
        public void The_log_file_turns_on_GSA_Log_and_starts_it_anew()
        {
            string startDir = Environment.CurrentDirectory;
            // The log files are looked for in the current directory, so the test moves it into the
            // temp directory and restores it in finally for later tests.
            Environment.CurrentDirectory = dir;
            try
            {
                // An empty file named log is enough; the stale text must be gone afterwards,
                // showing GSA_Log.txt is started anew rather than appended to.
                File.WriteAllText(Path.Combine(dir, "log"), "");
                File.WriteAllText(Path.Combine(dir, "GSA_Log.txt"), "earlier run");
                Open(StandIn).ActivatePrivobexSoftware();
                string log = File.ReadAllText(Path.Combine(dir, "GSA_Log.txt"));
                Assert.DoesNotContain("earlier run", log);
                // Plain activation posts to EchoV103 under the APIDomain address.
                Assert.Contains("[CheckPrivobexActivateAPI] Post Data to " + StandIn + "EchoV103", log);
            }
            finally
            {
                Environment.CurrentDirectory = startDir;
            }
        }
    }
}
