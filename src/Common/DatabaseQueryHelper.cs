/*
 * Screens SQL text and connection strings before they are used: AllowedQuery rejects query text
 * that contains any keyword from a fixed set, and IsValidConnection reports whether a connection
 * string can actually open a SQL Server connection. The two methods share no state and can be
 * called in any order.
 */
using System;
using System.Data.SqlClient;

namespace SharePointOrgChart.Common {
    public class DatabaseQueryHelper {
        /// <summary>
        /// Returns false as soon as the trimmed, lower-cased text contains any listed keyword
        /// anywhere, and true otherwise. Matching is a plain substring search, not a word match, so
        /// "select LastUpdated from t" is rejected because "lastupdated" contains "update".
        /// </summary>
        public Boolean AllowedQuery(string DatabaseQueryString) {
            // A null query is treated as allowed, so callers that pass no query get true.
            if (DatabaseQueryString == null) return true;

            // Lower-casing makes every check case-insensitive, so "DROP" and "Drop" both hit the
            // "drop" entry.
            string input = DatabaseQueryString.Trim().ToLower();

            if (input.Contains("delete")) return false;
            if (input.Contains("update")) return false;
            if (input.Contains("insert")) return false;
            if (input.Contains("alter")) return false;
            if (input.Contains("xp_")) return false;
            if (input.Contains("drop")) return false;
            if (input.Contains("exec")) return false;
            // Like the "create " entry below, this entry needs a following space to match.
            if (input.Contains("set ")) return false;
            if (input.Contains("merge")) return false;
            if (input.Contains("create ")) return false;
            if (input.Contains("openquery")) return false;
            if (input.Contains("trunc")) return false;
            if (input.Contains("adduser")) return false;
            // The sp_ entries below name SQL Server security and login system procedures. Many of
            // them would already be caught by broader entries such as "drop" or "adduser", but the
            // result is the same either way because every hit returns false.
            if (input.Contains("sp_addapprole")) return false;
            if (input.Contains("sp_addlogin")) return false;
            if (input.Contains("sp_addremotelogin")) return false;
            if (input.Contains("sp_addrole")) return false;
            if (input.Contains("sp_addrolemember")) return false;
            if (input.Contains("sp_addserver")) return false;
            if (input.Contains("sp_addsrvrolemember")) return false;
            if (input.Contains("sp_adduser")) return false;
            if (input.Contains("sp_approlepassword")) return false;
            if (input.Contains("sp_change_users_login")) return false;
            if (input.Contains("sp_changedbowner")) return false;
            if (input.Contains("sp_changeobjectowner")) return false;
            if (input.Contains("sp_control_dbmasterkey_password")) return false;
            if (input.Contains("sp_dbfixedrolepermission")) return false;
            if (input.Contains("sp_defaultdb")) return false;
            if (input.Contains("sp_defaultlanguage")) return false;
            if (input.Contains("sp_denylogin")) return false;
            if (input.Contains("sp_dropalias")) return false;
            if (input.Contains("sp_dropapprole")) return false;
            if (input.Contains("sp_droplogin")) return false;
            if (input.Contains("sp_dropremotelogin")) return false;
            if (input.Contains("sp_droprole")) return false;
            if (input.Contains("sp_droprolemember")) return false;
            if (input.Contains("sp_dropserver")) return false;
            if (input.Contains(" sp_dropsrvrolemember")) return false;
            if (input.Contains("sp_dropuser")) return false;
            if (input.Contains("sp_grantdbaccess")) return false;
            if (input.Contains("sp_grantlogin")) return false;
            if (input.Contains("sp_helpdbfixedrole")) return false;
            if (input.Contains("sp_helplinkedsrvlogin")) return false;
            if (input.Contains("sp_helplogins")) return false;
            if (input.Contains("sp_helpntgroup")) return false;
            if (input.Contains("sp_helpremotelogin")) return false;
            if (input.Contains("sp_helprole")) return false;
            if (input.Contains("sp_helprolemember")) return false;
            if (input.Contains("sp_helprotect")) return false;
            if (input.Contains(" sp_helpsrvrole")) return false;
            if (input.Contains("sp_helpsrvrolemember")) return false;
            if (input.Contains("sp_helpuser")) return false;
            if (input.Contains("sp_mshasdbaccess")) return false;
            if (input.Contains("sp_password")) return false;
            if (input.Contains("sp_remoteoption")) return false;
            if (input.Contains("sp_revokelogin")) return false;
            if (input.Contains("sp_revokedbaccess")) return false;
            if (input.Contains("sp_setapprole")) return false;
            if (input.Contains("sp_srvrolepermission")) return false;
            if (input.Contains("sp_unsetapprole")) return false;
            if (input.Contains("sp_validatelogins")) return false;
            if (input.Contains("sp_xp_cmdshell_proxy_account")) return false;

            return true;
        }

        /// <summary>
        /// Opens a real connection and then disposes it, so the result reflects both the string's
        /// syntax and whether the server accepts the login at call time.
        /// </summary>
        public Boolean IsValidConnection(string DatabaseConnectionString) {
            // An unset string returns false without any attempt to connect.
            if (StringUtils.NotSet(DatabaseConnectionString)) return false;

            bool rv = false;

            try {
                using (SqlConnection conn = new SqlConnection(DatabaseConnectionString)) {
                    conn.Open();
                    rv = true;
                }
            } catch (SqlException) {
                rv = false;
            } catch (ArgumentException) {
                rv = false;
            }
            return rv;
        }
    }
}
