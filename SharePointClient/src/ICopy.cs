using System;
using System.Runtime.InteropServices;

namespace SharePointClient
{
    /// <summary>
    /// The COM interface of WSCopy: file transfer to and from SharePoint over HTTP.
    /// </summary>
    [ComVisible(true)]
    public interface ICopy
    {
        void Initialize(string strProxyIP, int nProxyPort, string strProxyUserName, string strProxyPassword, string strSPUserName, string strSPPassword, string strSPDomain, string strSPUrl);
        bool UploadFile(string destinationUrl, string fileLocation, out string errorMessage, out Int32 errorCode);
        bool DownloadFile(string sourceUrl, string localDestination, out string errorMessage);
    }
}
