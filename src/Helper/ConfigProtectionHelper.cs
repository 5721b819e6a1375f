using System;
using System.Security.Cryptography;
using System.Text;

namespace GarnoNor.Helper
{
    /// <summary>
    /// Windows DPAPI wrapper for the MDMExplorer instance configuration secrets.
    ///
    /// A protected value is self-describing: the configuration key marker plus the Base64 content
    /// of the DPAPI blob. The DataProtectionScope.CurrentUser scope binds the content to the
    /// current Windows user account without a separate key file to manage or to lose.
    /// </summary>
    public static class ConfigProtectionHelper
    {
        /// <summary>
        /// Leading prefix of every protected configuration value.
        /// </summary>
        public const string ProtectedPrefix = "TALDERA-DPAPI-1:";

        /// <summary>
        /// Human readable protection mechanism name for diagnostics.
        /// </summary>
        public const string ProtectionName = "Windows DPAPI (CurrentUser)";

        private const DataProtectionScope _Scope = DataProtectionScope.CurrentUser;
        /// <summary>
        /// Protect and Unprotect must use the same entropy. Changing it makes every stored value
        /// fail to open.
        /// </summary>
        private static readonly byte[] _Entropy = Encoding.UTF8.GetBytes("Contoso.TALDERA.InstanceConfig.v1");
        /// <summary>
        /// Invalid bytes throw instead of being replaced silently, so corrupt content surfaces as
        /// an error.
        /// </summary>
        private static readonly UTF8Encoding _StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

        /// <summary>
        /// Whether the content is a protected value - empty or unprefixed content is left untouched.
        /// </summary>
        public static bool IsProtected(string value)
        {
            // The comparison is ordinal and case-sensitive, so the prefix must match exactly.
            return string.IsNullOrEmpty(value) == false && value.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Protects a clear text value.
        /// </summary>
        /// <returns>The protected value; null and an error in the error output on a failure.</returns>
        public static string Protect(string clearText, out Exception error)
        {
            error = null;
            // Empty text is refused, so a protected value always carries content.
            if (string.IsNullOrEmpty(clearText)) {
                error = new ArgumentNullException(nameof(clearText));
                return null;
            }
            byte[] clearBytes = null;
            try {
                // The byte copy is cleared in the finally block. The clear text string itself
                // stays in memory.
                clearBytes = _StrictUtf8.GetBytes(clearText);
                byte[] blob = ProtectedData.Protect(clearBytes, _Entropy, _Scope);
                // The result has the form prefix + Base64(blob). IsProtected and Unprotect rely on
                // this layout.
                return ProtectedPrefix + Convert.ToBase64String(blob);
            }
            catch (Exception ex) {
                error = ex;
                return null;
            }
            finally {
                if (clearBytes != null) {
                    Array.Clear(clearBytes, 0, clearBytes.Length);
                }
            }
        }

        /// <summary>
        /// Unprotects a protected value.
        /// </summary>
        /// <returns>The clear text value; null and an error in the error output when the value does not
        /// have the protected format, is empty, is not valid Base64, cannot be opened by the current
        /// Windows user or is not valid UTF-8 text.</returns>
        public static string Unprotect(string protectedValue, out Exception error)
        {
            error = null;
            if (IsProtected(protectedValue) == false) {
                error = new FormatException("The value is not in the protected format.");
                return null;
            }
            byte[] clearBytes = null;
            try {
                // Invalid Base64 throws a FormatException, which the catch block reports through
                // error.
                byte[] blob = Convert.FromBase64String(protectedValue.Substring(ProtectedPrefix.Length));
                // This catches a value that is only the prefix.
                if (blob.Length == 0) {
                    error = new FormatException("The protected value is empty.");
                    return null;
                }
                // This throws a CryptographicException when another Windows user or machine
                // protected the blob, or when the entropy differs.
                clearBytes = ProtectedData.Unprotect(blob, _Entropy, _Scope);
                if (clearBytes == null || clearBytes.Length == 0) {
                    error = new CryptographicException("The protected value opens to an empty content.");
                    return null;
                }
                return _StrictUtf8.GetString(clearBytes);
            }
            catch (Exception ex) {
                error = ex;
                return null;
            }
            finally {
                if (clearBytes != null) {
                    Array.Clear(clearBytes, 0, clearBytes.Length);
                }
            }
        }
    }
}
