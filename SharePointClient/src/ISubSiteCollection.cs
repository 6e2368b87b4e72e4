using System.Runtime.InteropServices;

namespace SharePointClient
{
    /// <summary>
    /// The subsites that WSLists.GetSubSites found, one WSLists for each.
    /// </summary>
    [ComVisible(true)]
    public interface ISubSiteCollection
    {
        int Count { get; }
        WSLists GetSubSite(int index);
    }
}
