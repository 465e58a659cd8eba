/*
 * A command-line demo that needs seven arguments, computes this computer's fingerprint and then
 * calls the licence portal in a fixed sequence. The sequence is: info, a trial registration and a
 * full-version check through PortalLM's static methods, then initialize, module login, module
 * logout and refresh through an IPortalLM instance. Each result is printed with its error code and
 * PortalLM.httpLastErrorMessage.
 */
using System;

namespace TelroLix
{
    /// <summary>
    /// Shows how a licensed application calls the library: the computer's fingerprint, the portal's
    /// info, a trial, a full-version check and the floating licence calls.
    /// </summary>
    public class Example
    {
        public static int Main(string[] args)
        {
            // Any other count prints the usage line and exits with 1 before the portal is
            // contacted.
            if (args.Length != 7)
            {
                Console.WriteLine("usage: Example.exe application userName organisation eMailAddress serialNo licenceKey moduleShortCut");
                return 1;
            }
            string application    = args[0];
            string userName       = args[1];
            string organisation   = args[2];
            string eMailAddress   = args[3];
            string serialNo       = args[4];
            string licenceKey     = args[5];
            string moduleShortCut = args[6];

            HardwareInfo hardware = new HardwareInfo();
            Console.WriteLine("computerName = " + hardware.computerName + ", hardwareHash = " + hardware.getHardwareHash());

            string ipClient, ipServer, hostname, apiName, apiVersion;
            PortalLM.ErrorCode errorCode = PortalLM.info(application, out ipClient, out ipServer, out hostname, out apiName, out apiVersion);
            Print("info", errorCode, "ipClient = " + ipClient + ", ipServer = " + ipServer + ", hostname = " + hostname + ", apiName = " + apiName + ", apiVersion = " + apiVersion);

            string date, key;
            // The trial call takes the HardwareInfo object itself, while the floating calls below
            // take the computer name and hash separately.
            errorCode = PortalLM.registerTestVersion(application, hardware, eMailAddress, userName, organisation, out date, out key);
            Print("registerTestVersion", errorCode, "date = " + date + ", key = " + key);

            string fullModuleShortCut;
            int freeLicences, maxLicences;
            // fullModuleShortCut is only printed; login and logout below use the module from
            // args[6]. maxLicences is reused as an out argument by every later call, so each Print
            // shows only the latest value.
            errorCode = PortalLM.checkFullVersion(application, userName, organisation, serialNo, licenceKey, out fullModuleShortCut, out maxLicences);
            Print("checkFullVersion", errorCode, "moduleShortCut = " + fullModuleShortCut + ", maxLicences = " + maxLicences);

            IPortalLM portal = new PortalLMImpl();
            errorCode = portal.floatingInitializeApp(application, userName, organisation, serialNo, licenceKey, hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences);
            Print("floatingInitializeApp", errorCode, "freeLicences = " + freeLicences + ", maxLicences = " + maxLicences);

            // Login and logout identify the seat by module, serial number and computer, without
            // application, user or licence key.
            errorCode = portal.floatingLoginModule(moduleShortCut, serialNo, hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences);
            Print("floatingLoginModule", errorCode, "freeLicences = " + freeLicences + ", maxLicences = " + maxLicences);

            errorCode = portal.floatingLogoutModule(moduleShortCut, serialNo, hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences);
            Print("floatingLogoutModule", errorCode, "freeLicences = " + freeLicences + ", maxLicences = " + maxLicences);

            errorCode = portal.floatingRefreshApp(application, userName, organisation, serialNo, licenceKey, hardware.computerName, hardware.getHardwareHash(), out freeLicences, out maxLicences);
            Print("floatingRefreshApp", errorCode, "freeLicences = " + freeLicences + ", maxLicences = " + maxLicences);
            // Returns 0 once every call has run, whatever error codes came back.
            return 0;
        }

        /// <summary>
        /// Prints "call: code, values, message = ..." with the enum's name for the code. The
        /// message is a static read right after the call, so it must be printed before the next
        /// request is made.
        /// </summary>
        private static void Print(string call, PortalLM.ErrorCode errorCode, string values)
        {
            Console.WriteLine(call + ": " + errorCode + ", " + values + ", message = " + PortalLM.httpLastErrorMessage);
        }
    }
}
