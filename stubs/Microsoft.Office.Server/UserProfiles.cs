// Stand-in for SharePoint Server's User Profile service (Microsoft.Office.Server.UserProfiles): a service
// of the SharePoint host, not rebuilt here. A plain in-memory store of profiles, one per application domain,
// that the host (example/) or a test fills as SharePoint's own API does (CreateUserProfile, then
// profile["Property"].Value = ...); only the members the project calls, plus the few a host needs to fill it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;

namespace Microsoft.Office.Server.UserProfiles
{
    public enum ProfileType { User, Organization, Group }

    public class ProfileBase
    {
        public ProfileType ProfileType { get; protected set; }
    }

    /// <summary>Thrown when no profile has the account name asked for.</summary>
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message) { }
    }

    /// <summary>A person's profile: property values by name; Manager and Assistant hold account names.</summary>
    public class UserProfile : ProfileBase
    {
        private readonly Dictionary<string, UserProfileValueCollection> _properties =
            new Dictionary<string, UserProfileValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal UserProfile(string accountName)
        {
            ProfileType = ProfileType.User;
            this["AccountName"].Value = accountName;
        }

        /// <summary>The values of a property; reading a property that no profile in the farm has been given throws.</summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                UserProfileValueCollection values;
                return _properties.TryGetValue(propertyName, out values) ? values : new UserProfileValueCollection(this, propertyName);
            }
        }

        internal void Keep(string propertyName, UserProfileValueCollection values) { _properties[propertyName] = values; }
        internal IEnumerable<string> PropertyNames { get { return _properties.Keys; } }
        internal string AccountName { get { return Text("AccountName"); } }

        /// <summary>The first value of a property as text; null when the profile has none.</summary>
        internal string Text(string propertyName)
        {
            UserProfileValueCollection values;
            return _properties.TryGetValue(propertyName, out values) ? values.First : null;
        }

        /// <summary>The person's page on the My Site host; null when the farm has no My Site host.</summary>
        public Uri PublicUrl
        {
            get
            {
                if (string.IsNullOrEmpty(UserProfileManager.MySiteHost))
                    return null;
                return new Uri(UserProfileManager.MySiteHost.TrimEnd('/') + "/Person.aspx?accountname=" + Uri.EscapeDataString(AccountName));
            }
        }

        /// <summary>The profile named by this profile's Manager property, or null.</summary>
        public UserProfile GetManager()
        {
            return UserProfileManager.Find(Text("Manager"));
        }

        /// <summary>The profiles whose Manager property names this profile.</summary>
        public UserProfile[] GetDirectReports()
        {
            return UserProfileManager.Profiles.Where(p => AccountName.Equals(p.Text("Manager"), StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>Saves the profile; the in-memory store holds every change at once.</summary>
        public void Commit() { }
    }

    /// <summary>The values of one profile property (Value is the first); setting a value gives the property to the profile.</summary>
    public class UserProfileValueCollection
    {
        private readonly List<object> _values = new List<object>();
        private readonly UserProfile _profile;
        private readonly string _propertyName;

        internal UserProfileValueCollection(UserProfile profile, string propertyName)
        {
            _profile = profile;
            _propertyName = propertyName;
        }

        public object Value
        {
            get { return this[0]; }
            set
            {
                _values.Clear();
                if (value != null) _values.Add(value);
                _profile.Keep(_propertyName, this);
            }
        }

        /// <summary>A value, or null past the last; a property that no profile in the farm has is not defined and throws.</summary>
        public object this[int index]
        {
            get
            {
                if (!UserProfileManager.PropertyNames.Contains(_propertyName, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentException("Property Not Defined: " + _propertyName);
                return index < _values.Count ? _values[index] : null;
            }
        }

        internal string First { get { return _values.Count == 0 ? null : Convert.ToString(_values[0]); } }

        public override string ToString()
        {
            return string.Join(", ", _values.Select(v => Convert.ToString(v)));
        }
    }

    /// <summary>The farm's profiles; account names as DOMAIN\name (or a claim), any case.</summary>
    public class UserProfileManager : IEnumerable
    {
        internal static readonly List<UserProfile> Profiles = new List<UserProfile>();
        internal static string MySiteHost;

        /// <summary>The names of the properties the farm's profiles have been given.</summary>
        internal static IEnumerable<string> PropertyNames
        {
            get { return Profiles.ToList().SelectMany(p => p.PropertyNames).Distinct(StringComparer.OrdinalIgnoreCase); }
        }

        public UserProfileManager(SPServiceContext context) { }

        /// <summary>The URL of the My Site host that PublicUrl points into; the host sets it.</summary>
        public string MySiteHostUrl
        {
            get { return MySiteHost; }
            set { MySiteHost = value; }
        }

        public bool UserExists(string accountName)
        {
            return Find(accountName) != null;
        }

        public UserProfile GetUserProfile(string accountName)
        {
            UserProfile profile = Find(accountName);
            if (profile == null)
                throw new UserNotFoundException("User Not Found: Could not load profile data from the database.");
            return profile;
        }

        public UserProfile CreateUserProfile(string accountName)
        {
            lock (Profiles)
            {
                if (Find(accountName) != null)
                    throw new InvalidOperationException("A user profile with this account name already exists: " + accountName);
                UserProfile profile = new UserProfile(Account(accountName));
                Profiles.Add(profile);
                return profile;
            }
        }

        public void RemoveUserProfile(string accountName)
        {
            lock (Profiles) Profiles.Remove(GetUserProfile(accountName));
        }

        /// <summary>The profiles whose first, last or preferred name, account (or its name part) or e-mail begins with the text.</summary>
        public ProfileBase[] Search(string searchPattern)
        {
            string text = (searchPattern ?? string.Empty).Trim();
            return Profiles.Where(p => new[] { "FirstName", "LastName", "PreferredName", "AccountName", "WorkEmail" }
                .Select(p.Text).Concat(new[] { p.AccountName.Substring(p.AccountName.IndexOf('\\') + 1) })
                .Any(v => v != null && v.StartsWith(text, StringComparison.OrdinalIgnoreCase))).ToArray<ProfileBase>();
        }

        public IEnumerator GetEnumerator() { return Profiles.ToList().GetEnumerator(); }

        internal static UserProfile Find(string accountName)
        {
            if (string.IsNullOrEmpty(accountName))
                return null;
            string account = Account(accountName);
            lock (Profiles) return Profiles.FirstOrDefault(p => p.AccountName.Equals(account, StringComparison.OrdinalIgnoreCase));
        }

        private static string Account(string accountName)
        {
            try { return SPClaimProviderManager.Local.DecodeClaim(accountName.Trim()).Value; }
            catch (ArgumentException) { return accountName.Trim(); }
        }
    }
}
