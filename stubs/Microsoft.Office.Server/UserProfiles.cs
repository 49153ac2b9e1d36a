// Stand-in for SharePoint Server's User Profile service (Microsoft.Office.Server.UserProfiles): a service
// of the SharePoint host, not rebuilt here; only the members the project calls.
using System;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public enum ProfileType { User, Organization, Group }

    public class ProfileBase
    {
        public ProfileType ProfileType { get; protected set; }
    }

    public class UserProfile : ProfileBase
    {
        public UserProfileValueCollection this[string propertyName] { get { throw new NotImplementedException(); } }
        public Uri PublicUrl { get { throw new NotImplementedException(); } }
        public UserProfile GetManager() { throw new NotImplementedException(); }
        public UserProfile[] GetDirectReports() { throw new NotImplementedException(); }
    }

    public class UserProfileValueCollection
    {
        public object Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public object this[int index] { get { throw new NotImplementedException(); } }
    }

    public class UserProfileManager
    {
        public UserProfileManager(SPServiceContext context) { }
        public bool UserExists(string accountName) { throw new NotImplementedException(); }
        public UserProfile GetUserProfile(string accountName) { throw new NotImplementedException(); }
        public ProfileBase[] Search(string searchPattern) { throw new NotImplementedException(); }
    }
}
