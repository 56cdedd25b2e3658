using System;
using System.IO;
using System.Threading.Tasks;
using CodexLauncher;
using Xunit;

public sealed class AccountTests : IDisposable
{
    private readonly RelayStub _relay = new RelayStub();
    /// <summary>
    /// A fresh folder per test instance, so tests running in parallel never share a session.dat.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "account-tests-" + Guid.NewGuid().ToString("N"));
    private string SessionPath { get { return Path.Combine(_root, "session.dat"); } }

    public void Dispose()
    {
        _relay.Dispose();
        // Cleanup is best effort; a leftover folder must not fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public async Task LoginReadsBalance()
    {
        var account = new AccountService(SessionPath, true);
        int changes = 0;
        account.Changed += () => changes++;
        // BaseUrl is passed with a trailing slash; the assertion below expects it stored without
        // one.
        await account.LoginAsync(_relay.BaseUrl + "/", "demo", "demo-pass");
        Assert.True(account.State.LoggedIn);
        Assert.Equal("demo", account.State.Username);
        Assert.Equal("1", account.State.UserId);
        Assert.Equal("$12.34", account.State.BalanceText);
        Assert.Equal(_relay.BaseUrl, account.State.BaseUrl);
        // Login raises Changed exactly once.
        Assert.Equal(1, changes);
        // Raw quota is 500000 units per displayed dollar: 12.34 × 500000 = 6,170,000.
        Assert.Equal(12.34m * 500000, Convert.ToDecimal((await account.RequestJsonAsync("GET", "/api/user/self"))["quota"]));
    }

    [Fact]
    public async Task SessionSurvivesNewServiceUntilLogout()
    {
        var first = new AccountService(SessionPath, true);
        await first.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        string firstSession = first.State.AuthSessionId;
        // The saved session must not hold the username as plain text.
        Assert.DoesNotContain("demo", File.ReadAllText(SessionPath));

        var second = new AccountService(SessionPath, true);
        Assert.True(second.State.LoggedIn);
        Assert.Equal(firstSession, second.State.AuthSessionId);
        // A new service reads the saved session and makes authenticated requests without logging
        // in again.
        Assert.Equal("demo", (await second.RequestJsonAsync("GET", "/api/user/self"))["username"]);

        await second.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        Assert.NotEqual(firstSession, second.State.AuthSessionId);
        // The save that replaced the first session left it beside the file; an emptied session.dat
        // comes back from there.
        File.WriteAllText(SessionPath, "");
        AILink.SessionRecovery.Recover(_root, Path.Combine(_root, "legacy"));
        Assert.True(new AccountService(SessionPath, true).State.LoggedIn);

        second.Logout();
        Assert.False(second.State.LoggedIn);
        // After Logout, recovery must not bring the session back, as the next assertion checks.
        AILink.SessionRecovery.Recover(_root, Path.Combine(_root, "legacy"));
        Assert.False(new AccountService(SessionPath, true).State.LoggedIn);
        // Once logged out, requests throw instead of going out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.RequestJsonAsync("GET", "/api/user/self"));
    }

    [Fact]
    public async Task FailedEnvelopeThrowsItsMessage()
    {
        var account = new AccountService(SessionPath, false);
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => account.LoginAsync(_relay.BaseUrl, "demo", "nope"));
        // The server's envelope message becomes the exception message unchanged.
        Assert.Equal("用户名或密码错误", wrong.Message);
        Assert.False(account.State.LoggedIn);
        // A failed login writes no session file.
        Assert.False(File.Exists(SessionPath));

        await account.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => account.RequestJsonAsync("POST", "/api/token/", new { name = "x", group = "no-such-group" }));
        Assert.Equal("无权使用分组：no-such-group", refused.Message);
    }

    [Fact]
    public async Task RecentUsageAndItsCost()
    {
        var account = new AccountService(SessionPath, false);
        await account.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        var logs = await account.PollRecentUsageLogsAsync(240);
        var log = Assert.Single(logs);
        Assert.Equal("gpt-6.1-sol", log["model"]);
        Assert.Equal(1500L, log["totalTokens"]);
        Assert.Equal("$0.009", log["costText"]);
        Assert.Equal("$12.34", log["balanceText"]);

        var usage = new System.Collections.Generic.Dictionary<string, object> { { "input_tokens", 1200 }, { "output_tokens", 300 } };
        var settled = await account.ResolveUsageAsync(new System.Collections.Generic.Dictionary<string, object> { { "model", "gpt-6.1-sol" }, { "usage", usage } });
        Assert.True((bool)settled["costReady"]);
        Assert.Equal("$0.009", settled["costText"]);
        var pending = await account.ResolveUsageAsync(new System.Collections.Generic.Dictionary<string, object> { { "model", "claude-sonnet-5" } });
        // Without a usage block the cost cannot be settled yet.
        Assert.False((bool)pending["costReady"]);
        Assert.Equal(true, account.ToPublicData()["loggedIn"]);
    }
}
