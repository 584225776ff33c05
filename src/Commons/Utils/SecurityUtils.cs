/*
 * Checks a file against the base64 SHA-512 hash of its expected content.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class SecurityUtils
    {
        /// <summary>
        /// True only when the file exists and its content hashes to contentHash.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string contentHash)
        {
            if (!file.Exists)
            {
                return false;
            }
            using (SHA512 sha512 = SHA512.Create())
            using (FileStream stream = file.OpenRead())
            {
                return Convert.ToBase64String(sha512.ComputeHash(stream)) == contentHash;
            }
        }
    }
}
