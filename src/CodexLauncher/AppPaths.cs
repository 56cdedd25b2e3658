using System;
using System.IO;

namespace CodexLauncher
{
    internal static class AppPaths
    {
        public const string AppName = "CodexLink";

        /// <summary>
        /// Roaming profile folder of the Codex module, or a folder under CODEXLINK_TEST_APPDATA in
        /// test runs. Created on every read.
        /// </summary>
        public static string Root
        {
            get
            {
                string testProfileRoot = Environment.GetEnvironmentVariable("CODEXLINK_TEST_APPDATA");
                string root = string.IsNullOrWhiteSpace(testProfileRoot)
                    ? AILink.Paths.ProfileRoot("codex", AppName)
                    : Path.Combine(Path.GetFullPath(testProfileRoot), AppName);
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>Machine-local folder for runtime files and logs.</summary>
        public static string LocalRoot
        {
            get
            {
                string testProfileRoot = Environment.GetEnvironmentVariable("CODEXLINK_TEST_APPDATA");
                return string.IsNullOrWhiteSpace(testProfileRoot)
                    ? AILink.Paths.ProfileLocal("codex")
                    : Path.Combine(Path.GetFullPath(testProfileRoot), AppName, "Local");
            }
        }
    }
}
