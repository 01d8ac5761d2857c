/*
 * Builds endpoint URLs from a configured base address and posts a string dictionary as JSON to one
 * of them, returning the reply parsed back into a string dictionary. FormURL or FormLegacyURL
 * supplies the address that Call takes. Both read the base through _EntryPoint on every call, so a
 * changed AppSettings value applies to the next URL built. Call logs any request or stream failure
 * and rethrows it.
 */
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System;

namespace CalroRo.Helpers
{
    public class APIHelper
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(APIHelper));
        
        /// <summary>
        /// Reads the APIEntryPoint app setting and falls back to the fixed host when the key is
        /// absent; the value is used as given, so a trailing slash in it yields a double slash in
        /// the built URLs.
        /// </summary>
        private static string _EntryPoint()
        {
            return System.Configuration.ConfigurationManager.AppSettings["APIEntryPoint"] ?? "https://www.reference-tool.example"; //Executes live APIs
        }

        public static string FormLegacyURL(string action)
        {
            return string.Format(@"{0}/index.php/home/{1}", _EntryPoint(), action);
        }

        /// <summary>
        /// For example, FormURL("verify-licence") gives "&lt;entry point&gt;/api/verify-licence",
        /// the address LicenseHelper posts to.
        /// </summary>
        public static string FormURL(string action)
        {
            return string.Format(@"{0}/api/{1}", _EntryPoint(), action);
        }

        public static Dictionary<string, string> Call(string strURL, Dictionary<string, string> json)
        {
            string strReturn = "";

            string strJSON = "";
            try
            {
                // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to
                // every later request the process makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strURL);
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Accept = "application/json, text/javascript, */*";
                httpWebRequest.Method = "POST";

                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    strJSON = JsonConvert.SerializeObject(json);
                    streamWriter.Write(strJSON);
                }

                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // ReadLine drops line breaks, so a multi-line reply is joined into one string
                    // before parsing.
                    while (!streamReader.EndOfStream)
                    {
                        strReturn = strReturn + streamReader.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Call("+strURL+") - Error: " + ex.Message, ex);
                throw ex;
            }

            // Parsing runs outside the try block, so a reply that cannot be read as a string
            // dictionary throws without the log entry above.
            Dictionary<string, string> strResponseMessage = JsonConvert.DeserializeObject<Dictionary<string, string>>(strReturn);
            return strResponseMessage;
        }
    }
}
