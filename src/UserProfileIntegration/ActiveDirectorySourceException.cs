/*
 * Exception type whose only constructor passes a message to Exception.
 */
using System;

namespace SharePointOrgChart.UserProfileIntegration
{
    public class ActiveDirectorySourceException: Exception
    {
        public ActiveDirectorySourceException(string message) : base(message) { }
    }
}
