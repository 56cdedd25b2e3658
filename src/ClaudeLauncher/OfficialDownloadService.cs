using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ClaudeLauncher
{
    /// <summary>Checks a downloaded Claude installer before it is run or installed.</summary>
    internal static class OfficialDownloadService
    {
        private const string Publisher = "Anthropic, PBC";

        /// <summary>
        /// The file must have the expected extension and start with that format's signature: "MZ"
        /// for an .exe, a ZIP local header for an .msix package.
        /// </summary>
        internal static void ValidateFormat(string path, string extension)
        {
            if (!File.Exists(path)) throw new InvalidOperationException("安装包不存在，请重新下载。");
            if (!string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("安装包类型不正确，应为 " + extension + " 文件。");
            byte[] expected = string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ? new byte[] { 0x4D, 0x5A } : new byte[] { 0x50, 0x4B, 0x03, 0x04 };
            byte[] head = new byte[expected.Length];
            int read;
            using (var stream = File.OpenRead(path)) read = stream.Read(head, 0, head.Length);
            for (int index = 0; index < expected.Length; index++)
                if (read != expected.Length || head[index] != expected[index]) throw new InvalidOperationException("安装包格式无效，请重新下载。");
        }

        /// <summary>
        /// The file must carry a valid Authenticode signature whose signer subject holds the
        /// official publisher. A file that cannot be verified is refused.
        /// </summary>
        internal static void VerifyPublisher(string path)
        {
            X509Certificate2 signer;
            try { signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
            catch (CryptographicException) { throw new InvalidOperationException("安装包没有有效的数字签名，已停止安装。"); }
            if (signer.Subject.IndexOf(Publisher, StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("安装包的发布者不是 " + Publisher + "，已停止安装。");
            if (!TrustVerified(path)) throw new InvalidOperationException("安装包的数字签名校验未通过，已停止安装。");
        }

        private static bool TrustVerified(string path)
        {
            var file = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(file, fileInfo, false);
                // No UI, whole-chain revocation check, the file given by path.
                var data = new WinTrustData { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)), UIChoice = 2, RevocationChecks = 1, UnionChoice = 1, FileInfo = fileInfo, StateAction = 0 };
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            finally { Marshal.FreeHGlobal(fileInfo); }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public uint ProvFlags;
            public uint UIContext;
            public IntPtr SignatureSettings;
        }
    }
}
