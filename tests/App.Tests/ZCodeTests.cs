using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using ZCodeLink;

namespace App.Tests;

public class ZCodeTests : Scratch
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// One token per target: t[0] is the name, t[1] the group. Each lists one known and one unknown
    /// model.
    /// </summary>
    private static List<Dictionary<string, object>> Tokens() =>
        TokenImportService.TokenTargets.Select(t => new Dictionary<string, object> {
            { "name", t[0] }, { "group", t[1] }, { "key", "sk-" + t[0] },
            { "models", new[] { "glm-5.3", "x-unknown" } }, { "endpoint", "https://relay.test/v1" } }).ToList();

    private static Dictionary<string, object> Load(string path) =>
        (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(path));

    private static Dictionary<string, object> D(object value) => (Dictionary<string, object>)value;

    private static string[] Ids(object rules, string field) =>
        ((object[])rules).Select(r => Convert.ToString(D(r)[field])).ToArray();

    // Provider ids by target position, in target-name order.
    private static readonly string[] ManagedOrder = { "zcodelink-0", "zcodelink-1", "zcodelink-6", "zcodelink-2",
        "zcodelink-3", "zcodelink-7", "zcodelink-4", "zcodelink-5" };

    [Fact]
    public void WriteCreatesTheModernDocumentWithOneRulePerGroup()
    {
        string path = Path.Combine(Root, "v2", "provider_config.json");
        ZCodeConfig.Write(path, Tokens());

        var config = D(Load(path)["config"]);
        var rules = (object[])D(config["providerConfigRules"])["providerRules"];
        Assert.Equal(ManagedOrder, Ids(rules, "providerId"));
        var first = D(D(rules[0])["config"]);
        // Rule 0 is target 0, with key "sk-" + its name.
        Assert.Equal("sk-E丨Gemini-1", D(first["access"])["apiKey"]);
        Assert.Equal("https://relay.test/v1", D(first["api"])["baseUrl"]);
        Assert.Equal(ManagedOrder, ((object[])config["providerOrder"]).Cast<string>());
        var manual = (object[])D(config["modelConfigRules"])["manualProviderModelRules"];
        Assert.Equal(8, manual.Length);
        // Only the known model gets a manual rule; x-unknown is left out.
        Assert.All(manual, r => Assert.Equal("glm-5.3", D(r)["modelId"]));
        // No backup is made when no file existed before.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void WriteIntoLegacyConfigReplacesOnlyManagedProvidersAndKeepsABackup()
    {
        // "zcodelink-9" has the managed prefix, and "renamed" carries a managed target's name.
        // Both are replaced, while "mine" stays first.
        string path = Put("v2/config.json", "{\"theme\":\"dark\",\"provider\":{\"mine\":{\"name\":\"Mine\"}," +
            "\"zcodelink-9\":{\"name\":\"old\"},\"renamed\":{\"name\":\"H丨Grok-3\"}}}");
        ZCodeConfig.Write(path, Tokens());

        var saved = Load(path);
        Assert.Equal("dark", saved["theme"]);
        var providers = D(saved["provider"]);
        Assert.Equal(new[] { "mine" }.Concat(ManagedOrder), providers.Keys);
        var grok = D(providers["zcodelink-4"]);
        Assert.Equal("H丨Grok-3", grok["name"]);
        Assert.Equal("sk-H丨Grok-3", D(grok["options"])["apiKey"]);
        var models = D(grok["models"]);
        // The known model gets text input modalities; the unknown one gets an empty object.
        Assert.Equal(new object[] { "text" }, (object[])D(D(models["glm-5.3"])["modalities"])["input"]);
        Assert.Empty(D(models["x-unknown"]));
        string backup = Directory.GetFiles(Path.GetDirectoryName(path), "config.json.zcodelink-*.bak").Single();
        // The backup holds the content from before the write.
        Assert.Contains("\"old\"", File.ReadAllText(backup));
    }

    [Fact]
    public void WriteIntoModernConfigKeepsTheUsersProvidersRulesAndOrder()
    {
        // "old" carries a managed providerName, so it goes from rules, order and model rules
        // alike.
        string path = Put("v2/provider_config.json", "{\"schemaVersion\":1,\"config\":{" +
            "\"providerConfigRules\":{\"providerRules\":[{\"providerId\":\"mine\"},{\"providerId\":\"old\",\"providerName\":\"F丨国产模型\"},{\"providerId\":\"zcodelink-3\"}]}," +
            "\"providerOrder\":[\"zcodelink-3\",\"mine\",\"old\"]," +
            "\"modelConfigRules\":{\"providerModelRules\":[{\"providerId\":\"old\"},{\"providerId\":\"mine\"}]," +
            "\"manualProviderModelRules\":[{\"providerId\":\"zcodelink-5\"},{\"providerId\":\"mine\",\"modelId\":\"m\"}]}}}");
        ZCodeConfig.Write(path, Tokens());

        var config = D(Load(path)["config"]);
        Assert.Equal(new[] { "mine" }.Concat(ManagedOrder), Ids(D(config["providerConfigRules"])["providerRules"], "providerId"));
        // User entries come first, then managed ones in ManagedOrder, even though zcodelink-3 was
        // first before.
        Assert.Equal(new[] { "mine" }.Concat(ManagedOrder), ((object[])config["providerOrder"]).Cast<string>());
        var modelRules = D(config["modelConfigRules"]);
        Assert.Equal(new[] { "mine" }, Ids(modelRules["providerModelRules"], "providerId"));
        // Manual rules list managed ids in numeric order 0..7, unlike providerRules.
        Assert.Equal(new[] { "mine" }.Concat(Enumerable.Range(0, 8).Select(i => "zcodelink-" + i)),
            Ids(modelRules["manualProviderModelRules"], "providerId"));
    }

    /// <summary>
    /// For the same group fault, the message differs between the legacy and modern file.
    /// </summary>
    [Theory]
    [InlineData("config.json", null, "drop", "分组未准备完整")]
    [InlineData("config.json", null, "group", "分组与令牌名称不一致")]
    [InlineData("provider_config.json", null, "group", "分组缺少密钥或模型")]
    [InlineData("config.json", null, "key", "分组缺少密钥或模型")]
    [InlineData("provider_config.json", null, "models", "分组缺少密钥或模型")]
    [InlineData("config.json", "{oops", "", "不是有效 JSON")]
    [InlineData("config.json", "[1]", "", "ZCode 配置格式异常")]
    [InlineData("config.json", "{\"provider\":[]}", "", "供应商配置格式异常")]
    [InlineData("config.json", "{\"schemaVersion\":2}", "", "版本暂不支持")]
    [InlineData("provider_config.json", "{\"schemaVersion\":1,\"config\":{}}", "", "供应商规则格式异常")]
    public void WriteRefusesBadTokensOrAnUnknownFileAndLeavesTheFile(string file, string? content, string fault, string message)
    {
        var tokens = Tokens();
        if (fault == "drop") tokens.RemoveAt(0);
        if (fault == "group") tokens[2]["group"] = "default";
        if (fault == "key") tokens[3]["key"] = " ";
        if (fault == "models") tokens[4]["models"] = new string[0];
        string path = content == null ? Path.Combine(Root, file) : Put(file, content);

        var error = Assert.Throws<InvalidOperationException>(() => ZCodeConfig.Write(path, tokens));
        Assert.Contains(message, error.Message);
        // On refusal the folder is unchanged: no file is created, and no backup is written beside
        // an existing one.
        Assert.Equal(content == null ? new string[0] : new[] { path }, Directory.GetFiles(Root));
    }
}
