// Stand-in for SharePoint's encoding helpers (Microsoft.SharePoint.Utilities).
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
        public static string HtmlDecode(string s) { return HttpUtility.HtmlDecode(s); }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
    }
}
