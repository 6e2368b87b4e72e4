/*
 * Each query method answers true or false and hands its data back through out parameters, with the
 * reason for a failure in errorMessage.
 */
using System.Runtime.InteropServices;

namespace SharePointClient
{
    /// <summary>
    /// The COM interface of WSLists: webs, libraries, folders and check-outs through the client object model.
    /// </summary>
    [ComVisible(true)]
    public interface ILists
    {
        void Initialize(string strProxyIP, int nProxyPort, string strProxyUserName, string strProxyPassword,
            string strSPUserName, string strSPPassword, string strSPDomain, string strSPUrl);
        bool GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out string errorMessage);
        bool CheckoutFile(string pageUrl, string checkoutToLocal, string lastmodified, out string errorMessage);
        bool CheckInFile(string pageUrl, string comment, string CheckinType, out string errorMessage);
        /// <summary>
        /// A file in a list that GetDocumentLibraries does not report gives false, -1 in both outs
        /// and an empty errorMessage, as the tests show.
        /// </summary>
        bool GetVersioningTypeForFile(string pageUrl, out int versioningType, out int minor, out string errorMessage);
        /// <summary>
        /// Each entry is "title;folder", such as "Documents;Shared Documents".
        /// </summary>
        bool GetDocumentLibraries(out string[] nameList, out string errorMessage);
        bool GetFolderContent(string folder, out string[] names, out string[] urls, out int[] types, out string errorMessage);
        bool GetSubSites(out ISubSiteCollection subsites, out string errorMessage);
    }
}
