namespace FendeFen
{
    /// <summary>
    /// The agreement between the add-in and the FendeFen module on the server:
    /// the server's contract version and minimum, the module version and a
    /// download link, turned into a status and a sentence of guidance.
    /// </summary>
    public static class FendeFenPluginContract
    {
        /// <summary>
        /// The contract this version of the add-in speaks. The server's numbers
        /// are plain integers and are compared numerically.
        /// </summary>
        public const int Version = 3;

        /// <summary>
        /// Built only by Describe; an empty Message means there is nothing to tell the user.
        /// </summary>
        public class Status
        {
            public int ServerVersion;
            public int ServerMinimum;
            public string Message;
            public bool Warning;

            public bool ServerAtLeast(int version)
            {
                // Version 1 or below always counts as met, so the baseline features stay on even
                // when the server reported no version.
                return version <= 1 || ServerVersion >= version;
            }
            public string DownloadUrl = "";
            public string ModuleVersion = "";
        }

        /// <summary>What to make of the server's version numbers. Pure.</summary>
        public static Status Describe(int serverVersion, int serverMinimum,
            string moduleVersion, string downloadUrl)
        {
            var status = new Status
            {
                ServerVersion = serverVersion,
                ServerMinimum = serverMinimum,
                ModuleVersion = moduleVersion ?? "",
                DownloadUrl = downloadUrl ?? ""
            };

            // Zero or less means the server reported no contract, so no message is given.
            if (serverVersion <= 0)
            {
                return status;
            }
            // The minimum is checked before the version: a server that demands more than 3 gets
            // the too-old warning even if its own version is higher.
            if (serverMinimum > Version)
            {
                status.Warning = true;
                status.Message = "This FendeFen add-in is too old for this server and some things will not "
                    + "work. " + Where(status);
                return status;
            }
            // A server below 3 gets a warning, while a server above 3 only gets a plain notice
            // without Warning set.
            if (serverVersion < Version)
            {
                status.Warning = true;
                status.Message = "This add-in is newer than the FendeFen module on the server"
                    + ModuleSuffix(status) + ", so some of the panel is switched off. Ask your "
                    + "administrator to upgrade the FendeFen module.";
                return status;
            }
            if (serverVersion > Version)
            {
                // The download link is appended only when the server gave one.
                status.Message = "A newer FendeFen add-in is available" + ModuleSuffix(status) + "."
                    + (status.DownloadUrl.Length > 0 ? " " + status.DownloadUrl : "");
            }

            return status;
        }

        private static string ModuleSuffix(Status status)
        {
            return status.ModuleVersion.Length > 0 ? " (module " + status.ModuleVersion + ")" : "";
        }

        private static string Where(Status status)
        {
            return status.DownloadUrl.Length > 0
                ? "Update it from " + status.DownloadUrl
                : "Ask your administrator for the matching add-in version.";
        }
    }
}
