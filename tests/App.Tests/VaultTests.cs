using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TokenVaultState = ClaudeLauncher.TokenVaultState;
using TokenVaultView = ClaudeLauncher.TokenVaultView;
using TokenProfileRecord = ClaudeLauncher.TokenProfileRecord;
using CodexLauncher;
using Xunit;

namespace App.Tests;

public class VaultTests : Scratch
{
    private const string Endpoint = "https://relay.test/v1";
    private const string Official = "{\"auth_mode\":\"chatgpt\",\"tokens\":{\"id_token\":\"t\"}}";
    private string Home => Path.Combine(Root, "codex");
    private string VaultPath => Path.Combine(Root, "vault.dat");

    private TokenVaultService Open() => new TokenVaultService(VaultPath, Home);

    /// <summary>
    /// The key comes from the trimmed name, so "BETA " gets "sk-BETA".
    /// </summary>
    private static List<Dictionary<string, object>> Tokens(params string[] names) =>
        names.Select(n => new Dictionary<string, object> { { "name", n }, { "key", "sk-" + n.Trim() } }).ToList();

    private string Read(string name) => File.ReadAllText(Path.Combine(Home, name));

    /// <summary>
    /// Writes the protected vault file directly, so a test can start from any stored state.
    /// </summary>
    private void SaveState(TokenVaultState state) =>
        File.WriteAllText(VaultPath, ZCodeLink.DpapiStore.Protect(new JavaScriptSerializer().Serialize(state)));

    private static TokenProfileRecord Record(string name, string source = "CodexLink") =>
        new TokenProfileRecord { Id = "id-" + name, Name = name, Source = source, SourceId = name, EndpointUrl = Endpoint, ApiKey = "sk" };

    [Fact]
    public void UpsertSavesProfilesThatAReopenedVaultShowsSorted()
    {
        var vault = Open();
        // The blank name and "福利GPT-1" are dropped. Names match trimmed and case-insensitively, so
        // "BETA " below renames "beta" rather than adding a profile.
        vault.UpsertManagedProfiles(Tokens("beta", "Alpha", "福利GPT-1", " "), Endpoint);
        vault.UpsertManagedProfiles(Tokens("BETA "), Endpoint);

        TokenVaultView view = Open().GetView();
        Assert.Equal(new[] { "Alpha", "BETA" }, view.Profiles.Select(p => p.name));
        // Upsert never selects a profile.
        Assert.Equal("", view.CurrentId);
        Assert.False(view.OfficialAvailable);
        // Keys never appear in plain text in the vault file.
        Assert.DoesNotContain("sk-", File.ReadAllText(VaultPath));
    }

    [Fact]
    public void ReplaceKeepsTheSelectionOnlyWhileItsTokenStays()
    {
        var vault = Open();
        vault.ReplaceWithManagedProfiles(Tokens("A", "B"), Endpoint);
        string a = vault.GetView().CurrentId;
        Assert.Equal("A", vault.GetView().Profiles.Single(p => p.id == a).name);

        // "a" matches the selected "A" case-insensitively, so the selection stays. Once no "A"
        // remains, it moves to C.
        vault.ReplaceWithManagedProfiles(Tokens("C", "a"), Endpoint);
        Assert.Equal(a, vault.GetView().CurrentId);

        vault.ReplaceWithManagedProfiles(Tokens("C"), Endpoint);
        TokenVaultView view = Open().GetView();
        Assert.Equal(new[] { "C" }, view.Profiles.Select(p => p.name));
        Assert.Equal(view.Profiles[0].id, view.CurrentId);
    }

