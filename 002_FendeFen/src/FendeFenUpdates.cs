using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FendeFen
{
    /// <summary>One release of the add-in, read from the version list.</summary>
    public class UpdateRelease
    {
        public Version Version;
        public int RequiresApi;
        public bool Withdrawn;
        public string VersionText = "";
        public string Msi = "";
        public string Notes = "";
    }

    /// <summary>
    /// How the office add-ins find out there is something newer to download.
    ///
    /// The list is a small file next to the installers, published beside each
    /// .msi. Everything that could go wrong is nothing worse than "no prompt
    /// this time".
    /// </summary>
    public static class FendeFenUpdates
    {
        /// <summary>Where the list of installers lives - beside the .msi files it names.</summary>
        public static readonly string ManifestUrl = System.Environment.GetEnvironmentVariable("ManifestUrl") ?? "https://updates.example/software/versions.json";

        /// <summary>The version the user chose to be left alone about.</summary>
        public const string SkippedKey = "Addin_Update_Skipped";

        /// <summary>
        /// Read once per process; the version is formatted as major.minor.build.
        /// </summary>
        public static readonly string PluginVersion = AssemblyVersion();

        private static string AssemblyVersion()
        {
            var v = typeof(FendeFenUpdates).Assembly.GetName().Version;
            // Math.Max guards against a Version with no build part, whose Build is -1, so 1.2
            // becomes "1.2.0".
            return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        }

        /// <summary>The list of releases. Never throws; unreadable entries are dropped.</summary>
        public static List<UpdateRelease> Parse(string json)
        {
            var releases = new List<UpdateRelease>();
            JObject root;
            // Bad JSON, or a root that is not an object, yields an empty list instead of an
            // exception.
            try { root = JObject.Parse(json ?? ""); }
            catch (Exception) { return releases; }

            // A missing or non-array "versions" is treated as empty.
            foreach (var token in root["versions"] as JArray ?? new JArray())
            {
                var item = token as JObject;
                if (item == null) { continue; }
                Version version;
                // A field that holds an object or array instead of text reads as missing.
                string text = ((string)(item["plugin_version"] as JValue) ?? "").Trim();
                string msi = ((string)(item["msi"] as JValue) ?? "").Trim();
                // An entry needs both a parseable version and an installer name; otherwise it is
                // skipped.
                if (!Version.TryParse(text, out version) || msi.Length == 0) { continue; }
                int requiresApi = 0;
                // A wrongly typed requires_api or withdrawn falls back to 0 or false instead of
                // dropping the entry.
                try { requiresApi = ((int?)item["requires_api"]) ?? 0; } catch (Exception) { }
                bool withdrawn = false;
                try { withdrawn = ((bool?)item["withdrawn"]) ?? false; } catch (Exception) { }
                releases.Add(new UpdateRelease
                {
                    Version = version, VersionText = text, RequiresApi = requiresApi,
                    Msi = msi, Notes = ((string)(item["notes"] as JValue) ?? "").Trim(), Withdrawn = withdrawn
                });
            }

            return releases;
        }

        /// <summary>
        /// The offer worth making, or null. "Newer than the one running" is the
        /// whole rule - older installers stay listed so an old machine can still
        /// be reinstalled - narrowed by the skipped version, by withdrawn
        /// releases and by which API the server is running. Pure.
        /// </summary>
        public static UpdateRelease Pick(IEnumerable<UpdateRelease> releases, string current,
            int? serverApi, string skipped = null)
        {
            Version now;
            // An unparseable current version means nothing is ever offered.
            if (!Version.TryParse(current ?? "", out now)) { return null; }
            Version skippedVersion;
            // A skipped version counts only if it is above the running one: with 1.2.0 running and
            // 1.3.0 skipped, only 1.3.1 and up qualify.
            Version notBelow = Version.TryParse(skipped ?? "", out skippedVersion) && skippedVersion > now ? skippedVersion : now;

            return (releases ?? Enumerable.Empty<UpdateRelease>())
                .Where(r => !r.Withdrawn && r.Version > notBelow)
                .Where(r => !serverApi.HasValue || r.RequiresApi <= serverApi.Value)
                .OrderByDescending(r => r.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Where one file from the list can be downloaded from - the same host
        /// and https only, so a tampered list cannot point anywhere else. Pure.
        /// </summary>
        public static string DownloadUrl(string manifestUrl, string msi)
        {
            Uri manifest;
            if (!Uri.TryCreate(manifestUrl ?? "", UriKind.Absolute, out manifest)) { return null; }
            Uri file;
            // Relative names resolve against the list's address, so "a.msi" becomes a file in the
            // same folder.
            if (!Uri.TryCreate(manifest, msi ?? "", out file)) { return null; }
            // Absolute names in msi replace the base entirely, which is why host and scheme are
            // compared afterwards.
            if (!string.Equals(file.Host, manifest.Host, StringComparison.OrdinalIgnoreCase)
                || file.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }
            return file.AbsoluteUri;
        }
    }
}
