/*
 * Defines the shapes of JSON responses, each pairing a data object with an ErrorInfo, and turns
 * request parameters into JSON. Every Deserialize uses Json.NET to map JSON keys onto the
 * same-named fields and properties. On a parse or conversion failure it shows an error dialog
 * through ErrorMessage and returns null, so callers must check for null before reading either
 * part.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace TelroLix
{
    public class Json
    {
        public class ErrorInfo
        {
            public PortalLM.ErrorCode errorCode { get; set; }
            public String errorMessage { get; set; }
        }
        public class ErrorInfoReturn
        {
            /// <summary>
            /// Json.NET leaves a field null when its key is absent, so errorInfo is null if the
            /// response carries no error object.
            /// </summary>
            public ErrorInfo errorInfo;

            public static ErrorInfoReturn Deserialize(string jsonData)
            {
                try
                {
                    return JsonConvert.DeserializeObject<ErrorInfoReturn>(jsonData);
                }
                catch (Exception e)
                {
                    ErrorMessage("Deserialize Exception:\n" + e.Message);
                    return null;
                }
            }
        }

        public class RegistrationData
        {
            public String endDate { get; set; }
            public String key { get; set; }
            public String count { get; set; }
        }

        public class GetApplicKeyReturn
        {
            public RegistrationData registrationData;
            public ErrorInfo errorInfo;

            public static GetApplicKeyReturn Deserialize(string jsonData)
            {
                try
                {
                    // A null jsonData makes DeserializeObject throw ArgumentNullException, which
                    // is caught here like any parse error.
                    return JsonConvert.DeserializeObject<GetApplicKeyReturn>(jsonData);
                }
                catch (Exception e)
                {
                    ErrorMessage("Deserialize Exception:\n" + e.Message);
                    return null;
                }
            }
        }

        public class ModuleInfoData
        {
            public String moduleShortCut { get; set; }
            /// <summary>
            /// count above is a string while maxLicences is an int. A JSON number fits either, but
            /// a non-numeric string in an int field makes Deserialize show the dialog and return
            /// null.
            /// </summary>
            public int maxLicences { get; set; }
        }

        public class GetModuleInfoReturn
        {
            public ModuleInfoData moduleInfoData;
            public ErrorInfo errorInfo;

            public static GetModuleInfoReturn Deserialize(string jsonData)
            {
                try
                {
                    return JsonConvert.DeserializeObject<GetModuleInfoReturn>(jsonData);
                }
                catch (Exception e)
                {
                    ErrorMessage("Deserialize Exception:\n" + e.Message);
                    return null;
                }
            }
        }

        public class FloatingInfoData
        {
            public String endDate { get; set; }
            public String key { get; set; }
            /// <summary>
            /// A missing numeric key leaves freeLicences or maxLicences at 0, which cannot be told
            /// apart from a real zero.
            /// </summary>
            public int freeLicences { get; set; }
            public int maxLicences { get; set; }
        }

        public class GetFloatingInfoReturn
        {
            public FloatingInfoData floatingInfoData;
            public ErrorInfo errorInfo;

            public static GetFloatingInfoReturn Deserialize(string jsonData)
            {
                try
                {
                    return JsonConvert.DeserializeObject<GetFloatingInfoReturn>(jsonData);
                }
                catch (Exception e)
                {
                    ErrorMessage("Deserialize Exception:\n" + e.Message);
                    return null;
                }
            }
        }

        public class InfoData
        {
            public String ipClient { get; set; }
            public String ipServer { get; set; }
            public String hostname { get; set; }
            public String apiName { get; set; }
            public String apiVersion { get; set; }
        }

        public class InfoReturn
        {
            public InfoData infoData;
            public ErrorInfo errorInfo;

            public static InfoReturn Deserialize(string jsonData)
            {
                try
                {
                    return JsonConvert.DeserializeObject<InfoReturn>(jsonData);
                }
                catch (Exception e)
                {
                    ErrorMessage("Deserialize Exception:\n" + e.Message);
                    return null;
                }
            }
        }

        public static void ErrorMessage(string message)
        {
            // The dialog is modal, so each failing Deserialize blocks until the user dismisses it.
            MessageBox.Show(message, "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        /// <summary>
        /// Produces a flat JSON object: a dictionary holding user mapped to "abc" becomes
        /// {"user":"abc"}, and a null value is written as JSON null.
        /// </summary>
        public static string Serialize(Dictionary<String, String> dict)
        {
            return JsonConvert.SerializeObject(dict);
        }


    }
}
