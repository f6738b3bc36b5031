using System;
using System.Security.Cryptography;
using System.Text;

namespace SydaVik
{
    // DPAPI-based secret storage for the per-user add-in registry values.
    //
    //   - A value written here is prefixed with "DPAPI1:" followed by base64 of
    //     ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser).
    //
    //   - A stored value WITHOUT the prefix is a legacy value. It is decrypted with
    //     the legacy function passed in by the caller and, when that yields a
    //     non-empty result, re-written under the prefix.
    public static class FendeFenSecretStore
    {
        // Marks values protected by this scheme.
        private const string ProtectedPrefix = "DPAPI1:";

        // --- pure scheme functions (no registry access) -------------------

        public static bool IsProtected(string storedValue)
        {
            // Ordinal and case-sensitive, so a value starting with "dpapi1:" is treated as legacy.
            return !string.IsNullOrEmpty(storedValue)
                && storedValue.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
        }

        // Plaintext -> the exact string that is persisted in the registry.
        // An empty plaintext stays empty.
        public static string Protect(string plaintext)
        {
            // An empty value is stored as "". ReadSecret returns "" for it without calling DPAPI
            // or the legacy routine.
            if (string.IsNullOrEmpty(plaintext))
            {
                return "";
            }
            // Changing Entropy or the scope makes every value already stored unreadable.
            // CurrentUser scope means another Windows user cannot decrypt it.
            byte[] cipher = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(cipher);
        }

        // Persisted string -> plaintext. Returns true when the value carried the
        // prefix and was decrypted.
        // Returns false when the value is NOT protected by this scheme (caller then
        // uses its legacy path) or when decryption fails (plaintext stays "").
        public static bool TryUnprotect(string storedValue, out string plaintext)
        {
            plaintext = "";
            if (!IsProtected(storedValue))
            {
                return false;
            }
            try
            {
                // Only the text after the prefix is base64; a prefixed value with invalid base64
                // throws here.
                byte[] cipher = Convert.FromBase64String(
                    storedValue.Substring(ProtectedPrefix.Length));
                plaintext = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception)
            {
                // Catches bad base64 as well as DPAPI failures, such as a value copied from
                // another user.
                return false;
            }
        }

        // --- registry helpers tying this to FendeFenLocalRegistry -----------

        // Stores a secret protected under HKCU.
        public static void WriteSecret(string keyName, string plaintext)
        {
            FendeFenLocalRegistry.StoreInRegistry(keyName, Protect(plaintext));
        }

        // Reads a secret, protected or legacy, with migration.
        //   missing/empty value      -> ""
        //   protected value          -> DPAPI decrypt, no rewrite
        //   legacy value + decrypt
        //   result non-empty         -> plaintext, value rewritten protected
        //   legacy decrypt fails     -> ""
        public static string ReadSecret(string keyName, Func<string, string> legacyDecrypt)
        {
            string stored = FendeFenLocalRegistry.ReadFromRegistry(keyName, "");
            if (string.IsNullOrEmpty(stored))
            {
                return "";
            }
            string plaintext;
            if (TryUnprotect(stored, out plaintext))
            {
                return plaintext;
            }
            // This check separates a failed decrypt of a prefixed value from a legacy value. A
            // prefixed value is never passed to the legacy routine.
            if (IsProtected(stored))
            {
                // Carries our prefix but DPAPI decrypt failed - unreadable, treat as "".
                return "";
            }
            if (legacyDecrypt == null)
            {
                return "";
            }
            try
            {
                plaintext = legacyDecrypt(stored);
            }
            catch (Exception)
            {
                return "";
            }
            // An empty legacy result is not rewritten, so the legacy value stays and is decrypted
            // again on every read.
            if (!string.IsNullOrEmpty(plaintext))
            {
                // After this rewrite, later reads take the DPAPI path only.
                WriteSecret(keyName, plaintext);
            }
            return plaintext;
        }

        // Fixed internal entropy.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "FendeFen.Addin.Secret.v1");
    }
}
