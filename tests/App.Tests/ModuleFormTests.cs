using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The module pages' messages, as the forms receive them from their web pages, against the relay
/// stand-in: each job reaches the module's services and its answer goes back to the page.
/// </summary>
public sealed class ModuleFormTests : IDisposable
{
    /// <summary>
    /// Every module's app-data variable points at the one temp root, and Dispose restores the saved
    /// values.
    /// </summary>
    private static readonly string[] Variables = { "AILINK_TEST_APPDATA", "CODEXLINK_TEST_APPDATA", "ZCODELINK_TEST_APPDATA", "CLAUDELINK_TEST_APPDATA" };
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private readonly RelayStub _relay = new RelayStub();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "module-form-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> _saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    /// <summary>
    /// The page handlers add to this list while the test reads it, so every access takes the lock.
    /// </summary>
    private readonly List<Dictionary<string, object>> _posted = new List<Dictionary<string, object>>();

    public ModuleFormTests() { foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _root); }

    public void Dispose()
    {
        foreach (var item in _saved) Environment.SetEnvironmentVariable(item.Key, item.Value);
        _relay.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }

    private T Page<T>(T page) where T : AILink.ModulePage
    {
        // Posted messages are kept in order, and Send and LastState each take the newest message
        // of their type.
        page.Post = json => { lock (_posted) _posted.Add((Dictionary<string, object>)_json.DeserializeObject(json)); };
        return page;
    }

    /// <summary>Sends one message as the page would and returns the form's "done" answer.</summary>
    private async Task<Dictionary<string, object>> Send(AILink.ModulePage page, object message)
    {
        await page.HandleMessageAsync(_json.Serialize(message));
        // The newest "done" is returned, so if a job posts none, the answer from an earlier job
        // comes back instead.
        lock (_posted) return _posted.Last(m => (string)m["type"] == "done");
    }

    private Dictionary<string, object> LastState()
    {
        lock (_posted) return _posted.Last(m => (string)m["type"] == "state");
    }

    private async Task<CodexLauncher.AccountService> LoginAsync()
    {
        var account = new CodexLauncher.AccountService(Path.Combine(_root, "session.dat"), false);
        await account.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        return account;
    }

    [Fact]
    public async Task CodexPageImportsSelectsProfileTopsUpAndPassesWindowActions()
    {
        var account = new CodexLauncher.AccountService(Path.Combine(_root, "session.dat"), false);
        var page = Page(new CodexLauncher.CodexPage(account));
        await page.HandleMessageAsync("{\"type\":\"ready\"}");
        Assert.True(page.Ready);
        // Before login, the import is answered with a message and not run.
        Assert.Equal("请先登录后再导入 API。", (await Send(page, new { type = "import" }))["message"]);

        await account.LoginAsync(_relay.BaseUrl, "demo", "demo-pass");
        var done = await Send(page, new { type = "import" });
        Assert.True((bool)done["ok"], (string)done["message"]);
        var profiles = ((object[])((Dictionary<string, object>)LastState()["vault"])["Profiles"]).Cast<Dictionary<string, object>>().ToArray();
        // The vault must hold exactly one profile for each ZCode token target name.
        Assert.Equal(ZCodeLink.TokenImportService.TokenTargets.Select(target => target[0]).OrderBy(name => name), profiles.Select(profile => (string)profile["name"]).OrderBy(name => name));
        string id = (string)profiles[0]["id"];

        Assert.True((bool)(await Send(page, new { type = "select-profile", id }))["ok"]);
        // Selecting a profile writes the Codex home under the test root: config.toml names the
        // custom provider at the relay's /v1, and auth.json holds the key the relay returns for
        // that profile's token.
        string config = File.ReadAllText(Path.Combine(_root, "homes", "codex", "config.toml"));
        Assert.Contains("model_provider = \"custom\"", config);
        Assert.Contains("base_url = \"" + _relay.BaseUrl + "/v1\"", config);
        Assert.Equal(id, ((Dictionary<string, object>)LastState()["vault"])["CurrentId"]);
        var token = ((object[])(await account.RequestJsonAsync("GET", "/api/token/?p=1&page_size=100"))["items"]).Cast<Dictionary<string, object>>().Single(item => (string)item["name"] == (string)profiles[0]["name"]);
        Assert.Contains((string)(await account.RequestJsonAsync("POST", "/api/token/" + token["id"] + "/key"))["key"], File.ReadAllText(Path.Combine(_root, "homes", "codex", "auth.json")));

        Assert.True((bool)(await Send(page, new { type = "reset-import" }))["ok"]);
        // A reset-import keeps the same profile ids in the same order.
        Assert.Equal(profiles.Select(profile => profile["id"]), new CodexLauncher.TokenVaultService().GetView().Profiles.Select(profile => profile.id));

        // Official mode switches model_provider to openai, and turning it off switches back to
        // custom.
        Assert.True((bool)(await Send(page, new { type = "official-mode", enabled = true }))["ok"]);
        Assert.Contains("model_provider = \"openai\"", File.ReadAllText(Path.Combine(_root, "homes", "codex", "config.toml")));
        Assert.True((bool)(await Send(page, new { type = "official-mode", enabled = false }))["ok"]);
        Assert.Contains("model_provider = \"custom\"", File.ReadAllText(Path.Combine(_root, "homes", "codex", "config.toml")));

        string[] checkout = null;
        // The checkout gets the URL and the form body: 25 becomes amount=25 with a URL-escaped
        // subject, and an amount of 0 is refused.
        page.ShowCheckout = (url, body) => { checkout = new[] { url, body }; return Task.CompletedTask; };
        Assert.True((bool)(await Send(page, new { type = "topup", amount = 25 }))["ok"]);
        Assert.StartsWith(_relay.BaseUrl + "/topup/checkout/T", checkout[0]);
        Assert.Contains("amount=25", checkout[1]);
        Assert.Contains("subject=" + Uri.EscapeDataString("余额充值"), checkout[1]);
        Assert.False((bool)(await Send(page, new { type = "topup", amount = 0 }))["ok"]);

        var actions = new List<string>();
        // Window actions are handed to the host together with their payload.
        page.WindowAction = (action, payload) => { actions.Add(action + ":" + (payload == null ? "" : payload["software"])); return true; };
        await Send(page, new { type = "window-action", action = "switch-software", payload = new { software = "zcode" } });
        Assert.Equal(new[] { "switch-software:zcode" }, actions);
    }

    [Fact]
    public async Task ZCodePageLogsInWithSavedPasswordAndImports()
    {
        var page = Page(new ZCodeLink.ZCodePage(new ZCodeLink.AccountService()));
        // A failed login must not save settings, even with remember set.
        var failed = await Send(page, new { type = "login", baseUrl = _relay.BaseUrl + "/", username = "demo", password = "wrong", remember = true });
        Assert.False((bool)failed["ok"]);
        Assert.False(File.Exists(ZCodeLink.AppPaths.SettingsPath));

        Assert.True((bool)(await Send(page, new { type = "login", baseUrl = _relay.BaseUrl + "/", username = "demo", password = "demo-pass", remember = true }))["ok"]);
        var settings = ZCodeLink.LauncherSettings.Load(ZCodeLink.AppPaths.SettingsPath);
        // The trailing slash sent with the base URL is gone from the saved value.
        Assert.Equal(_relay.BaseUrl, settings.BaseUrl);
        // The password is kept only in its DPAPI-protected form.
        Assert.Equal("demo-pass", ZCodeLink.DpapiStore.Unprotect(settings.PasswordProtected));
        Assert.Equal(true, ((Dictionary<string, object>)LastState()["account"])["loggedIn"]);

        // An empty password field logs in with the saved one.
        await Send(page, new { type = "logout" });
        Assert.False(page.Account.State.LoggedIn);
        Assert.True((bool)(await Send(page, new { type = "login", baseUrl = _relay.BaseUrl, username = "demo", password = "", remember = true }))["ok"]);

        var done = await Send(page, new { type = "import" });
        Assert.True((bool)done["ok"], (string)done["message"]);
        string config = File.ReadAllText(Path.Combine(_root, "homes", "zcode", "v2", "provider_config.json"));
        Assert.Contains("H丨Grok-4", config);
        Assert.Contains(_relay.BaseUrl + "/v1", config);
    }

    [Fact]
    public async Task ClaudePageImportsIntoVaultOneJobAtATime()
    {
        var page = Page(new ClaudeLauncher.ClaudePage(await LoginAsync()));
        // The import is started without awaiting it. While it runs, Busy is set and any other job
        // is refused with a wait message rather than queued.
        Task import = page.HandleMessageAsync("{\"type\":\"import\"}");
        Assert.True(page.Busy);
        var refused = await Send(page, new { type = "refresh-balance" });
        Assert.False((bool)refused["ok"]);
        Assert.Equal("请等待当前操作完成。", refused["message"]);

        await import;
        lock (_posted) Assert.True((bool)_posted.Last(m => (string)m["type"] == "done")["ok"]);
        var done = await Send(page, new { type = "reset-import" });
        Assert.True((bool)done["ok"], (string)done["message"]);
        // The vault on disk and the state sent to the page both show six profiles.
        Assert.Equal(6, new ClaudeLauncher.TokenVaultService().GetView().Profiles.Length);
        Assert.Equal(6, ((object[])((Dictionary<string, object>)LastState()["vault"])["Profiles"]).Length);
        Assert.False(page.Busy);
    }
}
