/*
 * Keeps the WSLists that AddSubSite receives, in order; GetSubSite indexes them from zero and
 * throws ArgumentOutOfRangeException outside 0 to Count - 1, and AddSubSite stays off the COM
 * interface.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharePointClient
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ISubSiteCollection))]
    public class WSSubSiteCollection : ISubSiteCollection
    {
        List<WSLists> m_subSites = new List<WSLists>();

        public int Count { get { return m_subSites.Count; } }

        public WSLists GetSubSite(int index)
        {
            return m_subSites[index];
        }

        public void AddSubSite(WSLists subSite)
        {
            m_subSites.Add(subSite);
        }
    }
}
