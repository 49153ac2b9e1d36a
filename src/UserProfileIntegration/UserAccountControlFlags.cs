namespace SharePointOrgChart.UserProfileIntegration {
    /// <summary>
    /// Each member is a single bit, so an account's value is a combination and must be tested with
    /// a bitwise AND, not equality. Bits 0x4, 0x400, 0x4000 and 0x8000 match no member.
    /// </summary>
    public enum UserAccountControlFlags {
        Script = 0x00000001,         //The logon script executed. This value is read-only. 
        AccountDisabled = 0x00000002,         //The user account is disabled
        HomeDirectoryRequired = 0x00000008,         //If this flag is set, a home directory is required. 
        AccountLockedOut = 0x00000010,         //The account is locked out
        PasswordNotRequired = 0x00000020,         //No password is required
        PasswordCannotChange = 0x00000040,          //The user cannot change the password.

        EncryptedTextPasswordAllowed = 0x00000080,          //The user can send an encrypted password. 

        TempDuplicateAccount = 0x00000100,         //Account is temporary duplicate

        /// <summary>
        /// For example, a disabled normal account holds 0x200 | 0x2 = 0x202, which equals neither
        /// member alone.
        /// </summary>
        NormalAccount = 0x00000200,         //Account is a normal user account

        InterDomainTrustAccount = 0x00000800,          //Account is an inter domain trust

        WorkstationTrustAccount = 0x00001000,          //machine account

        ServerTrustAccount = 0x00002000,          //member server

        PasswordDoesNotExpire = 0x00010000,          //The password will not expire.

        MnsLogonAccount = 0x00020000,          //Indicates an MNS login account

        SmartCardRequired = 0x00040000,          //If this flag is set, a smart card is required for user login

        TrustedForDelegation = 0x00080000,          //Account is trusted for delegation.

        AccountNotDelegated = 0x00100000,          //Account is trusted and may not be delegated 

        UseDesKeyOnly = 0x00200000,          //If this flag is set, only the Data Encryption Standard (DES) types are allowed with the keys. 

        DontRequirePreauth = 0x00400000,          //Account does not require Pre-Authentication to logon

        PasswordExpired = 0x00800000,          //The user password has expired

        TrustedToAuthenticateForDelegation = 0x01000000,          //This account is enabled for delegation. 

        NoAuthDataRequired = 0x02000000,          //A Privilege Attribute Certificate (PAC) should not be sent with this ticket. 
    }
}
