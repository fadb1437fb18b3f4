using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace RAVDesktop
{
    //FIXTURE: Registers RAVDesk as the example does and runs the web service stand-in on a loopback port.
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Both ports come from freePort, but only Url gets a listener; ClosedUrl stays closed for
        /// the offline tests.
        /// </summary>
        public String Url = "http://127.0.0.1:" + freePort(), ClosedUrl = "http://127.0.0.1:" + freePort();
        Process service;

        public StandIn()
        {
            RAVExample.registerRAVDesk();
            String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RAVWebService.exe");
            service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Url + "/") { UseShellExecute = false, RedirectStandardOutput = true });
            Uri uri = new Uri(Url);
            // Polls every 100 ms until a TCP connect succeeds; once 20 seconds have passed, the
            // last SocketException is rethrown and the fixture fails.
            for (DateTime end = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try { new TcpClient(uri.Host, uri.Port).Close(); break; }
                catch (SocketException) { if (DateTime.Now > end) { throw; } }
            }
        }

        static int freePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is read back and released
            // again.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() { service.Kill(); }
    }

    public class RAVDeskTests : IClassFixture<StandIn>
    {
        StandIn standIn;
        /// <summary>
        /// Profiles are expected at &lt;base directory&gt;/&lt;packageID&gt;/CurrProf.XML, which is
        /// where newPackage looks.
        /// </summary>
        static String ravFolder = AppDomain.CurrentDomain.BaseDirectory;

        public RAVDeskTests(StandIn standIn) { this.standIn = standIn; }

        //Installs the package's SAF pointing at the URL (none when null) and removes its local profile
        static String newPackage(String packageID, String url)
        {
            // Deleted first so that a null url really leaves the package without a SAF.
            File.Delete(Path.Combine(RAVExample.safFolder, "RAVSAF-" + packageID + ".XML"));
            // PropertyID 7 is the value the later asserts on PropertyID expect.
            if (url != null) { RAVExample.installSAF(packageID, 7, url); }
            String profile = Path.Combine(ravFolder, packageID, "CurrProf.XML");
            File.Delete(profile);
            return profile;
        }

        //Writes a local profile with levels 00000, encrypted as RAVSaveSettings writes it
        static void writeProfile(String profile, String packageID, int machineNo, int firstUsedDaysAgo, int connectedDaysAgo, int noDaysAllowedWC,
            int noDaysAllowedTR, int noRunsUsed, int noRunsAllowed, int actionDaysAhead = 0, bool keepRunning = true, bool encrypted = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(profile));
            // With encrypted false, the XML is written straight to the profile path.
            String plain = encrypted ? Path.GetTempFileName() : profile;
            // Dates go through DateTime.ToString in the current culture. InstallDate and
            // FirstUsedDate are the same day, and NoDaysUsed equals firstUsedDaysAgo; for example,
            // firstUsedDaysAgo 40 gives FirstUsedDate today minus 40 and NoDaysUsed 40.
            File.WriteAllText(plain, "<RAVsettings>\n<PackageID>" + packageID + "</PackageID>\n<PropertyID>00007</PropertyID>\n<MachineNo>" + machineNo +
                "</MachineNo>\n<LastIPUsed>unknown</LastIPUsed>\n<LimitMachines>2</LimitMachines>\n<InstallDate>" + DateTime.Today.AddDays(-firstUsedDaysAgo) +
                "</InstallDate>\n<FirstUsedDate>" + DateTime.Today.AddDays(-firstUsedDaysAgo) + "</FirstUsedDate>\n<ActionDate>" + DateTime.Today.AddDays(actionDaysAhead) +
                "</ActionDate>\n<DateLastConnected>" + DateTime.Today.AddDays(-connectedDaysAgo) + "</DateLastConnected>\n<AccessLevel>00000</AccessLevel>\n<NoDaysAllowedWC>" +
                noDaysAllowedWC + "</NoDaysAllowedWC>\n<NoDaysAllowedTR>" + noDaysAllowedTR + "</NoDaysAllowedTR>\n<NoRunsAllowed>" + noRunsAllowed +
                "</NoRunsAllowed>\n<NoDaysUsed>" + firstUsedDaysAgo + "</NoDaysUsed>\n<NoRunsUsed>" + noRunsUsed + "</NoRunsUsed>\n<Ownership>1</Ownership>\n" +
                "<DeferredLevel>00000</DeferredLevel>\n<KeepRunning>" + keepRunning + "</KeepRunning>\n</RAVsettings>\n");
            if (encrypted)
            {
                // Uses the same password as installSAF, so RAVDesk can decrypt the result.
                RAVDesk.Encrypt(plain, profile, "ENCRYPTION_PASSWORD_PLACEHOLDER");
                File.Delete(plain);
            }
        }

        [Fact]
        public void RAVIsRefusedByTheServiceAndASecondRunLoadsTheEncryptedProfile()
        {
            String profile = newPackage("RAVFIRST", standIn.Url);
            RAVDesk first = new RAVDesk();
            first.RAV("RAVFIRST");

            Assert.Equal("00000", first.AccessLevel);
            Assert.Equal(0, first.ClientStatus);
            Assert.Equal("Package access has been denied. No further information available.", first.LastErrorMessage);
            // Running RAV counts this run, so NoRunsUsed goes from zero to 1.
            Assert.Equal(1, first.NoRunsUsed);
            // The saved profile isn't readable as plain XML, which shows RAV wrote it encrypted.
            Assert.Throws<XmlException>(() => new XmlDocument().Load(profile));

            // Waits past a second boundary, so a freshly created InstallDate would print
            // differently; equal strings show the second run read the saved profile.
            Thread.Sleep(1100);
            RAVDesk second = new RAVDesk();
            second.RAV("RAVFIRST");
            Assert.Equal(first.InstallDate.ToString(), second.InstallDate.ToString());
            Assert.Equal("00000", second.AccessLevel);
        }

        [Fact]
        public void RefreshConfigTakesTheServiceProfile()
        {
            newPackage("RAVREFRESH", standIn.Url);
            RAVDesk rav = new RAVDesk();

            Assert.True(rav.RefreshConfig("RAVREFRESH"));
            Assert.Equal(7, rav.PropertyID);
            Assert.Equal("00000", rav.AccessLevel);
        }

        [Fact]
        public void UpdateRunsUsedSavesTheCountInTheProfile()
        {
            String profile = newPackage("RAVRUNS", standIn.Url);
            RAVDesk rav = new RAVDesk();
            rav.RAV("RAVRUNS");

            // The test expects 10 when a profile exists; compare the 1 expected without one
            // further down. A fresh reader then finds the stored count of 7.
            Assert.Equal(10, rav.updateRunsUsed(7));
            RAVDesk reader = new RAVDesk();
            Assert.True(reader.LoadProperties(profile));
            Assert.Equal(7, reader.NoRunsUsed);
        }

        [Fact]
        public void DeleteLocalConfigRemovesTheProfile()
        {
            String profile = newPackage("RAVDELETE", standIn.Url);
            new RAVDesk().RAV("RAVDELETE");
            Assert.True(File.Exists(profile));

            // 0 is the expected result of a successful delete.
            Assert.Equal(0, new RAVDesk().deleteLocalConfig("RAVDELETE"));
            Assert.False(File.Exists(profile));
        }

        [Fact]
        public void LoadPropertiesReadsAPlainProfile()
        {
            String profile = Path.Combine(Path.GetTempPath(), "RAVPLAIN", "CurrProf.XML");
            // The arguments are machine 3, first used 1 day ago, last connected 2 days ago, 5 days
            // allowed without connection, no run or day limits, and 9 runs used.
            writeProfile(profile, "RAVPLAIN", 3, 1, 2, 5, 0, 9, 0, encrypted: false);
            RAVDesk rav = new RAVDesk();

            Assert.True(rav.LoadProperties(profile));
            Assert.Equal("RAVPLAIN", rav.PackageID);
            Assert.Equal(7, rav.PropertyID);
            Assert.Equal(3, rav.MachineNo);
            Assert.Equal(DateTime.Today.AddDays(-2), rav.DateLastConnected);
            Assert.Equal(9, rav.NoRunsUsed);
            Assert.Equal(2, rav.LimitMachines);
        }

        [Fact]
        public void EncryptThenDecryptGiveBackTheFile()
        {
            String plain = Path.GetTempFileName(), enc = plain + ".ENC", dec = plain + ".DEC";
            File.WriteAllText(plain, "<RAVsettings><PackageID>ENC1</PackageID></RAVsettings>");

            RAVDesk.Encrypt(plain, enc, "ENCRYPTION_PASSWORD_PLACEHOLDER");
            RAVDesk.Decrypt(enc, dec, "ENCRYPTION_PASSWORD_PLACEHOLDER");

            // The encrypted bytes must differ from the plain ones, and decrypting must give back
            // identical bytes.
            Assert.False(File.ReadAllBytes(enc).SequenceEqual(File.ReadAllBytes(plain)));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(dec));
        }

        [Fact]
        public void WithoutASAFRAVAndRefreshConfigFail()
        {
            // A null URL installs no SAF, which RAV reports as ClientStatus 5.
            newPackage("RAVNOSAF", null);
            RAVDesk rav = new RAVDesk();
            rav.RAV("RAVNOSAF");

            Assert.Equal(5, rav.ClientStatus);
            Assert.Equal("00000", rav.AccessLevel);
            Assert.Equal("There is no Software Activation File installed.", rav.LastErrorMessage);
            Assert.False(new RAVDesk().RefreshConfig("RAVNOSAF"));
            Directory.Delete(Path.DirectorySeparatorChar + "RAVNOSAF", true);   //RAV saves this profile before it finds its own folder
        }

        [Fact]
        public void WithoutAProfileUpdateRunsUsedAndLoadPropertiesFail()
        {
            String profile = newPackage("RAVNOPROFILE", null);

            // PackageID is set directly, without RAV, so updateRunsUsed looks for a profile that
            // newPackage has removed.
            Assert.Equal(1, new RAVDesk { PackageID = "RAVNOPROFILE" }.updateRunsUsed(3));
            Assert.False(new RAVDesk().LoadProperties(profile));
        }

        [Fact]
        public void AFirstRunNeedsTheService()
        {
            // There is no profile and the service is unreachable, so this is a first run without a
            // connection and gives status 7.
            newPackage("RAVOFFLINE0", standIn.ClosedUrl);
            RAVDesk rav = new RAVDesk();
            rav.RAV("RAVOFFLINE0");

            Assert.Equal(7, rav.ClientStatus);
            Assert.Equal("00000", rav.AccessLevel);
            Assert.Equal("For initial install run of the package, an Internet connection MUST be available.", rav.LastErrorMessage);
        }

        /// <summary>
        /// Each row breaks one offline limit. RAVOFFLINE1: last connected 10 days ago against 5
        /// allowed gives status 1. RAVOFFLINE2: first used 40 days ago against a 30-day limit gives
        /// 2. RAVOFFLINE3: 10 runs against 5 allowed gives 3. The limits left at 0 are expected not
        /// to refuse.
        /// </summary>
        [Theory]
        [InlineData("RAVOFFLINE1", 10, 5, 1, 0, 1, 0, 1, "Package could not be validated within the last 5 days...")]
        [InlineData("RAVOFFLINE2", 1, 5, 40, 30, 1, 0, 2, "Run limitation of 30 days has elapsed...")]
        [InlineData("RAVOFFLINE3", 1, 5, 1, 0, 10, 5, 3, "Run limitation of 5 runs has been exceeded...")]
        public void OfflineRulesRefuseAnActivatedMachine(String packageID, int connectedDaysAgo, int noDaysAllowedWC, int firstUsedDaysAgo,
            int noDaysAllowedTR, int noRunsUsed, int noRunsAllowed, int clientStatus, String message)
        {
            // MachineNo 3 makes the profile look already activated, so RAV applies the offline
            // rules instead of the first-run rule.
            writeProfile(newPackage(packageID, standIn.ClosedUrl), packageID, 3, firstUsedDaysAgo, connectedDaysAgo, noDaysAllowedWC, noDaysAllowedTR, noRunsUsed, noRunsAllowed);
            RAVDesk rav = new RAVDesk();
            rav.RAV(packageID);

            Assert.Equal(clientStatus, rav.ClientStatus);
            Assert.Equal("00000", rav.AccessLevel);
            Assert.Equal(message, rav.LastErrorMessage);
        }

        [Fact]
        public void AFutureActionDateWithoutKeepRunningDeactivates()
        {
            // ActionDate is 5 days ahead and KeepRunning is false, which the test expects to
            // deactivate the package with status 9.
            writeProfile(newPackage("RAVDEFERRED", standIn.ClosedUrl), "RAVDEFERRED", 3, 1, 0, 5, 0, 1, 0, 5, false);
            RAVDesk rav = new RAVDesk();
            rav.RAV("RAVDEFERRED");

            Assert.Equal(9, rav.ClientStatus);
            Assert.Equal("00000", rav.AccessLevel);
            Assert.StartsWith("Package is de-activated until ", rav.LastErrorMessage);
        }

        [Fact]
        public void UpdateCountFalseDoesNotCountTheRun()
        {
            writeProfile(newPackage("RAVNOCOUNT", standIn.ClosedUrl), "RAVNOCOUNT", 3, 1, 0, 5, 0, 4, 0);
            // updateCount is a string flag; "false" leaves the stored 4 runs unchanged.
            RAVDesk rav = new RAVDesk { updateCount = "false" };
            rav.RAV("RAVNOCOUNT");

            Assert.Equal(4, rav.NoRunsUsed);
            Assert.Equal("00000", rav.AccessLevel);
        }
    }
}
