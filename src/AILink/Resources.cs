namespace AILink;

using System.IO;

internal static class Resources {
  /// <summary>
  /// Embedded resources are named "profile/file"; the empty profile holds the shared files.
  /// Returns null when there is no such resource.
  /// </summary>
  internal static Stream? ForProfile(string profile, string name) =>
    typeof(Resources).Assembly.GetManifestResourceStream(string.IsNullOrEmpty(profile) ? name : profile + "/" + name);
}
