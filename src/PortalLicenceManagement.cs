/*
 * Exposes floating-licence calls through the IPortalLM interface, so callers can hold an instance
 * instead of calling the static PortalLM methods directly. PortalLMImpl forwards each of its four
 * methods unchanged to the matching PortalLM method, passing all arguments and both out counts
 * straight through and returning the same error code. IHardwareInfo separately declares one method
 * that yields a hardware hash string.
 */
using System.Management;

using Newtonsoft.Json;

using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Principal;

namespace TelroLix
{
    /// <summary>
    /// Holds no fields, so every instance behaves alike; all results, including freeLicences and
    /// maxLicences, come from PortalLM.
    /// </summary>
    public class PortalLMImpl : IPortalLM

    {
        /// <summary>
        /// Sends application, user, organisation, serial and licence key along with the machine
        /// name and hardware hash; PortalLM sets both out counts before this returns.
        /// </summary>
        public PortalLM.ErrorCode floatingInitializeApp(string application, string userName, string organisation, string serialNo, string licenceKey64, string computerName, string hardwareHash, out int freeLicences, out int maxLicences)  
        {
            return PortalLM.floatingInitializeApp(application, userName, organisation, serialNo, licenceKey64, computerName, hardwareHash, out freeLicences, out maxLicences);
        }

        /// <summary>
        /// Takes exactly the same arguments as floatingInitializeApp, so one set of values can
        /// serve both calls.
        /// </summary>
        public PortalLM.ErrorCode floatingRefreshApp(string application, string userName, string organisation, string serialNo, string licenceKey64, string computerName, string hardwareHash, out int freeLicences, out int maxLicences)  
        { 
            return PortalLM.floatingRefreshApp(application, userName, organisation, serialNo, licenceKey64, computerName, hardwareHash, out freeLicences, out maxLicences);
        }

        /// <summary>
        /// Module calls name the module by moduleShortCut and the machine by serial, computer name
        /// and hardware hash, with no user or licence key.
        /// </summary>
        public PortalLM.ErrorCode floatingLoginModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash, out int freeLicences, out int maxLicences)  {
            return PortalLM.floatingLoginModule(moduleShortCut, serialNo, computerName, hardwareHash, out freeLicences, out maxLicences);
        }

        /// <summary>
        /// Uses the same four identifying values as floatingLoginModule.
        /// </summary>
        public PortalLM.ErrorCode floatingLogoutModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash, out int freeLicences, out int maxLicences)  {
            return PortalLM.floatingLogoutModule(moduleShortCut, serialNo, computerName, hardwareHash, out freeLicences, out maxLicences);
        }
    }

    #region Interfaces

    public interface IPortalLM {
        PortalLM.ErrorCode floatingInitializeApp(string application, string userName, string organisation, string serialNo, string licenceKey64, string computerName, string hardwareHash, out int freeLicences, out int maxLicences);
        PortalLM.ErrorCode floatingRefreshApp(string application, string userName, string organisation, string serialNo, string licenceKey64, string computerName, string hardwareHash, out int freeLicences, out int maxLicences);
        PortalLM.ErrorCode floatingLoginModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash, out int freeLicences, out int maxLicences);
        PortalLM.ErrorCode floatingLogoutModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash, out int freeLicences, out int maxLicences);
    }

    public  interface IHardwareInfo
    {
        string getHardwareHash();
    }

    #endregion
}
