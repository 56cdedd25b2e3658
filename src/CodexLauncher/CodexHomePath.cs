using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CodexLauncher {
    /// <summary>
    /// Holds the configured home path in normalised form and lazily resolves it to the link target
    /// when the folder is a reparse point.
    /// </summary>
    internal sealed class CodexHomePath {
        private const uint FileFlagBackupSemantics = 0x0200_0000;
        private const string LinkError = "无法访问 Codex 主目录链接，请确认链接目标目录存在且可访问。";
        private readonly string _configured;
        private readonly Lazy<string> _resolved;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share,
            IntPtr security, FileMode disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path,
            uint capacity, uint flags);

        internal CodexHomePath(string configured) {
            _configured = NormalizeHome(configured);
            // PublicationOnly means a failed resolution is not cached, so a later access retries
            // it, and concurrent first accesses may each run ResolveHome with one result kept.
            _resolved = new Lazy<string>(ResolveHome, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        internal string Resolved { get { return _resolved.Value; } }

        internal string ResolveStoredPath(string path) {
            string normalized = NormalizeWindowsNamespacePath(path);
            string fullPath = Path.GetFullPath(Path.IsPathRooted(normalized)
                ? normalized : Path.Combine(Resolved, normalized));
            // The trailing separator keeps a sibling such as ".codex2" from matching ".codex", and
            // the home folder itself is not rebased.
            string configuredPrefix = _configured + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(configuredPrefix, StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(Resolved, fullPath.Substring(configuredPrefix.Length)) : fullPath;
        }

        private string ResolveHome() {
            FileAttributes attributes;
            try {
                // A missing home is returned as configured rather than treated as an error.
                attributes = File.GetAttributes(_configured);
            }
            catch (FileNotFoundException) {
                return _configured;
            }
            catch (DirectoryNotFoundException) {
                return _configured;
            }
            if ((attributes & FileAttributes.ReparsePoint) == 0) {
                return _configured;
            }

            // The extended-length form lifts the path length limit, and a UNC path \\server\share
            // becomes \\?\UNC\server\share.
            string fileName = _configured.StartsWith("\\\\", StringComparison.Ordinal)
                ? "\\\\?\\UNC\\" + _configured.Substring(2) : "\\\\?\\" + _configured;
            // Access 0 only queries the handle, and backup semantics are needed to open a
            // directory. Without an open-reparse-point flag the link is followed to its target.
            using (var handle = CreateFileW(fileName, 0, FileShare.ReadWrite | FileShare.Delete,
                       IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero)) {
                if (handle.IsInvalid) {
                    throw new IOException(LinkError, new Win32Exception(Marshal.GetLastWin32Error()));
                }

                var builder = new StringBuilder(512);
                uint length = GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 0);
                // When the buffer is too small the call returns the size needed including the
                // terminator, so it retries with one extra character.
                if (length >= builder.Capacity) {
                    builder.EnsureCapacity(checked((int)length + 1));
                    length = GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 0);
                }
                // Zero means failure. A result still too large means the path changed between the
                // two calls.
                if (length == 0 || length >= builder.Capacity) {
                    throw new IOException(LinkError, new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The returned path carries the \\?\ prefix, which NormalizeHome strips.
                string resolved = NormalizeHome(builder.ToString());
                // The target must be a directory that is not itself another link.
                if ((File.GetAttributes(resolved) & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                    != FileAttributes.Directory) {
                    throw new IOException(LinkError);
                }
                return resolved;
            }
        }

        /// <summary>
        /// Trailing separators are trimmed so prefix checks in ResolveStoredPath line up. "C:\"
        /// trims to the root "C:" and is rejected.
        /// </summary>
        private static string NormalizeHome(string path) {
            string fullPath = Path.GetFullPath(NormalizeWindowsNamespacePath(path));
            string trimmed = fullPath.TrimEnd('\\', '/');
            if (String.Equals(trimmed, Path.GetPathRoot(fullPath).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Codex 主目录不能指向磁盘根目录。");
            }
            return trimmed;
        }

        /// <summary>
        /// Strips the \\?\ prefix into an ordinary drive or UNC path. Device paths and any other
        /// \\?\ form are rejected.
        /// </summary>
        internal static string NormalizeWindowsNamespacePath(string path) {
            if (path == null) throw new ArgumentNullException("path");
            string value = path.Trim();
            if (value.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Windows device namespace paths are not permitted.", "path");
            }
            if (!value.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) {
                return value;
            }
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) {
                // 8 is the length of \\?\UNC\.
                string remainder = value.Substring(8);
                if (String.IsNullOrWhiteSpace(remainder)) {
                    throw new ArgumentException("Extended UNC path is incomplete.", "path");
                }
                return @"\\" + remainder;
            }
            // Index 4 is the first character after \\?\, so this accepts only a drive-letter path
            // such as \\?\C:\x.
            if (value.Length >= 7 && Char.IsLetter(value[4]) && value[5] == ':' &&
                (value[6] == '\\' || value[6] == '/')) {
                return value.Substring(4);
            }
            throw new ArgumentException("Unsupported Windows extended path namespace.", "path");
        }
    }
}
