/*
 * Chooses the folder for FendeFen files and decides local mode, using values read through
 * FendeFenLocalRegistry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SydaVik;

namespace FendeFen
{
    public static class FendeFenLocalStore
    {
        /// <summary>
        /// Order is the configured folder, then DefaultRoot, then a FendeFen folder under local app
        /// data. Resolve takes the first one it can create.
        /// </summary>
        public static List<string> Candidates(string configured, string localAppData)
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(configured)) list.Add(configured.Trim());
            list.Add(DefaultRoot);
            if (!string.IsNullOrWhiteSpace(localAppData)) list.Add(Path.Combine(localAppData, "FendeFen"));
            return list;
        }
        public const string DefaultRoot = @"C:\FendeFen";
        public const string LocalRootKey = "Addin_Local_Root";

        public const string LocalModeKey = "Addin_Local_Mode";

        public static string Root(out string problem)
        {
            var configured = "";
            // A failed registry read counts as no configured folder.
            try { configured = FendeFenLocalRegistry.ReadFromRegistry(LocalRootKey, ""); } catch (Exception) { }
            return Resolve(Candidates(configured, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), out problem);
        }

        public static bool IsLocalMode(string serverUrl, string serverToken)
        {
            // A missing server URL or token always means local mode. Otherwise the registry value
            // must equal "true", ignoring case, and a read error means not local.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(serverToken)) return true;
            try { return string.Equals(FendeFenLocalRegistry.ReadFromRegistry(LocalModeKey, ""), "true", StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        public static string Resolve(IEnumerable<string> candidates, out string problem)
        {
            problem = null;
            var failed = new List<string>();
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                try
                {
                    Directory.CreateDirectory(c);
                    // Problem is set only when an earlier candidate failed, and it names the
                    // folders that were skipped.
                    if (failed.Count > 0) problem = "Could not use " + string.Join(" or ", failed) + " - using " + c + " instead.";
                    return c;
                }
                catch (Exception) { failed.Add(c); }
            }
            // Blank candidates are skipped without being listed, so the message names only folders
            // that failed.
            problem = "No folder could be created for FendeFen files (tried " + string.Join(", ", failed) + ").";
            return null;
        }
    }
}
