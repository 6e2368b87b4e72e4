/*
 * Exposes SharePoint folder, file and site operations through a COM interface, using the
 * SharePoint client object model. Initialize builds one ClientContext from the given URL and
 * credentials and stores it in the process-wide Globals.g_spDataMap under a key made from URL,
 * user name and password. Every other method rebuilds that key from the instance fields to find
 * the shared context, and ExecuteQuery sends each request batch to the server. Each public method
 * runs against the sub-site held in m_web, or against the context's root web when m_web is null.
 * Results come back through out parameters, and failures are turned into a false return plus an
 * error message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using System.Security;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using MSDN.Samples.ClaimsAuth;
using System.Runtime.InteropServices;
using System.IO;

namespace SharePointClient
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILists))]
    public class WSLists : ILists
    {
        /// <summary>
        /// Set only at the end of a successful Initialize, or copied from the parent by
        /// GetSubSites. Until then SharePointKey finds no entry in the shared map.
        /// </summary>
        string m_strSPUrl, m_strSPUserName, m_strSPPassword;
        /// <summary>
        /// Lookup key into Globals.g_spDataMap. It must match the key Initialize used, because
        /// every method indexes the map with it.
        /// </summary>
        private string SharePointKey
        {
            get { return m_strSPUrl + m_strSPUserName + m_strSPPassword; }
        }

        /// <summary>
        /// Does nothing when called again with the same URL, user name and password. The fields are
        /// assigned last, so if an earlier step throws, the key is not recorded and the next call
        /// rebuilds the context.
        /// </summary>
        public void Initialize(string strProxyIP, int nProxyPort, string strProxyUserName, string strProxyPassword,
            string strSPUserName, string strSPPassword, string strSPDomain, string strSPUrl)
        {
            if (SharePointKey != (strSPUrl + strSPUserName + strSPPassword))
            {
                string spKey = strSPUrl + strSPUserName + strSPPassword;
                // The proxy is created at most once per process, and only if an IP and a positive
                // port are given. Later calls with other proxy values leave the first proxy in
                // place.
                if (Globals.g_proxy == null)
                {
                    if (strProxyIP.Length > 0 && nProxyPort > 0)
                    {
                        Globals.g_proxy = new WebProxy(strProxyIP, nProxyPort);
                        if (strProxyUserName.Length > 0 && strProxyPassword.Length > 0)
                        {
                            Globals.g_proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyPassword);
                        }
                        WebRequest.DefaultWebProxy = Globals.g_proxy;
                    }
                }
                // The map is emptied on every reinitialisation, so afterwards it holds only the
                // entry built below. Any instance still using an older key no longer finds an
                // entry.
                Globals.g_spDataMap.Clear();
                if (!Globals.g_spDataMap.ContainsKey(spKey))
                {
                    //SharePoint Credentials
                    CookieContainer cookieContainer = null;
                    ClientContext ctx = null;
                    NetworkCredential credentials = null;
                    MsOnlineClaimsHelper claimsHelper = null;
                    // connect to SharePoint and fetch a context
                    ctx = new ClientContext(strSPUrl);
                    // The claims helper is optional. If it throws, the error is swallowed and the
                    // request handler below adds no cookies.
                    try
                    {
                        claimsHelper = new MsOnlineClaimsHelper(strSPUserName, strSPPassword, strSPUrl);
                        //pass on your authentication cookies...
                        cookieContainer = claimsHelper.CookieContainer;
                    }
                    catch (System.Exception)
                    {
                        claimsHelper = null;
                    }
                    if (strSPDomain.Length > 0)
                    {
                        credentials = new NetworkCredential(strSPUserName, strSPPassword, strSPDomain);
                    }
                    else
                    {
                        credentials = new NetworkCredential(strSPUserName, strSPPassword);
                    }

                    // A URL containing "sharepoint.com" uses SharePoint Online credentials. When a
                    // domain is given, the login becomes "user@domain". Other URLs use the
                    // NetworkCredential built above, with the domain when one is given.
                    if (strSPUrl.ToLower().Contains("sharepoint.com"))
                    {
                        SecureString sec = new SecureString();
                        foreach (char c in strSPPassword)
                        {
                            sec.AppendChar(c);
                        }
                        ctx.Credentials = new SharePointOnlineCredentials(strSPDomain.Length > 0 ? strSPUserName + "@" + strSPDomain : strSPUserName, sec);
                    }
                    else
                    {
                        ctx.Credentials = credentials;
                    }

                    SPData spData = new SPData();
                    spData.ctx = ctx;
                    spData.claimsHelper = claimsHelper;
                    spData.credentials = ctx.Credentials;
                    // Registered before the handler below. The handler reads the entry back from
                    // the map each time a request runs.
                    Globals.g_spDataMap.Add(spKey, spData);
                    // Runs for every request the context sends. It applies Globals.g_proxy, which
                    // stays null if no proxy was configured. It attaches the claims cookies only
                    // when a helper exists and the request has no cookie container yet.
                    ctx.ExecutingWebRequest += new EventHandler<WebRequestEventArgs>((sender, args) =>
                    {
                        // route every request through the configured proxy
                        args.WebRequestExecutor.WebRequest.Proxy = Globals.g_proxy;
                        // your authentication cookies
                        if (Globals.g_spDataMap[spKey].claimsHelper != null
                            && args.WebRequestExecutor.WebRequest.CookieContainer == null)
                            args.WebRequestExecutor.WebRequest.CookieContainer = Globals.g_spDataMap[spKey].claimsHelper.CookieContainer;
                    }
                    );
                }
                // Process-wide setting: from now on, any HTTPS connection in the process accepts a
                // server certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                // Also process-wide. Replacing the value limits outgoing connections to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                m_strSPUrl = strSPUrl;
                m_strSPUserName = strSPUserName;
                m_strSPPassword = strSPPassword;
            }
        }

        /// <summary>
        /// Null on instances the caller creates. GetSubSites sets it on the WSLists objects it
        /// builds, so their calls target that sub-site.
        /// </summary>
        private Web m_web = null;

        /// <summary>
        /// Sets the outputs to empty strings first, so they are assigned on every path. Any load or
        /// query failure returns false with the exception message.
        /// </summary>
        private bool GetServerRelativeUrlAndTitle(Web web, out string serverRelativeUrl, out string title, out string errorMessage)
        {
            errorMessage = "";
            serverRelativeUrl = "";
            title = "";
            try
            {
                string spKey = SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                serverRelativeUrl = web.ServerRelativeUrl;
                title = web.Title;
            }
            catch (System.Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dispatches to m_web when set, otherwise to the context's root web. The other public
        /// methods follow the same pattern.
        /// </summary>
        public bool GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return GetServerRelativeUrlAndTitle(m_web, out serverRelativeUrl, out title, out errorMessage);
            else
                return GetServerRelativeUrlAndTitle(Globals.g_spDataMap[spKey].ctx.Web, out serverRelativeUrl, out title, out errorMessage);
        }

        private bool CheckoutFile(Web web, string pageUrl, string checkoutToLocal, string lastmodified, out string errorMessage)
        {
            try
            {
                string spKey = SharePointKey;
                string serverRelativeUrl = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                // The intersection is written by RemoveIntersectionFromRelativeUrl. It reflects
                // the last call to GetDocumentLibraries or GetFolderContent made with this key.
                if (Globals.g_spDataMap[spKey].intersection.Length > 0)
                {
                    serverRelativeUrl = serverRelativeUrl.Insert(0, Globals.g_spDataMap[spKey].intersection);
                }
                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                Globals.g_spDataMap[spKey].ctx.Load(file);
                // The file is loaded first so that a missing path fails before the check-out is
                // attempted. The second ExecuteQuery is what sends the check-out to the server.
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                file.CheckOut();
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
            }
            catch (System.Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            errorMessage = "";
            return true;
        }

        public bool CheckoutFile(string pageUrl, string checkoutToLocal, string lastmodified, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return CheckoutFile(m_web, pageUrl, checkoutToLocal, lastmodified, out errorMessage);
            else
                return CheckoutFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, checkoutToLocal, lastmodified, out errorMessage);
        }

        /// <summary>
        /// Builds the server-relative path the same way CheckoutFile does.
        /// </summary>
        private bool CheckInFile(Web web, string pageUrl, string comment, string CheckinType, out string errorMessage)
        {
            try
            {
                string spKey = SharePointKey;
                string serverRelativeUrl = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                if (Globals.g_spDataMap[spKey].intersection.Length > 0)
                {
                    serverRelativeUrl = serverRelativeUrl.Insert(0, Globals.g_spDataMap[spKey].intersection);
                }
                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                Globals.g_spDataMap[spKey].ctx.Load(file);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                // CheckinType arrives as a numeric string and is cast to the client library's
                // CheckinType enum. A non-numeric string makes Convert throw, which returns false
                // with the message.
                file.CheckIn(comment, (Microsoft.SharePoint.Client.CheckinType)Convert.ToInt32(CheckinType));
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
            }
            catch (System.Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            errorMessage = "";
            return true;
        }

        public bool CheckInFile(string pageUrl, string comment, string CheckinType, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return CheckInFile(m_web, pageUrl, comment, CheckinType, out errorMessage);
            else
                return CheckInFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, comment, CheckinType, out errorMessage);
        }

        //versioningType 0: enable all versions, 1: create major versions, 2: no versioning
        private bool GetVersioningTypeForFile(Web web, string pageUrl, out int versioningType, out int minor, out string errorMessage)
        {
            // The decoded URL is used only for matching against library root folders. The file
            // lookup below still uses the undecoded pageUrl.
            string pageUrlDecoded = Uri.UnescapeDataString(pageUrl);
            versioningType = -1;
            errorMessage = "";
            minor = -1;
            // Not read anywhere in this method.
            List<string> listTitles = new List<string>();
            try
            {
                string spKey = SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web.Lists);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                // Needs one extra round trip per library to load its root folder. The first
                // library whose root path appears in the decoded URL decides the result.
                foreach (List list in web.Lists)
                {
                    // Only lists with base template 101 are considered, the same filter
                    // GetDocumentLibraries uses.
                    if (list.BaseTemplate != 101)
                        continue;

                    Globals.g_spDataMap[spKey].ctx.Load(list.RootFolder);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    // The leading slash is removed before matching, so "/sites/team/Docs" matches
                    // any URL containing "sites/team/Docs".
                    if (pageUrlDecoded.Contains(list.RootFolder.ServerRelativeUrl.Remove(0, 1)))
                    {
                        if (list.EnableVersioning)
                        {
                            if (list.EnableMinorVersions)
                            {
                                // Minor version numbers are read only in this case. In every other
                                // case minor stays -1.
                                versioningType = 0;
                                string serverRelativeUrl = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                                if (Globals.g_spDataMap[spKey].intersection.Length > 0)
                                {
                                    serverRelativeUrl = serverRelativeUrl.Insert(0, Globals.g_spDataMap[spKey].intersection);
                                }
                                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                                Globals.g_spDataMap[spKey].ctx.Load(file);
                                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                                minor = file.MinorVersion;
                            }
                            else
                            {
                                versioningType = 1;
                            }
                        }
                        else
                        {
                            versioningType = 2;
                        }
                        return true;
                    }
                }
                // No matching library: returns false with an empty errorMessage and both outputs
                // at -1, which callers can tell apart from a thrown error.
                return false;
            }
            catch (System.Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        //versioningType 0: enable all versions, 1: create major versions, 2: no versioning
        public bool GetVersioningTypeForFile(string pageUrl, out int versioningType, out int minor, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return GetVersioningTypeForFile(m_web, pageUrl, out versioningType, out minor, out errorMessage);
            else
                return GetVersioningTypeForFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, out versioningType, out minor, out errorMessage);
        }
        
        private string RemoveIntersectionFromRelativeUrl(string url)
        {
            string urlRet = url;
            char[] charSeparators = new char[] { '/' };
            string[] urlSegments = url.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<string> intersect = urlSegments.Intersect(m_strSPUrl.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries));
            String[] strArrayIntersect = intersect.ToArray();
            string spKey = SharePointKey;
            // Reset before each rebuild, so the value reflects only this url.
            Globals.g_spDataMap[spKey].intersection = "";
            foreach (string s in urlSegments)
            {
                if (Array.IndexOf(strArrayIntersect, s) > -1)
                {
                    Globals.g_spDataMap[spKey].intersection += "/" + s;
                }
            }
            foreach (string s in intersect)
            {
                // Removes a segment only where it is a whole segment, followed by a slash or the
                // end of the string. So "team" does not cut into "/teamwork".
                urlRet = System.Text.RegularExpressions.Regex.Replace(urlRet, "/" + System.Text.RegularExpressions.Regex.Escape(s) + "(?=/|$)", "");
            }
            return urlRet;
        }

        /// <summary>
        /// Each entry has the form "Title;path", where the path has the shared site prefix and the
        /// leading slash removed, e.g. "Documents;Docs".
        /// </summary>
        private bool GetDocumentLibraries(Web web, out string[] nameList, out string errorMessage)
        {
            List<string> nameListStr = new List<string>();
            try
            {
                string spKey = SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web.Lists);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                foreach (List list in web.Lists)
                {
                    if (list.BaseTemplate != 101)
                        continue;

                    Globals.g_spDataMap[spKey].ctx.Load(list.RootFolder);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    nameListStr.Add(list.Title + ";" + RemoveIntersectionFromRelativeUrl(list.RootFolder.ServerRelativeUrl).Remove(0, 1));
                }
            }
            catch (System.Exception ex)
            {
                // On failure, returns the libraries collected so far alongside the message.
                errorMessage = ex.Message;
                nameList = nameListStr.ToArray();
                return false;
            }
            errorMessage = "";
            nameList = nameListStr.ToArray();
            return true;
        }

        public bool GetDocumentLibraries(out string[] nameList, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return GetDocumentLibraries(m_web, out nameList, out errorMessage);
            else
                return GetDocumentLibraries(Globals.g_spDataMap[spKey].ctx.Web, out nameList, out errorMessage);
        }

        /// <summary>
        /// Fills three parallel arrays: the entry at a given index in names, urls and types
        /// describes one item. Type 1 marks a file and type 0 a folder. URLs are absolute and
        /// escaped with Uri.EscapeUriString.
        /// </summary>
        private bool GetFolderContent(Web web, string folder, out string[] names, out string[] urls, out int[] types, out string errorMessage)
        {
            List<string> namesList = new List<string>();
            List<string> urlsList = new List<string>();
            List<int> typesList = new List<int>();
            try
            {
                string spKey = SharePointKey;
                string serverRelativeUrl;
                // If Globals.IsFolder accepts the path, the folder is read by server-relative URL.
                // Otherwise the folder value is treated as a list title in the branch further
                // down.
                if (Globals.IsFolder(Globals.g_spDataMap[spKey].ctx.Url, folder, out serverRelativeUrl))
                {
                    // Assumes a non-empty path, since index 0 is read. Only one leading slash is
                    // removed.
                    if (serverRelativeUrl[0] == '/')
                        serverRelativeUrl = serverRelativeUrl.Remove(0, 1);
                    Microsoft.SharePoint.Client.Folder spFolder = web.GetFolderByServerRelativeUrl(serverRelativeUrl);
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder.Files);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    foreach (Microsoft.SharePoint.Client.File file in spFolder.Files)
                    {
                        namesList.Add(file.Name);
                        string serverUrl = Globals.g_spDataMap[spKey].ctx.Url + folder + "/" + file.Name;
                        // When the web is not the object returned by ctx.Web, the sub-site's own
                        // server-relative URL is placed into the file URL. That costs one extra
                        // query per file.
                        if (web != Globals.g_spDataMap[spKey].ctx.Web)
                        {
                            string webServerRelativeUrl, title, webErrorMessage;
                            if (GetServerRelativeUrlAndTitle(web, out webServerRelativeUrl, out title, out webErrorMessage))
                            {
                                serverUrl = Globals.g_spDataMap[spKey].ctx.Url + webServerRelativeUrl + folder + "/" + file.Name;
                            }
                        }
                        urlsList.Add(Uri.EscapeUriString(serverUrl));
                        typesList.Add(1);
                    }
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder.Folders);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    foreach (Microsoft.SharePoint.Client.Folder subfolder in spFolder.Folders)
                    {
                        string ServerRelativeUrl = RemoveIntersectionFromRelativeUrl(subfolder.ServerRelativeUrl);
                        string Name = subfolder.Name;
                        // Subfolders are kept only if their shortened path contains "folder/Name".
                        // For folders, names holds that path rather than the bare folder name.
                        if (ServerRelativeUrl.Contains(folder + "/" + Name))
                        {
                            namesList.Add(ServerRelativeUrl);
                            urlsList.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + ServerRelativeUrl));
                            typesList.Add(0);
                        }
                    }
                }
                else
                {
                    Microsoft.SharePoint.Client.List libraryOrList = web.Lists.GetByTitle(folder);
                    // Items are read with a default CamlQuery from the list found by title. A
                    // missing title makes ExecuteQuery throw, and the method reports that as a
                    // failure.
                    Microsoft.SharePoint.Client.ListItemCollection items = libraryOrList.GetItems(new CamlQuery());
                    Globals.g_spDataMap[spKey].ctx.Load(items);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    foreach (Microsoft.SharePoint.Client.ListItem item in items)
                    {
                        if (item.FileSystemObjectType == FileSystemObjectType.Folder)
                        {
                            // Folders use the shortened FileRef both as the name and to build the
                            // URL. Files use FileLeafRef as the name.
                            string FileRef = RemoveIntersectionFromRelativeUrl(item.FieldValues["FileRef"].ToString());
                            namesList.Add(FileRef);
                            urlsList.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + FileRef));
                            typesList.Add(0);
                        }
                        else if (item.FileSystemObjectType == FileSystemObjectType.File)
                        {
                            string FileLeafRef = item.FieldValues["FileLeafRef"].ToString();
                            string FileRef = RemoveIntersectionFromRelativeUrl(item.FieldValues["FileRef"].ToString());
                            namesList.Add(FileLeafRef);
                            urlsList.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + FileRef));
                            typesList.Add(1);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Partial results collected before the failure are still returned.
                errorMessage = ex.Message;
                names = namesList.ToArray();
                urls = urlsList.ToArray();
                types = typesList.ToArray();
                return false;
            }
            errorMessage = "";
            names = namesList.ToArray();
            urls = urlsList.ToArray();
            types = typesList.ToArray();
            return true;
        }

        public bool GetFolderContent(string folder, out string[] names, out string[] urls, out int[] types, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return GetFolderContent(m_web, folder, out names, out urls, out types, out errorMessage);
            else
                return GetFolderContent(Globals.g_spDataMap[spKey].ctx.Web, folder, out names, out urls, out types, out errorMessage);
        }

        /// <summary>
        /// Asks for the sub-sites the current user can access. It creates one WSLists per sub-site.
        /// </summary>
        private bool GetSubSites(Web web, out ISubSiteCollection subsites, out string errorMessage)
        {
            WSSubSiteCollection wsSubSiteCollection = new WSSubSiteCollection();
            try
            {
                string spKey = SharePointKey;
                WebCollection webs = web.GetSubwebsForCurrentUser(null);
                Globals.g_spDataMap[spKey].ctx.Load(webs);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                foreach (Web wb in webs)
                {
                    // The copied fields give the child the same SharePointKey, so it uses the
                    // parent's shared context without calling Initialize. m_web then directs its
                    // calls to that sub-site.
                    WSLists wsList = new WSLists();
                    wsList.m_strSPPassword = this.m_strSPPassword;
                    wsList.m_strSPUrl = this.m_strSPUrl;
                    wsList.m_strSPUserName = this.m_strSPUserName;
                    wsList.m_web = wb;
                    wsSubSiteCollection.AddSubSite(wsList);
                }
            }
            catch (System.Exception ex)
            {
                // Sub-sites added before the failure are still returned in the collection.
                errorMessage = ex.Message;
                subsites = wsSubSiteCollection;
                return false;
            }
            errorMessage = "";
            subsites = wsSubSiteCollection;
            return true;
        }

        public bool GetSubSites(out ISubSiteCollection subsites, out string errorMessage)
        {
            string spKey = SharePointKey;
            if (m_web != null)
                return GetSubSites(m_web, out subsites, out errorMessage);
            else
                return GetSubSites(Globals.g_spDataMap[spKey].ctx.Web, out subsites, out errorMessage);
        }
    }
}
