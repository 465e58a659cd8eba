/*
 * Calls a licence server's HTTP API. Each public method packs its arguments into a string
 * dictionary, and DoAndLogPutHttpRequest serialises that dictionary to JSON and sends it as a PUT
 * to the base address plus a page name, logging the request, the reply and the cookies. The JSON
 * reply is deserialised into a page-specific return object. Its data part fills the out
 * parameters, and its errorInfo, when present, overwrites the static httpLastErrorCode and
 * httpLastErrorMessage. Those two fields are reset when each request starts, so they describe the
 * latest call only. Every public method derives its returned ErrorCode from them, and any
 * transport failure becomes ERR_NO_CONNECTION carrying the exception message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace TelroLix
{
    /// <summary>
    /// All members are static. The only state kept between calls is the last-error pair. Each call
    /// builds its own credential cache and cookie container, so cookies received by one call are
    /// never sent by the next.
    /// </summary>
    public class PortalLM
    {
        /// <summary>
        /// Sent as the User-Agent header of every request, by both the PUT and the POST helper.
        /// </summary>
        private static string agentName      = "WelreZo Licence Manager 1.3";
        /// <summary>
        /// Also part of the fallback base address below, so changing it changes the default
        /// endpoint path. The info method declares an out parameter with the same name, which hides
        /// this field inside that method.
        /// </summary>
        private static string apiVersion     = "1.3";
        /// <summary>
        /// User name for HTTP Basic authentication. Each call places it in a CredentialCache entry
        /// keyed by the base uri.
        /// </summary>
        private static string apiUser        = "licenceManager";
        /// <summary>
        /// Password paired with apiUser in the same per-call NetworkCredential.
        /// </summary>
        private static string apiPwd         = "<API_PASSWORD>";
        
        /// <summary>
        /// Evaluated once during static initialisation. A set PORTAL_LM_URI variable wins;
        /// otherwise a built-in address containing apiVersion is used. Page names are appended
        /// directly to AbsoluteUri, so the base must end with a slash: a base ending in "/API/"
        /// with page "info" requests ".../API/info". A malformed value makes the Uri constructor
        /// throw, which surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        private static Uri uri               = new Uri(Environment.GetEnvironmentVariable("PORTAL_LM_URI") ?? "https://licence-portal.example/LM/" + apiVersion + "/API/");

        /// <summary>
        /// Code of the most recent call. It is reset to ERR_OK when a request starts and set to
        /// ERR_NO_CONNECTION when the transport throws. Afterwards it is replaced by the server's
        /// errorInfo.errorCode whenever a reply carries errorInfo.
        /// </summary>
        public static ErrorCode httpLastErrorCode;
        /// <summary>
        /// Companion message to httpLastErrorCode. Apart from info, the public methods treat a
        /// non-empty value as failure. putHttpRequest clears it to null and postHttpRequest clears
        /// it to an empty string; String.IsNullOrEmpty treats both alike.
        /// </summary>
        public static string    httpLastErrorMessage;

        /// <summary>
        /// The numeric values must match the codes the server puts in errorInfo.errorCode, because
        /// those codes are stored and returned as this type without translation. Values 2 to 15 are
        /// never assigned by this class; they only arrive through a reply.
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Zero means success, and every public method compares against ERR_OK to decide
            /// whether to go on.
            /// </summary>
            ERR_OK                      = 0,
            /// <summary>
            /// The only failure value this class assigns itself. It is used for any exception
            /// thrown while sending or reading, and for a server message paired with an ERR_OK
            /// code.
            /// </summary>
            ERR_NO_CONNECTION           = 1,
            ERR_PARAMETER_MISSING       = 2,
            ERR_NO_DATA_RETURNED        = 3,
            ERR_EXPECTING_DATA_IN_BODY  = 4,
            ERR_DB_NO_CONNECTION        = 5,
            ERR_DB_INSERT               = 6,
            ERR_DB_UPDATE               = 7,
            ERR_DB_DELETE               = 8,
            ERR_DB_KEY_NOT_FOUND        = 9,
            ERR_OWNER_NOT_FOUND         = 10,
            ERR_MODULE_NOT_FOUND        = 11,
            ERR_NO_LICENCE_FOUND        = 12,
            ERR_NO_LICENCE_LEFT         = 13,
            ERR_KEY_EXPIRED             = 14,
            ERR_WRONG_KEY               = 15,
        };

        //------------------------------------------------------------------------------------//
        // API CALL: checkFullVersion
        //------------------------------------------------------------------------------------//
        public static ErrorCode checkFullVersion(string application, string userName, string organisation, 
                                                 string serialNo, string licenceKey, 
                                                 out string moduleShortCut, out int maxLicences)
        {
            // Asks the checkFullVersion page about a full licence; on success the out values hold
            // moduleInfoData's shortcut and licence count. The credential cache entry is keyed by
            // the base uri with the Basic scheme. Page URLs below that address still find it
            // because CredentialCache matches by URI prefix.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            // A new, empty container for this call only. Cookies the server sets are seen by the
            // LogCookies trace and then dropped.
            CookieContainer mycookies                           = new CookieContainer();

            // Keys become the JSON property names of the request body, so their spelling must
            // match what the page reads. Null arguments are stored as null values and handed to
            // the serialiser unchanged.
            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["serialNo"]                                    = serialNo;
            para["licenceKey"]                                  = licenceKey;

            // Defaults are assigned before any early return so the out parameters are always
            // definitely assigned. On failure callers see an empty shortcut and zero licences
            // rather than stale values.
            moduleShortCut = "";
            maxLicences    = 0;

            // The request resets the last-error pair before sending. A non-OK code right after it
            // can therefore only be ERR_NO_CONNECTION from a thrown exception, and the method
            // returns that without parsing the reply.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "checkFullVersion", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            // When this yields null, nothing below changes the outputs or the last-error pair. The
            // message is then still null from the request, so the method returns ERR_OK with empty
            // outputs.
            Json.GetModuleInfoReturn pageReturn = Json.GetModuleInfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                // The debug text is built only at log level 4 or higher. addJsonErrorInfo leaves
                // it unchanged when errorInfo is null, so an empty result means the reply had
                // neither module data nor errorInfo.
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.moduleInfoData != null)
                    {
                        debugInfo += "moduleInfoData.moduleShortCut = " + pageReturn.moduleInfoData.moduleShortCut + "\n";
                        debugInfo += "moduleInfoData.maxLicences    = " + pageReturn.moduleInfoData.maxLicences + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // Values are copied whenever module data is present, even if the same reply's
                // errorInfo reports an error. Callers should therefore check the return code
                // before trusting them.
                if (pageReturn.moduleInfoData != null)
                {
                    moduleShortCut = pageReturn.moduleInfoData.moduleShortCut;
                    maxLicences    = pageReturn.moduleInfoData.maxLicences;
                }
                // This must run before the message test below, which reads the pair it overwrites.
                // A reply without errorInfo leaves the pair as the successful request set it.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // Failure is decided by the message alone. Code 13 with a message returns
            // ERR_NO_LICENCE_LEFT. Code ERR_OK with a message returns ERR_NO_CONNECTION. Code 13
            // with an empty or null message falls through to ERR_OK.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: floatingInitializeApp
        //------------------------------------------------------------------------------------//
        public static ErrorCode floatingInitializeApp(string application, string userName, string organisation,
                                                      string serialNo, string licenceKey64, string computerName, string hardwareHash,
                                                      out int freeLicences, out int maxLicences)
        {
            // Same request and reply handling as checkFullVersion, sent to floatingInitializeApp.
            // The licence key goes under licenceKey64, together with the computer name and
            // hardware hash. floatingInfoData supplies the free and maximum licence counts.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["serialNo"]                                    = serialNo;
            para["licenceKey64"]                                = licenceKey64;
            para["computerName"]                                = computerName;
            para["hardwareHash"]                                = hardwareHash;

            // Both counts start at zero, so a failed or empty reply reports 0 of 0 instead of
            // uninitialised values.
            freeLicences = 0;
            maxLicences  = 0;

            // The page name selects the server operation and is appended to the base address
            // unchanged.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "floatingInitializeApp", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            // Parsed with the floating-info return type shared by the refresh, login and logout
            // calls, so all four read counts from the same fields.
            Json.GetFloatingInfoReturn pageReturn = Json.GetFloatingInfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.floatingInfoData != null)
                    {
                        debugInfo += "floatingInfoData.freeLicences = " + pageReturn.floatingInfoData.freeLicences + "\n";
                        debugInfo += "floatingInfoData.maxLicences  = " + pageReturn.floatingInfoData.maxLicences + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // The counts are copied even when errorInfo in the same reply reports an error.
                // The return code, not the counts, tells whether the call succeeded.
                if (pageReturn.floatingInfoData != null)
                {
                    freeLicences   = pageReturn.floatingInfoData.freeLicences;
                    maxLicences    = pageReturn.floatingInfoData.maxLicences;
                }
                // Replaces the last-error pair with the server's code and message before the
                // message test below.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // A non-empty message fails the call. If the server sent that message with ERR_OK,
            // ERR_NO_CONNECTION is returned instead, so a message never leaves with a success
            // code.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: floatingRefreshApp
        //------------------------------------------------------------------------------------//
        public static ErrorCode floatingRefreshApp(string application, string userName, string organisation,
                                                   string serialNo, string licenceKey64, string computerName, string hardwareHash,
                                                   out int freeLicences, out int maxLicences)
        {
            // Takes the same parameters and handles the reply like floatingInitializeApp. Only the
            // page name sent differs, so what a refresh does to the counts is decided by the
            // server.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["serialNo"]                                    = serialNo;
            para["licenceKey64"]                                = licenceKey64;
            para["computerName"]                                = computerName;
            para["hardwareHash"]                                = hardwareHash;

            // Zero defaults, as in the other floating calls.
            freeLicences = 0;
            maxLicences  = 0;

            // Sent to floatingRefreshApp. A transport failure returns ERR_NO_CONNECTION here with
            // both counts still zero.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "floatingRefreshApp", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            Json.GetFloatingInfoReturn pageReturn = Json.GetFloatingInfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.floatingInfoData != null)
                    {
                        debugInfo += "floatingInfoData.freeLicences = " + pageReturn.floatingInfoData.freeLicences + "\n";
                        debugInfo += "floatingInfoData.maxLicences  = " + pageReturn.floatingInfoData.maxLicences + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // Counts come from the same floatingInfoData fields as in the initialise call.
                if (pageReturn.floatingInfoData != null)
                {
                    freeLicences   = pageReturn.floatingInfoData.freeLicences;
                    maxLicences    = pageReturn.floatingInfoData.maxLicences;
                }
                // The server's errorInfo replaces the pair and decides the outcome below.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // The same message-based decision as in the other calls: a server code with an empty
            // message still returns ERR_OK.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: floatingLoginModule
        //------------------------------------------------------------------------------------//
        public static ErrorCode floatingLoginModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash,
                                                    out int freeLicences, out int maxLicences)
        {
            // Identifies the request by module shortcut instead of application and user details,
            // and sends it with the serial number, computer name and hardware hash to
            // floatingLoginModule. It returns the free and maximum counts from the reply.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            // Only four keys are sent; application, user, organisation and licence key are not
            // part of this request body.
            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["moduleShortCut"]                              = moduleShortCut;
            para["serialNo"]                                    = serialNo;
            para["computerName"]                                = computerName;
            para["hardwareHash"]                                = hardwareHash;

            freeLicences = 0;
            maxLicences  = 0;

            // A non-OK code after the request can only come from a thrown exception, so the reply
            // is not parsed.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "floatingLoginModule", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            Json.GetFloatingInfoReturn pageReturn = Json.GetFloatingInfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.floatingInfoData != null)
                    {
                        debugInfo += "floatingInfoData.freeLicences = " + pageReturn.floatingInfoData.freeLicences + "\n";
                        debugInfo += "floatingInfoData.maxLicences  = " + pageReturn.floatingInfoData.maxLicences + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // The counts are filled whenever floatingInfoData exists, regardless of errorInfo.
                if (pageReturn.floatingInfoData != null)
                {
                    freeLicences   = pageReturn.floatingInfoData.freeLicences;
                    maxLicences    = pageReturn.floatingInfoData.maxLicences;
                }
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // A server message paired with ERR_OK is reported as ERR_NO_CONNECTION.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: floatingLogoutModule
        //------------------------------------------------------------------------------------//
        public static ErrorCode floatingLogoutModule(string moduleShortCut, string serialNo, string computerName, string hardwareHash,
                                                     out int freeLicences, out int maxLicences)
        {
            // Mirror of floatingLoginModule with the same four request keys, sent to
            // floatingLogoutModule. The counts returned are whatever the reply's floatingInfoData
            // holds.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["moduleShortCut"]                              = moduleShortCut;
            para["serialNo"]                                    = serialNo;
            para["computerName"]                                = computerName;
            para["hardwareHash"]                                = hardwareHash;

            // Zero defaults survive any early return or empty reply.
            freeLicences = 0;
            maxLicences  = 0;

            // The last-error pair is reset inside the request, so errors from an earlier call do
            // not leak into this one.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "floatingLogoutModule", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            Json.GetFloatingInfoReturn pageReturn = Json.GetFloatingInfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.floatingInfoData != null)
                    {
                        debugInfo += "floatingInfoData.freeLicences = " + pageReturn.floatingInfoData.freeLicences + "\n";
                        debugInfo += "floatingInfoData.maxLicences  = " + pageReturn.floatingInfoData.maxLicences + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                if (pageReturn.floatingInfoData != null)
                {
                    freeLicences   = pageReturn.floatingInfoData.freeLicences;
                    maxLicences    = pageReturn.floatingInfoData.maxLicences;
                }
                // Server errorInfo overrides the pair before the final test.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // Returns the server's code when a message is present; otherwise the call counts as
            // successful.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: registerTestVersion
        //------------------------------------------------------------------------------------//
        public static ErrorCode registerTestVersion(string application, HardwareInfo hardware, string eMailAddress,
                                                    string userName, string organisation,
                                                    out string date, out string key)
        {
            // Sends the application, e-mail address, user, organisation, and the computer name and
            // hardware hash read from the HardwareInfo argument to registerTestVersion. The
            // reply's registrationData supplies an end date and a key.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["eMailAddress"]                                = eMailAddress;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["computerName"]                                = hardware.computerName;
            para["hardwareHash"]                                = hardware.hardwareHash;

            // Empty-string defaults, kept on any failure or when the reply has no registration
            // data.
            date = "";
            key  = "";

            // The request resets the shared error state before sending, so the check right after
            // it reflects only this call.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "registerTestVersion", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            // Parsed with the applic-key return type that the bind and unbind calls also use.
            Json.GetApplicKeyReturn pageReturn = Json.GetApplicKeyReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.registrationData != null)
                    {
                        debugInfo += "registrationData.endDate = " + pageReturn.registrationData.endDate + "\n";
                        debugInfo += "registrationData.key     = " + pageReturn.registrationData.key + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // Date and key are copied even if errorInfo in the same reply reports an error.
                if (pageReturn.registrationData != null)
                {
                    date = pageReturn.registrationData.endDate;
                    key  = pageReturn.registrationData.key;
                }
                // Must precede the message test, which reads what this stores.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // Message-based outcome as in the other calls.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: bindFullVersionToComputer
        //------------------------------------------------------------------------------------//
        public static ErrorCode bindFullVersionToComputer(string application, HardwareInfo hardware, string eMailAddress,
                                                          string userName, string organisation,
                                                          string serialNo, string licenceKey64, string endDate,
                                                          out string date, out string key, out int freeLicences)
        {
            // Combines the full-version fields (serial number, licenceKey64, endDate) with the
            // hardware identity and sends them to bindFullVersionToComputer. The reply's end date,
            // key and count are returned.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["eMailAddress"]                                = eMailAddress;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["serialNo"]                                    = serialNo;
            para["licenceKey64"]                                = licenceKey64;
            para["endDate"]                                     = endDate;
            para["computerName"]                                = hardware.computerName;
            para["hardwareHash"]                                = hardware.hardwareHash;

            // All three outputs get defaults before the request, so early returns leave them empty
            // or zero.
            key          = "";
            date         = "";
            freeLicences = 0;

            // Transport failures return ERR_NO_CONNECTION here with no outputs set.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "bindFullVersionToComputer", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            Json.GetApplicKeyReturn pageReturn = Json.GetApplicKeyReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.registrationData != null)
                    {
                        debugInfo += "registrationData.endDate = " + pageReturn.registrationData.endDate + "\n";
                        debugInfo += "registrationData.key     = " + pageReturn.registrationData.key + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // The data fields are applied before errorInfo is stored. If the parse below
                // throws, the exception leaves the method before the last-error pair is updated.
                if (pageReturn.registrationData != null)
                {
                    date         = pageReturn.registrationData.endDate;
                    key          = pageReturn.registrationData.key;
                    // count arrives as text and is converted with int.Parse, which throws
                    // FormatException for non-numeric text and ArgumentNullException for null. No
                    // handler in this method catches either. For example, "5" gives 5 free
                    // licences.
                    freeLicences = int.Parse(pageReturn.registrationData.count);
                }
                // Stores the server's code and message for the test below.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: unbindFullVersionToComputer
        //------------------------------------------------------------------------------------//
        public static ErrorCode unbindFullVersionToComputer(string application, HardwareInfo hardware, string eMailAddress,
                                                            string userName, string organisation,
                                                            string serialNoAndDate, string regKey128,
                                                            out string serialNo, out string licenceKey64, out int freeLicences)
        {
            // Sends to the page unbindFullVersionFromComputer, which differs from this method's
            // name. The combined serialNoAndDate argument goes under the key serialNoEndDate,
            // along with regKey128 and the hardware identity.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["application"]                                 = application;
            para["eMailAddress"]                                = eMailAddress;
            para["userName"]                                    = userName;
            para["organisation"]                                = organisation;
            para["serialNoEndDate"]                             = serialNoAndDate;
            para["regKey128"]                                   = regKey128;
            para["computerName"]                                = hardware.computerName;
            para["hardwareHash"]                                = hardware.hardwareHash;

            // Defaults for the three outputs, kept when the reply has no registration data.
            licenceKey64 = "";
            serialNo     = "";
            freeLicences = 0;

            // The page name here is the only place the server operation is chosen; renaming the
            // method does not change it.
            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "unbindFullVersionFromComputer", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            Json.GetApplicKeyReturn pageReturn = Json.GetApplicKeyReturn.Deserialize(response);
            if (pageReturn != null)
            {
                // Only the key is written to the debug text here, although endDate and count are
                // also read below.
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.registrationData != null)
                    {
                        debugInfo += "registrationData.key     = " + pageReturn.registrationData.key + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                if (pageReturn.registrationData != null)
                {
                    // The reply reuses the registration-data shape. Its endDate field is handed
                    // back as serialNo and its key field as licenceKey64.
                    serialNo     = pageReturn.registrationData.endDate;
                    licenceKey64 = pageReturn.registrationData.key;
                    // Same int.Parse conversion of count as in the bind call, with the same
                    // exceptions for null or non-numeric text.
                    freeLicences = int.Parse(pageReturn.registrationData.count);
                }
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // Message-based outcome, as in the other calls.
            if (!String.IsNullOrEmpty(httpLastErrorMessage))
            {
                if (httpLastErrorCode == ErrorCode.ERR_OK)
                    return ErrorCode.ERR_NO_CONNECTION;
                else
                    return httpLastErrorCode;
            }

            return ErrorCode.ERR_OK;
        }

        //------------------------------------------------------------------------------------//
        // API CALL: info
        //------------------------------------------------------------------------------------//
        public static ErrorCode info(string client,
                                     out string ipClient, out string ipServer, out string hostname,
                                     out string apiName, out string apiVersion)
        {
            // Queries the info page with a client string and returns address, host and API
            // details. Its result is the last-error code itself rather than the message test the
            // other calls use. A server errorInfo code is therefore returned even when its message
            // is empty.
            NetworkCredential myNetworkCredential               = new NetworkCredential(apiUser, apiPwd);
            CredentialCache myCredentialCache                   = new CredentialCache();
            myCredentialCache.Add(uri, "Basic", myNetworkCredential);
            CookieContainer mycookies                           = new CookieContainer();

            Dictionary<string, string> para                     = new Dictionary<string, string>();
            para["client"]                                      = client;

            // The chained assignment sets all five outputs to empty strings. The apiVersion named
            // here is the out parameter, which hides the static field of the same name, so the
            // field is not touched.
            ipClient = apiVersion = apiName = hostname = ipServer = "";

            string response = DoAndLogPutHttpRequest(uri, myCredentialCache, mycookies, "info", para);
            if (httpLastErrorCode != ErrorCode.ERR_OK)
                return httpLastErrorCode;

            // Clears the pair again before parsing, so from here on only the server's errorInfo
            // can change it.
            httpLastErrorCode = ErrorCode.ERR_OK;
            httpLastErrorMessage = null;

            // A null result skips everything below and returns ERR_OK with empty outputs.
            Json.InfoReturn pageReturn = Json.InfoReturn.Deserialize(response);
            if (pageReturn != null)
            {
                if (LogFile.getLogLevel() >= 4)
                {
                    string debugInfo = "";
                    if (pageReturn.infoData != null)
                    {
                        debugInfo += "infoData.ipClient   = " + pageReturn.infoData.ipClient + "\n";
                        debugInfo += "infoData.ipServer   = " + pageReturn.infoData.ipServer + "\n";
                        debugInfo += "infoData.hostname   = " + pageReturn.infoData.hostname + "\n";
                        debugInfo += "infoData.apiName    = " + pageReturn.infoData.apiName + "\n";
                        debugInfo += "infoData.apiVersion = " + pageReturn.infoData.apiVersion + "\n";
                    }
                    debugInfo = addJsonErrorInfo(debugInfo, pageReturn.errorInfo);
                    if (debugInfo == "")
                        debugInfo = "no data found";
                    LogFile.Write(4, debugInfo);
                }

                // The five values are copied whenever infoData exists, including when errorInfo
                // reports an error.
                if (pageReturn.infoData != null)
                {
                    ipClient   = pageReturn.infoData.ipClient;
                    ipServer   = pageReturn.infoData.ipServer;
                    hostname   = pageReturn.infoData.hostname;
                    apiName    = pageReturn.infoData.apiName;
                    apiVersion = pageReturn.infoData.apiVersion;
                }
                // Whatever code this stores becomes the method's return value on the next line.
                setLastErrorJsonInfo(pageReturn.errorInfo);
            }

            // ERR_OK unless the reply carried errorInfo with a different code.
            return httpLastErrorCode;
        }

        /// <summary>
        /// Form-encoded variant of the request helper. With postVars it sends key=value pairs
        /// joined by '&amp;' as a POST. With null postVars the request keeps HttpWebRequest's
        /// default GET method and sends no body. Like the PUT helper it resets the last-error pair
        /// first, returns null content on any exception and records ERR_NO_CONNECTION.
        /// </summary>
        private static string postHttpRequest(Uri uri, CredentialCache credentialCache, CookieContainer myExternalServerCookies,
                                              string page, NameValueCollection postVars)
        {
            httpLastErrorCode = ErrorCode.ERR_OK;
            httpLastErrorMessage = "";

            string pageContent = null;

            // Setting ServicePointManager.SecurityProtocol inside the try changes the protocol
            // used for every later connection in the whole process, limiting it to TLS 1.2.
            try
            {
                // TLS1.0 no longer supported!
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The page is concatenated to AbsoluteUri without a separator, which relies on the
                // trailing slash of the base address.
                HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(uri.AbsoluteUri + page);
                myHttpWebRequest.UserAgent = agentName;
                myHttpWebRequest.CookieContainer = myExternalServerCookies;
                myHttpWebRequest.PreAuthenticate = true;
                // The credential cache entry is found by URI prefix, so this page URL under the
                // base address picks up the Basic credentials.
                myHttpWebRequest.Credentials = credentialCache;

                if (postVars != null)
                {
                    myHttpWebRequest.Method = "POST";
                    myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";

                    // make a string out of our postVars
                    string postString = "";
                    // Keys are written raw, and only values go through Uri.EscapeDataString: for a
                    // = "x y" and b = "1" the body is "a=x%20y&b=1". A null value makes
                    // EscapeDataString throw, which the catch reports as ERR_NO_CONNECTION.
                    foreach (string theKey in postVars.AllKeys)
                    {
                        if (postString != "") postString += "&";
                        postString = postString + theKey + "=" + Uri.EscapeDataString( (postVars[theKey]) );
                    }

                    // ContentLength must be the UTF-8 byte count, not the character count. For
                    // example, "é" is one character but two bytes.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(postString);
                    myHttpWebRequest.ContentLength = data.Length;
                    using (Stream stream = myHttpWebRequest.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }

                // GetResponse throws WebException for error status codes as well as for network
                // failures. An HTTP 401 or 500 therefore lands in the catch and is reported as
                // ERR_NO_CONNECTION with the exception text.
                WebResponse   webResponse  = myHttpWebRequest.GetResponse();
                Stream        Answer       = webResponse.GetResponseStream();
                // The reply is decoded with Encoding.Default rather than a charset taken from the
                // response, while the request body is encoded as UTF-8.
                StreamReader  reader       = new StreamReader(Answer, System.Text.Encoding.Default);
                pageContent                = reader.ReadToEnd();
                Answer.Close();
                webResponse.Close();
            }
            catch (Exception e)
            {
                // The exception message becomes httpLastErrorMessage, and its non-empty value is
                // what the public callers test.
                setLastError(ErrorCode.ERR_NO_CONNECTION, e.Message);
            }

            // Null unless the whole reply was read before any exception.
            return pageContent;
        }

        /// <summary>
        /// Sends body as a JSON PUT and returns the reply text, or null when anything throws. It
        /// resets the last-error pair first, which is what lets each public method test
        /// httpLastErrorCode straight after the call without seeing an earlier call's error.
        /// </summary>
        private static string putHttpRequest(Uri uri, CredentialCache credentialCache, CookieContainer myExternalServerCookies,
                                             string page, string body)
        {
            httpLastErrorCode = ErrorCode.ERR_OK;
            httpLastErrorMessage = null;

            string pageContent = null;

            try
            {
                // TLS1.0 no longer supported!
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Same URL construction as the POST helper: page appended directly to AbsoluteUri.
                HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(uri.AbsoluteUri + page);
                myHttpWebRequest.UserAgent = agentName;
                myHttpWebRequest.CookieContainer = myExternalServerCookies;
                myHttpWebRequest.PreAuthenticate = true;
                myHttpWebRequest.Credentials = credentialCache;

                myHttpWebRequest.Method      = "PUT";
                // The body is always JSON here, so the server page reads a JSON object rather than
                // form fields.
                myHttpWebRequest.ContentType = "application/json";

                // A null body makes GetBytes throw, which the catch records as ERR_NO_CONNECTION.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                myHttpWebRequest.ContentLength = data.Length;
                using (Stream stream = myHttpWebRequest.GetRequestStream())
                    stream.Write(data, 0, data.Length);

                // Error status codes throw here too, so any non-success HTTP reply becomes
                // ERR_NO_CONNECTION and its body is not returned.
                WebResponse   webResponse  = myHttpWebRequest.GetResponse();
                Stream        Answer       = webResponse.GetResponseStream();
                // Decoded with Encoding.Default, as in the POST helper.
                StreamReader  reader       = new StreamReader(Answer, System.Text.Encoding.Default);
                pageContent                = reader.ReadToEnd();
                Answer.Close();
                webResponse.Close();
            }
            catch (Exception e)
            {
                // Only this assignment, and the server errorInfo later, can make the pair non-OK
                // for a call.
                setLastError(ErrorCode.ERR_NO_CONNECTION, e.Message);
            }

            return pageContent;
        }

        /// <summary>
        /// The single path every public call takes. It logs the target and the JSON body at level
        /// 3, sends the request, then logs the raw reply and the cookies. Level 3 logs therefore
        /// contain every field sent, including licence keys and hardware hashes.
        /// </summary>
        private static string DoAndLogPutHttpRequest(Uri uri, CredentialCache credentialCache, CookieContainer myExternalServerCookies,
                                                     string page, Dictionary<string, string> para)
        {
            LogFile.Write(3, "putHttpRequest: " + uri.ToString() + "/" + page + "\n");

            // Dictionary keys become property names of one JSON object, produced by the Json
            // helper.
            string body = Json.Serialize(para);
            LogFile.Write(3, "body:\n" + body);

            // The reply is logged even when it is null after a failure, so the trace shows an
            // empty page content.
            string response = putHttpRequest(uri, credentialCache, myExternalServerCookies, page, body);
            LogFile.Write(3, "pageContent:\n" + response);

            // Runs after the request so that cookies set by this reply are included.
            LogCookies(myExternalServerCookies);

            return response;
        }

        /// <summary>
        /// Lists the cookies the container would send to the static base uri. Domain and path
        /// matching apply, so a cookie whose path lies below the base address is not included.
        /// </summary>
        private static void LogCookies(CookieContainer cookies)
        {
            foreach (Cookie cookie in cookies.GetCookies(uri))
            {
                LogFile.Write(3, "cook: " + cookie.Name + ", " + cookie.Value);
            }
        }

        /// <summary>
        /// Logs the code and message at level 4 before storing them, so each error appears in the
        /// log even if a later step overwrites the pair.
        /// </summary>
        private static void setLastError(ErrorCode errorCode, string errorMessage)
        {
            string info = "setLastError:";
            info += "\n  errorCode : '" + errorCode.ToString() + "'";
            info += "\n  message   : '" + errorMessage + "'";
            LogFile.Write(4, info);

            httpLastErrorCode = errorCode;
            httpLastErrorMessage = errorMessage;
        }

        /// <summary>
        /// A null errorInfo leaves the pair as the request left it, which after a successful PUT is
        /// ERR_OK with a null message.
        /// </summary>
        private static void setLastErrorJsonInfo(Json.ErrorInfo errorInfo)
        {
            if (errorInfo != null)
                setLastError(errorInfo.errorCode, errorInfo.errorMessage);
        }

        /// <summary>
        /// Appends code and message lines to the debug text. With null errorInfo the text comes
        /// back unchanged, which lets callers detect an empty reply by comparing with "".
        /// </summary>
        private static string addJsonErrorInfo(string debugInfo, Json.ErrorInfo errorInfo)
        {
            if (errorInfo != null)
            {
                debugInfo += "errorInfo.errorCode      = " + errorInfo.errorCode.ToString() + "\n";
                debugInfo += "errorInfo.errorMessage   = " + errorInfo.errorMessage + "\n";
            }

            return debugInfo;
        }
    }
}
