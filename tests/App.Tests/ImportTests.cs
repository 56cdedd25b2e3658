using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Each test has its own ZCode app-data folder under a GUID temp path, and Dispose restores both
/// variables that the tests change.
/// </summary>
public sealed class ImportTests : IDisposable
{
    private readonly RelayStub _relay = new RelayStub();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "import-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _savedTestRoot = Environment.GetEnvironmentVariable("AILINK_TEST_APPDATA");
    private readonly string _savedZCodeRoot = Environment.GetEnvironmentVariable("ZCODELINK_TEST_APPDATA");

    public ImportTests() { Environment.SetEnvironmentVariable("ZCODELINK_TEST_APPDATA", _root); }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AILINK_TEST_APPDATA", _savedTestRoot);
        Environment.SetEnvironmentVariable("ZCODELINK_TEST_APPDATA", _savedZCodeRoot);
        _relay.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }

    // The stand-alone ZCode program's own account (session under ZCODELINK_TEST_APPDATA).
    private async Task<CodexLauncher.AccountService> LoginAsync(string user)
    {
        var account = new ZCodeLink.AccountService();
        await account.LoginAsync(_relay.BaseUrl, user, user + "-pass");
        return account;
    }

    /// <summary>
    /// The token list reports its size in "total", not in the length of one page.
    /// </summary>
    private static int TokenCount(Dictionary<string, object> page) { return Convert.ToInt32(page["total"]); }

    [Fact]
    public async Task ZCodeImportWritesProviderConfig()
    {
        var account = await LoginAsync("demo");
        var import = new ZCodeLink.TokenImportService(account, (text, level) => { });
        List<Dictionary<string, object>> tokens = await import.ImportAsync();
        string path = Path.Combine(_root, "zcode", "v2", "provider_config.json");
        ZCodeLink.ZCodeConfig.Write(path, tokens);

        var document = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        var rules = ((IEnumerable)((Dictionary<string, object>)((Dictionary<string, object>)document["config"])["providerConfigRules"])["providerRules"]).Cast<Dictionary<string, object>>().ToList();
        // There is one provider rule for each imported token.
        Assert.Equal(8, rules.Count);
        var grok = (Dictionary<string, object>)rules.Single(r => (string)r["providerName"] == "H丨Grok-3")["config"];
        Assert.Equal(_relay.BaseUrl + "/v1", ((Dictionary<string, object>)grok["api"])["baseUrl"]);
        Assert.Equal(new object[] { "grok-4", "grok-4.7" }, (object[])grok["personalModelIds"]);
        Assert.StartsWith("sk-", (string)((Dictionary<string, object>)grok["access"])["apiKey"]);

        // A second import reuses the eight tokens and their keys.
        var again = await import.ImportAsync();
        // The keys match in order, so the second import created no token, and the relay still
        // lists eight.
        Assert.Equal(tokens.Select(t => t["key"]), again.Select(t => t["key"]));
        Assert.Equal(8, TokenCount(await account.RequestJsonAsync("GET", "/api/token/?p=1&page_size=100")));
    }

    [Fact]
    public async Task ZCodeImportRefusesMissingGroup()
    {
        var account = await LoginAsync("partial");
        // The user "partial" lacks one group. The import must fail and name that group before
        // creating any token, even for the groups that do exist.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ZCodeLink.TokenImportService(account, (text, level) => { }).ImportAsync());
        Assert.Contains("H丨Grok-4", error.Message);
        Assert.Equal(0, TokenCount(await account.RequestJsonAsync("GET", "/api/token/?p=1&page_size=100")));
    }

    [Fact]
    public async Task ClaudeImportAndResetFillTheVault()
    {
        var account = await LoginAsync("demo");
        // A route saved under its older spelling, with a model limit, is renamed and repaired in place.
        await account.RequestJsonAsync("POST", "/api/token/", new Dictionary<string, object> {
            { "name", "D丨Claude" }, { "group", "D丨Claude" }, { "model_limits_enabled", true }, { "model_limits", "claude-opus-5" } });
        string vaultPath = Path.Combine(_root, "claude", "token-vault.dat");
        var vault = new ClaudeLauncher.TokenVaultService(vaultPath);
        // A hand-added profile "own" is already in the vault. The plain import keeps it (6
        // imported plus own makes 7), and the reset drops it.
        vault.UpsertManagedProfiles(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "name", "own" }, { "key", "sk-own" } } }, "https://relay.example");
        var import = new ClaudeLauncher.TokenImportService(account, (text, level) => { }, vault);

        await import.ImportAsync(false, new[] { "claude-sonnet-5" }, new[] { "claude-sonnet-5", "claude-haiku-5" });
        var view = new ClaudeLauncher.TokenVaultService(vaultPath).GetView();
        Assert.Equal(7, view.Profiles.Length);
        var first = view.Profiles.Single(p => p.name == "D丨Cluade");
        Assert.Equal("claude-sonnet-5", first.model);
        Assert.Equal(new[] { "claude-sonnet-5", "claude-opus-5" }, first.models);
        Assert.Equal(new[] { "claude-sonnet-5" }, first.preferOneMillionModels);
        Assert.Equal(new[] { "claude-opus-5" }, view.Profiles.Single(p => p.name == "D丨Claude-MAX-2").models);
        // The relay holds six tokens against seven vault profiles; the seventh is the local "own".
        Assert.Equal(6, TokenCount(await account.RequestJsonAsync("GET", "/api/token/?p=1&page_size=100")));

        await import.ResetAndImportAsync();
        view = new ClaudeLauncher.TokenVaultService(vaultPath).GetView();
        Assert.Equal(6, view.Profiles.Length);
        Assert.DoesNotContain(view.Profiles, p => p.name == "own");
        // After a reset, the current id must point at one of the new profiles.
        Assert.Contains(view.Profiles, p => p.id == view.CurrentId);
        Assert.Empty(view.Profiles.Single(p => p.name == "D丨Cluade").oneMillionModels);
    }

    [Fact]
    public async Task VideoLinkOnlyForOfficialOrTestLoopbackSite()
    {
        var account = await LoginAsync("demo");
        // With the test variable cleared, the relay stub's loopback address is refused, and the
        // message names the official host.
        Environment.SetEnvironmentVariable("AILINK_TEST_APPDATA", null);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => AILink.VideoSession.LaunchUrlAsync(account));
        Assert.Contains("api.videoportal.example", refused.Message);

        Environment.SetEnvironmentVariable("AILINK_TEST_APPDATA", _root);
        string url = await AILink.VideoSession.LaunchUrlAsync(account);
        // The fragment holds 43 base64url characters, which is 32 bytes without padding. A second
        // call must produce a different value.
        Assert.Matches("^" + Regex.Escape(AILink.VideoSession.Page) + "#ailink_sso=[A-Za-z0-9_-]{43}$", url);
        Assert.NotEqual(url, await AILink.VideoSession.LaunchUrlAsync(account));
    }
}
