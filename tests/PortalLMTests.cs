using System;
using System.IO;
using Xunit;

namespace TelroLix.Tests
{
    // Run against the licence-portal stand-in that run.sh starts at PORTAL_LM_URI; it refuses
    // every licence, trial and seat.
    public class PortalLMTests
    {
        /// <summary>
        /// One static HardwareInfo supplies the name and hash to every test in the class.
        /// </summary>
        private static readonly HardwareInfo hardware = new HardwareInfo();

        [Fact]
        public void InfoGivesTheCallersAddressAndApiVersion()
        {
            string ipClient, ipServer, hostname, apiName, apiVersion;
            Assert.Equal(PortalLM.ErrorCode.ERR_OK, PortalLM.info("tests", out ipClient, out ipServer, out hostname, out apiName, out apiVersion));
            Assert.Equal("127.0.0.1", ipClient);
            Assert.Equal("1.3", apiVersion);
        }

        [Fact]
        public void CheckFullVersionIsRefusedOrNamesTheMissingParameter()
        {
            string moduleShortCut;
            int maxLicences;
            // The body carries licenceKey, hence ERR_WRONG_KEY; on refusal the outs come back as
            // "" and 0.
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, PortalLM.checkFullVersion("MyApp", "alice", "ACME", "SN-1001", "KEY-1", out moduleShortCut, out maxLicences));
            Assert.Equal("", moduleShortCut);
            Assert.Equal(0, maxLicences);
            Assert.False(String.IsNullOrEmpty(PortalLM.httpLastErrorMessage));

            Assert.Equal(PortalLM.ErrorCode.ERR_PARAMETER_MISSING, PortalLM.checkFullVersion("MyApp", "alice", "ACME", "", "KEY-1", out moduleShortCut, out maxLicences));
            Assert.Contains("serialNo", PortalLM.httpLastErrorMessage);
        }

        [Fact]
        public void FloatingCallsThroughIPortalLMAreRefused()
        {
            IPortalLM portal = new PortalLMImpl();
            int freeLicences, maxLicences;
            // Initialize and refresh send licenceKey and get ERR_WRONG_KEY; login and logout carry
            // no key field and get ERR_NO_LICENCE_FOUND.
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, portal.floatingInitializeApp("MyApp", "alice", "ACME", "SN-1001", "KEY-1", hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences));
            Assert.Equal(0, freeLicences + maxLicences);
            Assert.Contains("floatingInitializeApp", PortalLM.httpLastErrorMessage);
            Assert.Equal(PortalLM.ErrorCode.ERR_NO_LICENCE_FOUND, portal.floatingLoginModule("MOD1", "SN-1001", hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences));
            Assert.Equal(0, freeLicences + maxLicences);
            Assert.Contains("floatingLoginModule", PortalLM.httpLastErrorMessage);
            Assert.Equal(PortalLM.ErrorCode.ERR_NO_LICENCE_FOUND, portal.floatingLogoutModule("MOD1", "SN-1001", hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences));
            Assert.Equal(0, freeLicences + maxLicences);
            Assert.Contains("floatingLogoutModule", PortalLM.httpLastErrorMessage);
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, portal.floatingRefreshApp("MyApp", "alice", "ACME", "SN-1001", "KEY-1", hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences));
            Assert.Equal(0, freeLicences + maxLicences);
            Assert.Contains("floatingRefreshApp", PortalLM.httpLastErrorMessage);
        }

        [Fact]
        public void TrialAndBindingCallsAreRefused()
        {
            string date, key, serialNo, licenceKey64;
            int freeLicences;
            // The trial request holds no key field; concatenating date and key checks that both
            // are empty.
            Assert.Equal(PortalLM.ErrorCode.ERR_NO_LICENCE_FOUND, PortalLM.registerTestVersion("MyApp", hardware, "alice@example.org", "alice", "ACME", out date, out key));
            Assert.Equal("", date + key);
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, PortalLM.bindFullVersionToComputer("MyApp", hardware, "alice@example.org", "alice", "ACME", "SN-1001", "KEY-1", "2027-12-31", out date, out key, out freeLicences));
            Assert.Equal(0, freeLicences);
            // This method posts to the call unbindFullVersionFromComputer, as the message check
            // shows.
            Assert.Equal(PortalLM.ErrorCode.ERR_WRONG_KEY, PortalLM.unbindFullVersionToComputer("MyApp", hardware, "alice@example.org", "alice", "ACME", "SN-1001;2027-12-31", "REG-128", out serialNo, out licenceKey64, out freeLicences));
            Assert.Contains("unbindFullVersionFromComputer", PortalLM.httpLastErrorMessage);
        }

        [Fact]
        public void LevelFourLogHoldsTheRequestBodyAndThePortalsErrorCode()
        {
            string fileName = Path.GetTempFileName();
            // These are the static setters, whereas LogFileTests went through an ILogFile
            // instance.
            LogFile.setLogFileName(fileName);
            LogFile.setLogLevel(4);
            string moduleShortCut;
            int maxLicences;
            try
            {
                PortalLM.checkFullVersion("MyApp", "alice", "ACME", "SN-1001", "KEY-1", out moduleShortCut, out maxLicences);
            }
            finally
            {
                LogFile.setLogLevel(0);
            }
            string log = File.ReadAllText(fileName);
            // At level 4 the log holds the request body exactly as serialized: compact, in
            // argument order.
            Assert.Contains("{\"application\":\"MyApp\",\"userName\":\"alice\",\"organisation\":\"ACME\",\"serialNo\":\"SN-1001\",\"licenceKey\":\"KEY-1\"}", log);
            // The portal's code is logged by its enum name.
            Assert.Contains("errorInfo.errorCode      = ERR_WRONG_KEY", log);
        }
    }
}
