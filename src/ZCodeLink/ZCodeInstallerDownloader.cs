/*
 * Finds and downloads a Windows x64 installer from one fixed host, refusing any address that does
 * not match the expected release path. ResolveAsync reads the install page and picks a link
 * through ParseDownloadLink, or falls back to a pinned address. DownloadAsync resolves an address,
 * then calls DownloadFromAsync. DownloadFromAsync streams the body into a uniquely named .part
 * file, checks its length and headers with ValidateInstaller, and only then moves it onto the
 * target path. Failures surface to callers as ZCodeDownloadException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZCodeLink
{
    internal sealed class ZCodeInstallerDownloader
    {
        internal const string InstallPage = "https://zcode.z.ai/cn/docs/install";
        internal const string FallbackUrl = "https://cdn-zcode.z.ai/zcode/electron/releases/3.15.3/windows-x64/ZCode-3.15.3-win-x64.exe";
        private readonly HttpClient _client;
        private readonly Action<ZCodeDownloadProgress> _progress;
        private readonly Action<string> _log;
        /// <summary>
        /// The backreference requires the folder version and the file-name version to be identical,
        /// so 3.15.3 in both passes, while folder 3.15.3 with file 3.15.4 does not. Versions have
        /// two to four numeric parts.
        /// </summary>
        private static readonly Regex DownloadLink = new Regex(
            @"https://cdn-zcode\.z\.ai/zcode/electron/releases/(?<version>\d+(?:\.\d+){1,3})/windows-x64/ZCode-\k<version>-win-x64\.exe",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored with \A and \z so the whole path must match, unlike DownloadLink, which finds
        /// links inside larger page text.
        /// </summary>
        private static readonly Regex DownloadPath = new Regex(
            @"\A/zcode/electron/releases/(?<version>\d+(?:\.\d+){1,3})/windows-x64/ZCode-\k<version>-win-x64\.exe\z",
            RegexOptions.CultureInvariant);

        internal ZCodeInstallerDownloader(HttpClient client, Action<ZCodeDownloadProgress> progress, Action<string> log)
        {
            _client = client;
            // Null callbacks become no-op delegates, so later calls to _progress and _log need no
            // null checks.
            _progress = progress ?? delegate { };
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Every condition must hold: an absolute https URI on the fixed host, on the default port,
        /// with no user info, query or fragment, and a path that fully matches DownloadPath. It is
        /// checked both before the request and on the final URI after redirects.
        /// </summary>
        internal static bool IsOfficialDownload(Uri uri)
        {
            return uri != null &&
                uri.IsAbsoluteUri &&
                uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host.Equals("cdn-zcode.z.ai", StringComparison.OrdinalIgnoreCase) &&
                uri.IsDefaultPort &&
                string.IsNullOrEmpty(uri.UserInfo) &&
                string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment) &&
                DownloadPath.IsMatch(uri.AbsolutePath);
        }

        internal static Uri ParseDownloadLink(string page)
        {
            // HTML entities are decoded and escaped slashes (backslash-slash, as in script or JSON
            // text) become plain slashes so such links can match. A null page becomes empty and
            // yields null.
            string decoded = WebUtility.HtmlDecode(page ?? "").Replace("\\/", "/");
            // Matches are tried in page order, and the first one that parses and passes
            // IsOfficialDownload wins.
            foreach (Match match in DownloadLink.Matches(decoded))
            {
                Uri candidate;
                if (Uri.TryCreate(match.Value, UriKind.Absolute, out candidate) && IsOfficialDownload(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        internal async Task<Uri> ResolveAsync(CancellationToken cancellation)
        {
            try
            {
                // The linked source cancels on either the caller's token or the 30-second limit,
                // whichever comes first.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    using (HttpResponseMessage response = await _client.GetAsync(InstallPage, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string page = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Uri link = ParseDownloadLink(page);
                            if (link != null) return link;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { if (cancellation.IsCancellationRequested) throw; }
            catch (HttpRequestException) { }
            // Reached on a non-success status, a page with no usable link, an HTTP error, or the
            // 30-second timeout. Cancellation by the caller is rethrown in the catch instead of
            // falling back.
            _log("暂时无法读取官方下载页面，尝试已核实的官方 Windows 安装包。");
            return new Uri(FallbackUrl);
        }

        internal async Task<Uri> DownloadAsync(string target, CancellationToken cancellation)
        {
            Uri uri = await ResolveAsync(cancellation).ConfigureAwait(false);
            // Only a 404 or 410 on the first attempt is retried, after resolving again, because
            // the scraped release may have been removed. Any other failure, or any failure on the
            // second attempt, propagates.
            const int attempts = 2;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    await DownloadFromAsync(uri, target, cancellation).ConfigureAwait(false);
                    return uri;
                }
                catch (ZCodeDownloadException e)
                {
                    if (attempt != 0 || (e.StatusCode != 404 && e.StatusCode != 410)) throw;
                }
                _log("官方安装包地址暂时不可用，正在重新获取并重试…");
                uri = await ResolveAsync(cancellation).ConfigureAwait(false);
            }
            return uri;
        }

        internal async Task DownloadFromAsync(Uri address, string target, CancellationToken cancellation)
        {
            if (!IsOfficialDownload(address))
            {
                throw new ZCodeDownloadException("ZCode 下载地址不是官方 Windows x64 安装包。");
            }
            // A random GUID keeps concurrent downloads to the same target from sharing a partial
            // file. FileMode.CreateNew would fail rather than overwrite one.
            string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // GetFullPath ensures a bare file name still yields a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                using (HttpResponseMessage response = await _client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The status code is carried on the exception so DownloadAsync can
                        // recognise 404 and 410.
                        throw new ZCodeDownloadException("ZCode 官方安装包下载失败（HTTP " + (int)response.StatusCode + "），请稍后重试。", (int)response.StatusCode);
                    }
                    // 206 counts as success for IsSuccessStatusCode, so it is rejected separately:
                    // a partial body is not a full installer.
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        throw new ZCodeDownloadException("ZCode 下载服务器只返回了部分安装包，请重试。");
                    }
                    // RequestMessage.RequestUri reflects the last redirect HttpClient followed, so
                    // the redirect target is checked again.
                    Uri finalUri = response.RequestMessage == null ? address : response.RequestMessage.RequestUri;
                    if (!IsOfficialDownload(finalUri))
                    {
                        throw new ZCodeDownloadException("ZCode 下载被转向了非官方安装包地址，未运行安装器。");
                    }
                    string media = response.Content.Headers.ContentType == null ? "" : response.Content.Headers.ContentType.MediaType;
                    if (media.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || media.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new ZCodeDownloadException("ZCode 官方下载返回了网页或错误信息，未运行安装器，请稍后重试。");
                    }
                    // -1 marks an unknown length; it is passed to progress unchanged and skips the
                    // completeness check below.
                    long total = response.Content.Headers.ContentLength ?? -1;
                    long received = 0;
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        DateTime lastProgress = DateTime.MinValue;
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, count, cancellation).ConfigureAwait(false);
                            received += count;
                            // Progress is throttled to at most once per 250 ms. Because
                            // lastProgress starts at MinValue, the first chunk reports
                            // immediately.
                            if ((DateTime.UtcNow - lastProgress).TotalMilliseconds >= 250)
                            {
                                lastProgress = DateTime.UtcNow;
                                _progress(new ZCodeDownloadProgress(received, total));
                            }
                        }
                        if (total >= 0 && received != total)
                        {
                            throw new ZCodeDownloadException("ZCode 安装包下载不完整，请重试。");
                        }
                        // Flush(true) writes through to disk before the file is reopened for
                        // validation and moved.
                        output.Flush(true);
                    }
                    // ValidateInstaller throws ZCodeDownloadException, which none of the catch
                    // clauses handle, so it propagates unchanged. The part file is still removed
                    // in finally.
                    ValidateInstaller(part);
                    // If the target already exists, File.Move throws IOException, which becomes
                    // the save-failure message below.
                    File.Move(part, target);
                    // A final report is always sent, so consumers see the full count even when
                    // throttling skipped the last chunk.
                    _progress(new ZCodeDownloadProgress(received, total));
                }
            }
            catch (OperationCanceledException)
            {
                // Covers both the caller's cancellation and HttpClient's own timeout, since both
                // surface as OperationCanceledException.
                throw new ZCodeDownloadException("ZCode 安装包下载超时或已取消，请检查网络后重试。");
            }
            catch (HttpRequestException)
            {
                throw new ZCodeDownloadException("无法连接 ZCode 官方下载服务器，请检查网络或代理后重试。");
            }
            catch (IOException)
            {
                throw new ZCodeDownloadException("ZCode 安装包下载中断或无法保存，请检查网络及磁盘空间后重试。");
            }
            catch (UnauthorizedAccessException)
            {
                throw new ZCodeDownloadException("无法保存 ZCode 安装包，请检查下载目录权限后重试。");
            }
            finally
            {
                // Also runs on success, but the part file has been moved by then, so only
                // leftovers from a failed run are deleted.
                if (File.Exists(part)) File.Delete(part);
            }
        }

        /// <summary>
        /// Rejects files under 10 MiB (10,485,760 bytes) or whose first two bytes, read
        /// little-endian, are not 0x5A4D, following the PE file layout.
        /// </summary>
        internal static void ValidateInstaller(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (stream.Length < 10L * 1024 * 1024 || reader.ReadUInt16() != 0x5A4D)
                {
                    throw new ZCodeDownloadException("ZCode 下载内容不是完整的 Windows 安装包，未运行安装器。");
                }
                // Offset 0x3C holds the position of the PE header. It must lie past the 64-byte
                // leading header and leave at least four bytes to read.
                stream.Position = 0x3c;
                int peOffset = reader.ReadInt32();
                if (peOffset < 0x40 || peOffset > stream.Length - 4)
                {
                    throw new ZCodeDownloadException("ZCode 安装包格式异常，未运行安装器。");
                }
                stream.Position = peOffset;
                // The four bytes at that position must equal the PE signature value, or the file
                // is rejected.
                if (reader.ReadUInt32() != 0x00004550)
                {
                    throw new ZCodeDownloadException("ZCode 安装包格式异常，未运行安装器。");
                }
            }
        }
    }
}
