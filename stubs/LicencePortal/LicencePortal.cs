// Stand-in for the licence portal: answers the nine calls PortalLM sends (a PUT of a JSON object
// to <base><call>, Basic authentication as licenceManager) and computes every answer from the
// request. Like any licence server's stand-in it never grants a licence, a trial or a seat: every
// such request is refused. Usage: mono LicencePortal.exe http://127.0.0.1:8741/LM/1.3/API/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicencePortal
{
    public class LicencePortal
    {
        // The codes of the portal's errorInfo.errorCode that this stand-in sends.
        private enum ErrorCode
        {
            ERR_PARAMETER_MISSING       = 2,
            ERR_EXPECTING_DATA_IN_BODY  = 4,
            ERR_NO_LICENCE_FOUND        = 12,
            ERR_WRONG_KEY               = 15,
        };

        private static readonly string[] calls = { "info", "checkFullVersion", "floatingInitializeApp", "floatingRefreshApp",
                                                   "floatingLoginModule", "floatingLogoutModule", "registerTestVersion",
                                                   "bindFullVersionToComputer", "unbindFullVersionFromComputer" };
        private static readonly string[] keyFields = { "licenceKey", "licenceKey64", "regKey128" };

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            string basePath = new Uri(args[0]).AbsolutePath;
            Console.WriteLine("licence portal stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string outcome;
                try
                {
                    outcome = Answer(context, basePath);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    outcome = "500 " + e.Message;
                }
                context.Response.Close();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + outcome);
            }
        }

        private static string Answer(HttpListenerContext context, string basePath)
        {
            HttpListenerRequest request = context.Request;
            if (context.User == null || context.User.Identity.Name != "licenceManager")
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"LM\"");
                context.Response.StatusCode = 401;
                return "401";
            }
            string call = request.Url.AbsolutePath.Substring(basePath.Length);
            if (request.HttpMethod != "PUT" || !calls.Contains(call))
            {
                context.Response.StatusCode = request.HttpMethod != "PUT" ? 405 : 404;
                return context.Response.StatusCode.ToString();
            }

            JObject body = null;
            try
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = JToken.Parse(reader.ReadToEnd()) as JObject;
            }
            catch (JsonReaderException) {}

            JProperty missing = null;
            JObject reply;
            if (body == null)
                reply = Error(ErrorCode.ERR_EXPECTING_DATA_IN_BODY, "expecting a JSON object in the body");
            else if ((missing = body.Properties().FirstOrDefault(p => p.Value.Type == JTokenType.Null || p.Value.ToString() == "")) != null)
                reply = Error(ErrorCode.ERR_PARAMETER_MISSING, "parameter missing: " + missing.Name);
            else if (call == "info")
            {
                string[] path = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                reply = new JObject(new JProperty("infoData", new JObject(
                    new JProperty("ipClient",   request.RemoteEndPoint.Address.ToString()),
                    new JProperty("ipServer",   request.LocalEndPoint.Address.ToString()),
                    new JProperty("hostname",   Dns.GetHostName()),
                    new JProperty("apiName",    path[0]),
                    new JProperty("apiVersion", path[1]))));
            }
            else
            {
                string keyField = keyFields.FirstOrDefault(k => body[k] != null);
                if (keyField != null)
                    reply = Error(ErrorCode.ERR_WRONG_KEY, keyField + " '" + body[keyField] + "' is not valid for " + call);
                else
                    reply = Error(ErrorCode.ERR_NO_LICENCE_FOUND, "no licence found for " + call);
            }

            string text = reply.ToString(Formatting.None);
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            return text;
        }

        private static JObject Error(ErrorCode errorCode, string errorMessage)
        {
            return new JObject(new JProperty("errorInfo", new JObject(
                new JProperty("errorCode",    (int)errorCode),
                new JProperty("errorMessage", errorMessage))));
        }
    }
}