    /// <summary>
    /// Refused: no tokens, only the "福利GPT-2" name, loopback hosts, a non-http scheme, or no scheme
    /// at all.
    /// </summary>
    [Theory]
    [InlineData(null, Endpoint)]
    [InlineData("福利GPT-2", Endpoint)]
    [InlineData("A", "http://localhost:3000")]
    [InlineData("A", "http://[::1]:8080")]
    [InlineData("A", "ftp://relay.test")]
    [InlineData("A", "relay.test")]
    public void SavingRefusesNoUsableTokenOrALocalEndpoint(string? name, string endpoint)
    {
        var tokens = name == null ? new List<Dictionary<string, object>>() : Tokens(name);
        var vault = Open();
        Assert.Throws<InvalidOperationException>(() => vault.ReplaceWithManagedProfiles(tokens, endpoint));
        if (name != "福利GPT-2")
            Assert.Throws<InvalidOperationException>(() => vault.UpsertManagedProfiles(tokens, endpoint));
        // A refused save leaves no vault file behind.
        Assert.False(File.Exists(VaultPath));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OfficialModeRestoresTheSavedLoginAndDropsTheApiProvider(bool savedLogin)
    {
        Directory.CreateDirectory(Home);
        var vault = Open();
        if (savedLogin)
        {
            File.WriteAllText(Path.Combine(Home, "auth.json"), Official);
            Assert.True(vault.GetView().OfficialAvailable);
        }
        // The official login was seen before this overwrite. Switching back restores it, or
        // removes auth.json when none was saved.
        File.WriteAllText(Path.Combine(Home, "auth.json"), "{\"auth_mode\":\"apikey\",\"OPENAI_API_KEY\":\"sk-1\"}");
        File.WriteAllText(Path.Combine(Home, "config.toml"),
            "model_provider = \"custom\"\nmodel_catalog_json = \"c.json\"\nbase_url = \"x\"\nservice_tier = \"default\"\nmodel = \"other\"\n\n" +
            "[model_providers.custom]\nname = \"A\"\nexperimental_bearer_token = \"sk-1\"\n\n[projects.x]\nmodel = \"keep\"\n");
        vault.ReplaceWithManagedProfiles(Tokens("A"), Endpoint);

        bool called = false;
        await vault.SetOfficialModeAsync(true, () => { called = true; return Task.CompletedTask; });

        Assert.True(called);
        Assert.Equal(savedLogin ? Official : null,
            File.Exists(Path.Combine(Home, "auth.json")) ? Read("auth.json") : null);
        // The provider becomes openai with the default model and effort. The catalog, base_url,
        // service_tier and custom-provider keys go; the project table stays.
        Assert.Equal("model_provider = \"openai\"\nmodel = \"gpt-6.1-sol\"\n\nmodel_reasoning_effort = \"high\"\n[projects.x]\nmodel = \"keep\"\n",
            Read("config.toml"));
        TokenVaultView view = Open().GetView();
        Assert.True(view.OfficialMode);
        Assert.Equal("", view.CurrentId);
    }

    [Fact]
    public async Task LeavingOfficialModeWithoutAnyApiProfileIsRefused()
    {
        var vault = Open();
        // Entering official mode with no API profile is allowed; only leaving it is refused.
        await vault.SetOfficialModeAsync(true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.SetOfficialModeAsync(false));
    }

    [Fact]
    public async Task EnsureWithoutSelectionOnlyNormalizesModelDefaults()
    {
        // The duplicate top-level model keys collapse into one, and effort is added above [tools].
        // The [tools] table's own effort stays "low".
        Put("codex/config.toml", "# head\nmodel = \"a\"\nmodel=\"b\"\n[tools]\nmodel_reasoning_effort = \"low\"\n");
        await Open().EnsureCurrentConfigurationAsync();
        Assert.Equal("# head\nmodel = \"gpt-6.1-sol\"\nmodel_reasoning_effort = \"high\"\n[tools]\nmodel_reasoning_effort = \"low\"\n",
            Read("config.toml"));
    }

    [Theory]
    // provider in config.toml, official login in auth.json -> official mode after the first run
    [InlineData("openai", false, true)]
    [InlineData("custom", true, false)]
    [InlineData(null, true, true)]
    public void InitializeMigratesModeAndDropsLegacyCcSwitchProfiles(string? provider, bool login, bool official)
    {
        // MigrationCompleted = false makes Initialize migrate. The "CC Switch" profile and its
        // selection are dropped.
        SaveState(new TokenVaultState { SchemaVersion = 1, MigrationCompleted = false, CurrentProfileId = "id-cc",
            Profiles = { Record("cc", "CC Switch"), Record("A") } });
        if (provider != null) Put("codex/config.toml", "model_provider = \"" + provider + "\"\n");
        if (login) Put("codex/auth.json", Official);

        Open().Initialize();

        TokenVaultView view = Open().GetView();
        Assert.Equal(new[] { "A" }, view.Profiles.Select(p => p.name));
        Assert.Equal("", view.CurrentId);
        Assert.Equal(official, view.OfficialMode);
    }

    [Theory]
    // remaining profiles, official mode -> selection after the retired one goes
    [InlineData("", false, "")]
    [InlineData("other,GPT-PLUS-1", false, "id-GPT-PLUS-1")]
    [InlineData("other", false, "id-other")]
    [InlineData("other", true, "")]
    public async Task RetiredProfileMovesTheSelectionOrDemandsAReplacement(string others, bool officialMode, string expected)
    {
        // Initialize retires the 福利GPT profile. GPT-PLUS-1 wins the selection even when listed
        // after "other"; official mode keeps none.
        var state = new TokenVaultState { OfficialMode = officialMode, CurrentProfileId = "id-福利GPT", LastApiProfileId = "id-福利GPT" };
        state.Profiles.Add(Record("福利GPT"));
        foreach (string name in others.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) state.Profiles.Add(Record(name));
        SaveState(state);

        Open().Initialize();

        var vault = Open();
        TokenVaultView view = vault.GetView();
        Assert.DoesNotContain(view.Profiles, p => p.name == "福利GPT");
        Assert.Equal(expected, view.CurrentId);
        if (others == "")
        {
            // With nothing left to select, Ensure refuses and writes no config.toml.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => vault.EnsureCurrentConfigurationAsync());
            Assert.Contains("原福利线路已移除", error.Message);
            Assert.False(File.Exists(Path.Combine(Home, "config.toml")));
        }
    }
}
