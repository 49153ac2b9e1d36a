// Stand-in for SharePoint's farm administration classes (Microsoft.SharePoint.Administration and .Claims):
// the local farm's build version, service application proxies and claim decoding.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static readonly SPFarm _local = new SPFarm();

        public static SPFarm Local { get { return _local; } }

        public Version BuildVersion { get { return new Version(15, 0, 4569, 1000); } }
    }

    public class SPServiceApplicationProxy
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public class SPClaim
    {
        public SPClaim(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class SPClaimProviderManager
    {
        private static readonly SPClaimProviderManager _local = new SPClaimProviderManager();

        public static SPClaimProviderManager Local { get { return _local; } }

        /// <summary>Decodes an encoded claim such as "i:0#.w|contoso\alice" into its value ("contoso\alice").</summary>
        public SPClaim DecodeClaim(string encodedClaim)
        {
            int bar = encodedClaim == null ? -1 : encodedClaim.IndexOf('|');
            if (bar < 4 || !(encodedClaim.StartsWith("i:0") || encodedClaim.StartsWith("c:0")))
                throw new ArgumentException("Exception of type 'System.ArgumentException' was thrown. Parameter name: encodedClaim");
            return new SPClaim(encodedClaim.Substring(bar + 1));
        }
    }
}
