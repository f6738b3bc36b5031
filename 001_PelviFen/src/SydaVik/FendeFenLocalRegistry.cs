/*
 * Keeps the add-in's per-user settings as text values under one subkey of HKEY_CURRENT_USER, and
 * writes booleans as text too. Writes create the subkey if it is missing. Reads open it read-only
 * and return the caller's default when the subkey or the value is absent. The public constants are
 * the value names to pass as keyName.
 */
using Microsoft.Win32;

namespace SydaVik
{
    public class FendeFenLocalRegistry
    {
        public static readonly string Key_Addin_Enabled = "Addin_Enabled";
        public static readonly string Key_Odoo_Token = "Addin_Odoo_Token";
        public static readonly string Key_Odoo_Database = "Addin_Odoo_Database";
        public static readonly string Key_Odoo_URL = "Addin_Odoo_URL";
        public static readonly string Key_Odoo_User = "Addin_Odoo_User";
        public static readonly string Key_Email_Archiving_Flag = "Addin_Email_Archiving_Flag";
        public static readonly string Key_Email_Archive_PDF = "Addin_Email_Archive_PDF";
        public static readonly string Key_Signature_Language = "Addin_Signature_Language";
        public static readonly string Key_Signature_InsertDateTime_Flag = "Addin_Signature_InsertDateTime_Flag";
        public static readonly string Key_Signature_DateTime_Format = "Addin_Signature_DateTime_Format";

        public static readonly string Key_Signature_RequestEmail_Subject = "Addin_Signature_RequestEmail_Subject";
        
        public static readonly string Key_Signature_RequestEmail_Text = "Addin_Signature_RequestEmail_Text";
        public static readonly string Key_Signature_RequestEmail_Html = "Addin_Signature_RequestEmail_Html";
        public static readonly string Key_Signature_ConfirmEmail_Subject = "Addin_Signature_ConfirmEmail_Subject";
        public static readonly string Key_Signature_ConfirmEmail_Text = "Addin_Signature_ConfirmEmail_Text";
        public static readonly string Key_Signature_ConfirmEmail_Html = "Addin_Signature_ConfirmEmail_Html";
        public static readonly string Key_Signature_Disclaimer1 = "Addin_Signature_Disclaimer1";
        public static readonly string Key_Signature_Disclaimer2 = "Addin_Signature_Disclaimer2";
        public static readonly string Key_Signature_Disclaimer3 = "Addin_Signature_Disclaimer3";


        /// <summary>
        /// Every method uses this one subkey, so all settings share a single registry location.
        /// </summary>
        private static readonly string registryPath = @"Software\FendeFen\FendeFenOdooOutlook";

        public static void StoreInRegistry(string keyName, string value)
        {
            // CreateSubKey opens the subkey for writing and creates it first if needed, so a first
            // write on a fresh profile succeeds.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                key.SetValue(keyName, value, RegistryValueKind.String);
            }
        }
        public static void StoreInRegistry(string keyName, bool value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                // The value is stored as "True" or "False", which bool.TryParse in the boolean
                // reader parses back, ignoring case.
                key.SetValue(keyName, value.ToString(), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// With the default of "", a missing subkey or value reads as an empty string.
        /// </summary>
        public static string ReadFromRegistry(string keyName, string defaultValue = "")
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, false))
            {
                if (key == null)
                {
                    return defaultValue;
                }

                // GetValue returns defaultValue when the name is absent; a value of another
                // registry kind, such as a DWORD, comes back as its ToString text.
                object value = key.GetValue(keyName, defaultValue);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public static bool ReadFromRegistry(string keyName, bool defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, false))
            {
                if (key == null)
                {
                    return defaultValue;
                }

                // A missing value yields the boxed default, which round-trips through ToString and
                // TryParse: a default of true becomes "True", then parses to true.
                object value = key.GetValue(keyName, defaultValue);
                if (value == null)
                {
                    return defaultValue;
                }

                // A stored text that is not a boolean gives defaultValue.
                bool result;
                return bool.TryParse(value.ToString(), out result) ? result : defaultValue;
            }
        }
    }
}
