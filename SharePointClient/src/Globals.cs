using System.Collections.Generic;
using System.Net;
using Microsoft.SharePoint.Client;
using MSDN.Samples.ClaimsAuth;

namespace SharePointClient
{
    /// <summary>
    /// One connection to SharePoint, kept in Globals.g_spDataMap under url + user name + password.
    /// </summary>
    public class SPData
    {
        public ClientContext ctx;
        public MsOnlineClaimsHelper claimsHelper;
        public ICredentials credentials;
        /// <summary>
        /// The path segments shared by the site url and the last server-relative url read, put
        /// back in front of the server-relative urls built from page urls.
        /// </summary>
        public string intersection = "";
    }

    public static class Globals
    {
        public static WebProxy g_proxy = null;
        public static Dictionary<string, SPData> g_spDataMap = new Dictionary<string, SPData>();

        /// <summary>
        /// True when folder, less the site url, is a folder path such as "/Shared Documents/Reports";
        /// a plain name is a list title.
        /// </summary>
        public static bool IsFolder(string siteUrl, string folder, out string serverRelativeUrl)
        {
            serverRelativeUrl = folder.Replace(siteUrl, "");
            return serverRelativeUrl.Contains("/");
        }
    }
}
