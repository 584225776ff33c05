/*
 * Encrypts text for the current user through the Data Protection API, as base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class CryptoUtils
    {
        public static string EncryptString(string text) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

        public static string DecryptString(string encrypted) => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
    }
}
