using System;
using System.IO;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// The tests write the add-ins' settings, which live in the user's registry. Mono keeps that
    /// under ~/.mono/registry, a folder it takes from HOME when the process starts (MONO_REGISTRY_PATH
    /// moves only the machine's part), so before any test runs the user's part is pointed at a
    /// temporary folder of this run's own, and the user's settings stay as they were.
    /// </summary>
    internal static class OwnRegistry
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PointAtTemporaryFolder()
        {
            typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(Path.GetTempPath(), "fendefen-tests-registry-" + Guid.NewGuid().ToString("N")));
        }
    }
}
