using System;
using System.Data;

namespace SharePointOrgChart.UserProfileIntegration
{
    /// <summary>
    /// Reads people and their reporting lines from Active Directory.
    /// </summary>
    public class ActiveDirectorySource
    {
        public string PrimaryKey { get; set; }
        public string ManagerId { get; set; }
        public string AssistantId { get; set; }
        public string ManagerFilter { get; set; }
        public string ManagerADField { get; set; }
        public string InitialLDAPPath { get; set; }

        public DataTable GetHierarchy(string startValue, int depth)
        {
            throw new NotImplementedException();
        }

        public DataTable GetSingleUser(string distinguishedName)
        {
            throw new NotImplementedException();
        }

        public DataTable SearchAD(string fields, string text)
        {
            throw new NotImplementedException();
        }

        public byte[] GetPictureBytes(string distinguishedName)
        {
            throw new NotImplementedException();
        }
    }
}
