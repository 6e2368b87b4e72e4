// Stand-in for MsOnlineClaimsHelper, the sample that signs in to Microsoft Online and hands on its
// claims cookies. That sign-in service is not rebuilt here, so getting the cookies always fails and
// the caller falls back to Windows credentials, as it does for an on-premises server. On Windows the
// sample itself takes its place.
using System.Net;

namespace MSDN.Samples.ClaimsAuth
{
    public class MsOnlineClaimsHelper
    {
        readonly string m_url;

        public MsOnlineClaimsHelper(string username, string password, string url)
        {
            m_url = url;
        }

        public CookieContainer CookieContainer
        {
            get { throw new WebException("No Microsoft Online sign-in service is reachable for " + m_url); }
        }

        public CookieCollection GetCookieCollection()
        {
            return CookieContainer.GetCookies(new System.Uri(m_url));
        }
    }
}
