using System;
using System.IO;

namespace ClaudeLauncher
{
    internal static class AppPaths
    {
        public const string AppName = "ClaudeLink";

        /// <summary>
        /// Roaming profile folder of the Claude module, or a folder under CLAUDELINK_TEST_APPDATA
        /// in test runs. Created on every read.
        /// </summary>
        public static string Root
        {
            get
            {
                string testProfileRoot = Environment.GetEnvironmentVariable("CLAUDELINK_TEST_APPDATA");
                string root = string.IsNullOrWhiteSpace(testProfileRoot)
                    ? AILink.Paths.ProfileRoot("claude", AppName)
                    : Path.Combine(Path.GetFullPath(testProfileRoot), AppName);
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>Machine-local folder for runtime files such as elevated install results.</summary>
        public static string LocalRoot
        {
            get
            {
                string testProfileRoot = Environment.GetEnvironmentVariable("CLAUDELINK_TEST_APPDATA");
                return string.IsNullOrWhiteSpace(testProfileRoot)
                    ? AILink.Paths.ProfileLocal("claude")
                    : Path.Combine(Path.GetFullPath(testProfileRoot), AppName, "Local");
            }
        }
    }
}
