/*
 * Exposes SharePoint file copying to COM callers. Initialize sets up a process-wide proxy and
 * builds one authenticated client context per URL, user and password combination, which it stores
 * in the global map. UploadFile and DownloadFile then send raw HTTP PUT and GET requests that
 * reuse that entry's claims cookies or stored credentials. The transfer methods find their entry
 * through the key Initialize saved on this instance, so Initialize is called before them. Failures
 * come back through return values and out parameters instead of exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;   // For [ClassInterface]

namespace SharePointClient
{
    /// <summary>
    /// With no class interface generated, COM clients reach this object only through the ICopy
    /// members.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ICopy))]
    public class WSCopy : ICopy
    {
        /// <summary>
        /// These hold the last URL, user and password accepted by Initialize, and together they
        /// form the key into the global map. They stay null until the first Initialize call that
        /// passes its check.
        /// </summary>
        string m_strSPUrl;
        string m_strSPUserName;
        string m_strSPPassword;

        /// <summary>
        /// The key is a plain concatenation, so URL U, user N and password P give the key UNP. The
        /// same string decides whether Initialize has work to do and finds the shared context for
        /// transfers.
        /// </summary>
        string SharePointKey { get { return m_strSPUrl + m_strSPUserName + m_strSPPassword; } }

        public void Initialize(string strProxyIP, int nProxyPort, string strProxyUserName, string strProxyPassword, string strSPUserName, string strSPPassword, string strSPDomain, string strSPUrl)
        {
            // Calling Initialize again on this instance with the same URL, user and password skips
            // everything below, including the proxy and TLS settings.
            if (this.SharePointKey != (strSPUrl + strSPUserName + strSPPassword))
            {
                string spKey = strSPUrl + strSPUserName + strSPPassword;

                // Configure global proxy
                if (Globals.g_proxy == null)
                {
                    // The proxy is configured only once per process, and after g_proxy is set,
                    // later proxy arguments are ignored. An empty IP or a port of zero or less
                    // leaves g_proxy null and WebRequest.DefaultWebProxy untouched.
                    if ((strProxyIP.Length > 0) && (nProxyPort > 0))
                    {
                        Globals.g_proxy = new WebProxy(strProxyIP, nProxyPort);
                        // If proxy specifies proxy user
                        if ((strProxyUserName.Length > 0) && (strProxyPassword.Length > 0))
                        {
                            // Proxy credentials are attached only when both the name and the
                            // password are non-empty.
                            Globals.g_proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyPassword);
                        }
                        WebRequest.DefaultWebProxy = Globals.g_proxy;
                    }
                }

                // Add SharePointKey
                if (!Globals.g_spDataMap.ContainsKey(spKey))
                {
                    // Each new key gets its own context. An existing entry, possibly added by
                    // another instance, is reused as it is.
                    CookieContainer claimsContainer = null;

                    Microsoft.SharePoint.Client.ClientContext ctx = null;
                    NetworkCredential credentials = null;

                    MSDN.Samples.ClaimsAuth.MsOnlineClaimsHelper claimsHelper = null;

                    ctx = new Microsoft.SharePoint.Client.ClientContext(strSPUrl);
                    try
                    {
                        // The claims sign-in is tried for every server. Any exception leaves
                        // claimsHelper null, and the request handler and transfer methods then
                        // fall back to the credentials built below.
                        claimsHelper = new MSDN.Samples.ClaimsAuth.MsOnlineClaimsHelper(strSPUserName, strSPPassword, strSPUrl);
                        claimsContainer = claimsHelper.CookieContainer;
                    }
                    catch (Exception) { claimsHelper = null; }


                    // The context uses this NetworkCredential only for URLs that fail the hosted
                    // check. With a domain it becomes domain-qualified Windows credentials.
                    if (strSPDomain.Length > 0)
                    {
                        credentials = new NetworkCredential(strSPUserName, strSPPassword, strSPDomain);
                    }
                    else
                    {
                        credentials = new NetworkCredential(strSPUserName, strSPPassword);
                    }

                    // Hosted servers are detected by a case-insensitive match on the URL. They
                    // sign in as user@domain, or as the user name alone when strSPDomain is empty.
                    if (strSPUrl.ToLower().Contains("sharepoint.com"))
                    {
                        // The hosted credential class takes the password as a SecureString, which
                        // is built here one character at a time.
                        var vCredentialsSharePointOnline = new System.Security.SecureString();
                        foreach (var vCharPass in strSPPassword)
                        {
                            vCredentialsSharePointOnline.AppendChar(vCharPass);
                        }

                        ctx.Credentials = new Microsoft.SharePoint.Client.SharePointOnlineCredentials(strSPDomain.Length > 0 ? strSPUserName + "@" + strSPDomain : strSPUserName, vCredentialsSharePointOnline);
                    }
                    else
                    {
                        ctx.Credentials = credentials;
                    }

                    SPData spData = new SPData();
                    spData.ctx = ctx;
                    spData.claimsHelper = claimsHelper;
                    // This stores the credential the context ended up with, so for hosted URLs the
                    // transfer methods receive SharePointOnlineCredentials instead of a
                    // NetworkCredential.
                    spData.credentials = ctx.Credentials;
                    Globals.g_spDataMap.Add(spKey, spData);

                    // The handler looks up the map entry by spKey each time a request runs. Each
                    // context request therefore uses whatever g_proxy holds at that moment, and it
                    // receives the helper's cookies only when no cookie container is already set.
                    ctx.ExecutingWebRequest += new EventHandler<Microsoft.SharePoint.Client.WebRequestEventArgs>((sender, args) => {
                        args.WebRequestExecutor.WebRequest.Proxy = Globals.g_proxy;

                        if (Globals.g_spDataMap[spKey].claimsHelper != null)
                        {
                            if (args.WebRequestExecutor.WebRequest.CookieContainer == null)
                                args.WebRequestExecutor.WebRequest.CookieContainer = Globals.g_spDataMap[spKey].claimsHelper.CookieContainer;
                        }

                    });
                }


                // Use TLS 1.2 and accept only valid certificates
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // This callback is process-wide and replaces any callback set earlier.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                // The key is saved last. If anything above throws, the fields keep their old
                // values, and a later call with the same values runs again.
                m_strSPUrl = strSPUrl;
                m_strSPUserName = strSPUserName;
                m_strSPPassword = strSPPassword;
            }
        }


        /// <summary>
        /// Sends a local file to destinationUrl with PUT. On success it returns true with an empty
        /// errorMessage and errorCode 0, and every failure path returns false with errorCode -1.
        /// </summary>
        public bool UploadFile(string destinationUrl, string fileLocation, out string errorMessage, out Int32 errorCode)
        {
            try
            {
                errorCode = 0;

                string spKey = SharePointKey;

                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(destinationUrl);
                httpRequest.Method = "PUT";
                // If proxy exists
                if (Globals.g_proxy != null) httpRequest.Proxy = Globals.g_proxy;
                // Set credentials using claims OR windows
                if (Globals.g_spDataMap.ContainsKey(spKey))
                {
                    // Claims cookies take precedence over credentials. When the helper exists but
                    // has no cookie collection, the request carries neither cookies nor the stored
                    // credentials.
                    if (Globals.g_spDataMap[spKey].claimsHelper != null)
                    {
                        if (Globals.g_spDataMap[spKey].claimsHelper.GetCookieCollection() != null)
                        {
                            httpRequest.CookieContainer = new CookieContainer();
                            httpRequest.CookieContainer.Add(Globals.g_spDataMap[spKey].claimsHelper.GetCookieCollection());
                        }
                    }
                    else
                        httpRequest.Credentials = Globals.g_spDataMap[spKey].credentials;
                }
                // Every request whose credentials are not a NetworkCredential, including hosted
                // credentials and requests with none, gets this header set to f.
                if (!(httpRequest.Credentials is NetworkCredential))
                    httpRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");


                using (FileStream fileStream = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
                using (Stream requestStream = httpRequest.GetRequestStream())
                {
                    // The file is streamed into the request body in 16,384-byte chunks (4096 * 4),
                    // and a zero-length file sends an empty body.
                    byte[] arrbyteBuffer = new byte[4096 * 4]; int bytesRead;
                    while ((bytesRead = fileStream.Read(arrbyteBuffer, 0, arrbyteBuffer.Length)) > 0)
                        requestStream.Write(arrbyteBuffer, 0, bytesRead);

                    fileStream.Close();
                }

                // Do the upload
                WebResponse httpResponse = null;

                try
                {
                    // The response is only closed, so any status that does not raise a
                    // WebException counts as success.
                    httpResponse = httpRequest.GetResponse();

                    httpResponse.Close();
                }
                catch (WebException webEx)
                {
                    // When the server sent a response, the message starts empty and is filled only
                    // from the X-MSDAVEXT_Error header.
                    errorMessage = webEx.Response == null ? webEx.Message : "";

                    if (webEx.Response?.Headers.Get("X-MSDAVEXT_Error") != null)
                    {
                        // The header is URL-decoded and everything up to and including the first
                        // semicolon is dropped, so "code;text" becomes "text". Without a
                        // semicolon, IndexOf gives -1, Remove(0, 0) removes nothing, and the whole
                        // value is kept.
                        errorMessage = Uri.UnescapeDataString(webEx.Response.Headers.Get("X-MSDAVEXT_Error"));
                        errorMessage = errorMessage.Remove(0, errorMessage.IndexOf(';') + 1);
                    }
                    webEx.Response?.Close();

                    errorCode = -1;
                    return false;
                }
                catch (System.Security.SecurityException ex)
                {
                    errorMessage = ex.Message + ": " + ex.InnerException?.ToString();
                    errorCode = -1;
                    return false;
                }

                // No Error
                errorMessage = "";

                return true;
            }
            catch (Exception e)
            {
                // This catches failures outside the response step, such as a missing local file, a
                // URL that is not HTTP, or an error while writing the request body.
                errorMessage = e.Message;
                errorCode = -1;
                return false;
            }
        }

        /// <summary>
        /// Saves sourceUrl to localDestination with GET, choosing authentication the same way as
        /// UploadFile. It returns true with an empty errorMessage on success and has no error code.
        /// </summary>
        public bool DownloadFile(string sourceUrl, string localDestination, out string errorMessage)
        {
            try
            {
                string spKey = SharePointKey;

                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(sourceUrl);
                httpRequest.Method = "GET";
                // If proxy exists
                if (Globals.g_proxy != null) httpRequest.Proxy = Globals.g_proxy;
                // Set credentials using claims OR windows
                if (Globals.g_spDataMap.ContainsKey(spKey))
                {
                    if (Globals.g_spDataMap[spKey].claimsHelper != null)
                    {
                        if (Globals.g_spDataMap[spKey].claimsHelper.GetCookieCollection() != null)
                        {
                            httpRequest.CookieContainer = new CookieContainer();
                            httpRequest.CookieContainer.Add(Globals.g_spDataMap[spKey].claimsHelper.GetCookieCollection());
                        }
                    }
                    else
                        httpRequest.Credentials = Globals.g_spDataMap[spKey].credentials;
                }

                // Do the download
                WebResponse httpResponse = null;
                try
                {
                    if (!(httpRequest.Credentials is NetworkCredential))
                        httpRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");

                    httpResponse = httpRequest.GetResponse();

                    Stream responseData = httpResponse.GetResponseStream();
                    {
                        byte[] buffer = new byte[4096 * 4];
                        // The whole body is buffered in memory before the file is opened, so a
                        // read failure partway leaves any existing file at localDestination
                        // untouched. FileMode.Create then replaces that file or creates it.
                        using (MemoryStream allBytes = new MemoryStream())
                        {
                            // Get the file to local destination
                            int bytesRead;
                            while ((bytesRead = responseData.Read(buffer, 0, buffer.Length)) > 0)
                                allBytes.Write(buffer, 0, bytesRead);

                            var allDataBytes = allBytes.ToArray();

                            using (FileStream fileStream = new FileStream(localDestination, FileMode.Create, FileAccess.ReadWrite))
                            {
                                fileStream.Write(allDataBytes, 0, allDataBytes.Length);
                                fileStream.Close();
                            }

                            allBytes.Close();
                        }
                    }

                    httpResponse.Close();
                }
                catch (WebException webEx)
                {
                    errorMessage = webEx.Response == null ? webEx.Message : "";

                    if (webEx.Response?.Headers.Get("X-MSDAVEXT_Error") != null)
                    {
                        errorMessage = Uri.UnescapeDataString(webEx.Response.Headers.Get("X-MSDAVEXT_Error"));
                        errorMessage = errorMessage.Remove(0, errorMessage.IndexOf(';') + 1);
                    }
                    webEx.Response?.Close();
                    return false;
                }
                catch (System.Security.SecurityException ex)
                {
                    errorMessage = ex.Message + ": " + ex.InnerException?.ToString();
                    return false;
                }
                finally
                {
                    // This runs on every exit from the inner try, including the early returns from
                    // the catch blocks.
                    httpResponse?.Close();
                }

                // No Error
                errorMessage = "";

                return true;
            }
            catch (Exception e)
            {
                // This catches failures such as a URL that is not HTTP, a body read error, or a
                // destination file that cannot be created.
                errorMessage = e.Message;
                return false;
            }
        }

    }
}
