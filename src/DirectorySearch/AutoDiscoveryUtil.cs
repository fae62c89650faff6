/*
 * Finds a mailbox's EWS URL with the Exchange autodiscover protocol: a POST of the Outlook
 * autodiscover request for the address, answered with the account's protocol settings. The
 * endpoint is read from the appSetting named in the constructor; without it, the standard
 * https://autodiscover.<domain of the address>/autodiscover/autodiscover.xml is asked.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using ExchPstExport;

namespace DirectorySearch
{
    public class AutoDiscoveryUtil
    {
        private const String RequestSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        private const String ResponseSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        private readonly String settingName;

        public AutoDiscoveryUtil(String settingName)
        {
            this.settingName = settingName;
        }

        public static String UserToEmail(String user, String domain)
        {
            return user + "@" + domain;
        }

        /// <summary>
        /// Returns the EWS URL of the address, or an empty string when the endpoint can't be
        /// reached, refuses the credentials or has no EWS URL for the address.
        /// </summary>
        public String DoAutoDiscovery(String user, String password, String domain, String email)
        {
            String endpoint = System.Configuration.ConfigurationManager.AppSettings[settingName];
            if (String.IsNullOrEmpty(endpoint))
            {
                endpoint = "https://autodiscover." + email.Substring(email.IndexOf('@') + 1) + "/autodiscover/autodiscover.xml";
            }
            String body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<Autodiscover xmlns=\"" + RequestSchema + "\"><Request>"
                + "<EMailAddress>" + System.Security.SecurityElement.Escape(email) + "</EMailAddress>"
                + "<AcceptableResponseSchema>" + ResponseSchema + "</AcceptableResponseSchema>"
                + "</Request></Autodiscover>";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Credentials = new NetworkCredential(user, password, domain);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
                XmlDocument answer = new XmlDocument();
                using (WebResponse response = request.GetResponse())
                {
                    answer.Load(response.GetResponseStream());
                }
                XmlNamespaceManager ns = new XmlNamespaceManager(answer.NameTable);
                ns.AddNamespace("a", ResponseSchema);
                XmlNode ewsUrl = answer.SelectSingleNode("//a:Account/a:Protocol/a:EwsUrl", ns);
                if (ewsUrl == null)
                {
                    Utilities.warning("AutoDiscovery found no EWS URL for " + email);
                    return String.Empty;
                }
                return ewsUrl.InnerText.Trim();
            }
            catch (Exception ex)
            {
                Utilities.warning("AutoDiscovery failed at " + endpoint + ": " + ex.Message);
                return String.Empty;
            }
        }
    }
}
