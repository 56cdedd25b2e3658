/*
 * Exchanges a logged-in account for a short-lived single sign-on code and builds the video page
 * URL that carries it. The account's base URL must be the fixed official origin, or plain-http
 * loopback in test mode.
 */
namespace AILink;

using CodexLauncher;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal static class VideoSession {
  internal const string Origin = "https://api.videoportal.example";
  internal const string Page = Origin + "/br-video/";
  internal static async Task<string> LaunchUrlAsync(AccountService account) {
    if (!account.State.LoggedIn) throw new InvalidOperationException("请先登录 AI Link Pro。");
    Uri? origin;
    if (!Uri.TryCreate(account.State.BaseUrl, UriKind.Absolute, out origin) || !IsOfficial(origin) && (!Paths.IsTest || !origin.IsLoopback || origin.Scheme != "http")) throw new InvalidOperationException("生视频需要使用 api.videoportal.example 的账号登录。");
    // Identity is captured before the await, so a login switch during the request is detected and
    // rejected.
    var userId = account.State.UserId; var session = account.State.AuthSessionId;
    var ticket = await account.RequestJsonAsync("POST", "/api/user/auth/desktop/issue", new { }).ConfigureAwait(false);
    if (!account.State.LoggedIn || account.State.UserId != userId || account.State.AuthSessionId != session) throw new InvalidOperationException("账号已切换，请重新点击生视频。");
    if (!ticket.TryGetValue("code", out var code) || code is not string value || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant) || !ticket.TryGetValue("expires_at", out var expires) || !long.TryParse(Convert.ToString(expires), out var expiresAt)) throw new InvalidOperationException("视频登录接口返回异常，请稍后重试。");
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // The expiry must lie within the next 120 seconds: with now at 1000, 1100 passes while 1000
    // and 1121 fail.
    if (expiresAt <= now || expiresAt > now + 120) throw new InvalidOperationException("视频登录凭证已过期，请重新点击生视频。");
    // The code goes in the fragment, which browsers do not send to the server with the request.
    return Page + "#ailink_sso=" + value;
  }
  private static bool IsOfficial(Uri value) => value.Scheme == "https" && value.Host.Equals("api.videoportal.example", StringComparison.OrdinalIgnoreCase) && value.Port == 443 && value.UserInfo == "" && value.AbsolutePath == "/" && value.Query == "" && value.Fragment == "";
}
