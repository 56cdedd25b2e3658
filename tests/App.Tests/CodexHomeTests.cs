using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using CodexLauncher;
using Xunit;

namespace App.Tests;

public class CodexHomeTests : Scratch
{
    /// <summary>
    /// Lowercase here; the first test passes it uppercased to check that lookup ignores case.
    /// </summary>
    private const string Id = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";
    private const string Meta = "{\"type\":\"session_meta\",\"payload\":{\"id\":\"" + Id + "\"}}";

    private static string Usage(string code)
    {
        // t<used>/<window>: snake_case usage row; T: camelCase; L: padded past one 64 KB chunk; B: past the line cap
        string[] parts = code.Substring(1).Split('/');
        // '中' is 3 UTF-8 bytes, so L pads 90,000 bytes, past 65,536; B pads 300,000 bytes.
        string pad = code[0] == 'L' ? new string('中', 30000) : code[0] == 'B' ? new string('x', 300000) : "";
        string usage = code[0] == 'T'
            ? "\"last\":{\"totalTokens\":" + parts[0] + "},\"modelContextWindow\":" + parts[1]
            : "\"last_token_usage\":{\"total_tokens\":" + parts[0] + "},\"model_context_window\":" + parts[1];
        // Padding sits inside the payload, so row size grows without touching the usage fields.
        return "{\"type\":\"event_msg\",\"payload\":{\"type\":\"token_count\",\"pad\":\"" + pad + "\",\"info\":{" + usage + "}}}";
    }

    private static string Line(string code) =>
        code == "c" ? "{\"type\":\"compacted\"}"
        : code == "u" ? "{\"type\":\"event_msg\",\"payload\":{\"type\":\"user_message\"}}"
        : Usage(code);

    /// <summary>
    /// The file name ends in the thread id under dated folders, the layout the reader searches.
    /// </summary>
    private string Session(string folder, string codes) =>
        Put(folder + "/2025/01/02/rollout-2025-01-02T00-00-00-" + Id + ".jsonl",
            string.Join("\n", new[] { Meta }.Concat(codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Line))) + "\n");

    [Fact]
    public void ContextUsageComesFromTheNewestUsageRowOfTheSession()
    {
        string path = Session("sessions", "u,t30000/200000,u");
        var result = ContextUsageReader.Read(Root, Id.ToUpperInvariant());
        Assert.Equal(true, result["available"]);
        Assert.Equal(Id, result["threadId"]);
        Assert.Equal(30000L, result["usedTokens"]);
        // 200000 − 30000 = 170000 left, which is 85 percent.
        Assert.Equal(170000L, result["remainingTokens"]);
        Assert.Equal(85, result["remainingPercent"]);

        File.AppendAllText(path, Line("t50000/200000") + "\n");
        // The appended row is now newest: 150000 of 200000 left, 75 percent.
        Assert.Equal(75, ContextUsageReader.Read(Root, Id)["remainingPercent"]);
        // An id that is not a session id cannot be matched to a file.
        Assert.Equal("task_unidentified", ContextUsageReader.Read(Root, "thread-1")["reason"]);
    }

    /// <summary>
    /// Rows: a compaction after the last usage row waits; archived_sessions is searched too; a zero
    /// window waits; usage above the window clamps to 0; an oversized B row is passed over for the
    /// earlier row; an L row spanning a chunk still counts; other folders are not searched.
    /// </summary>
    [Theory]
    [InlineData("sessions", "t30000/200000,c", "syncing:compaction_pending")]
    [InlineData("archived_sessions", "c,t30000/200000", "ready:85")]
    [InlineData("sessions", "t30000/200000,t1/0", "syncing:window_pending")]
    [InlineData("sessions", "u", "syncing:usage_pending")]
    [InlineData("sessions", "", "empty:empty")]
    [InlineData("sessions", "t300000/200000", "ready:0")]
    [InlineData("sessions", "T1000/4000", "ready:75")]
    [InlineData("sessions", "t30000/200000,B1/4000", "ready:85")]
    [InlineData("sessions", "t30000/200000,L1000/4000", "ready:75")]
    [InlineData("elsewhere", "t30000/200000", "syncing:session_pending")]
    public void ContextUsageStates(string folder, string codes, string expected)
    {
        Session(folder, codes);
        var result = ContextUsageReader.Read(Root, Id);
        // Ready results carry remainingPercent; every other state carries a reason.
        object detail = result.ContainsKey("reason") ? result["reason"] : result["remainingPercent"];
        Assert.Equal(expected, result["state"] + ":" + detail);
    }

    /// <summary>
    /// m2 has no display name or window, and the last entry has no slug at all.
    /// </summary>
    private const string Cache = "{\"models\":[" +
        "{\"slug\":\"m1\",\"display_name\":\"Model One\",\"context_window\":1000,\"default_reasoning_level\":\"medium\",\"supported_reasoning_levels\":[{\"effort\":\"medium\"}]}," +
        "{\"slug\":\"m2\",\"supported_reasoning_levels\":[{\"effort\":\"low\"},{\"effort\":\"high\"}]}," +
        "{\"slug\":\"gpt-6.1-sol\",\"display_name\":\"Sol\",\"supported_reasoning_levels\":[{\"effort\":\"minimal\"}]},{\"display_name\":\"no slug\"}]}";

    private static Dictionary<string, object> Entry(CodexModelCatalog catalog, string slug) =>
        ((object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(catalog.Json))["models"])
            .Cast<Dictionary<string, object>>().Single(m => (string)m["slug"] == slug);

    [Fact]
    public void CatalogPrefersTheDefaultModelAndJoinsCacheWithEmbeddedReasoning()
    {
        Put("models_cache.json", Cache);
        // Sol is chosen over current m1 and ranked first; its one cached level joins embedded ones
        // to make three.
        var catalog = CodexModelCatalog.Create(new[] { "m1", "gpt-6.1-sol" }, Root, "m1", "gpt-6.1-sol", "medium", "high");

        Assert.Equal("gpt-6.1-sol", catalog.DefaultModel);
        Assert.Equal("high", catalog.ReasoningEffort);
        var sol = Entry(catalog, "gpt-6.1-sol");
        Assert.Equal("Sol", sol["display_name"]);
        Assert.Equal(0, sol["priority"]);
        Assert.Equal(3, ((object[])sol["supported_reasoning_levels"]).Length);
        var m1 = Entry(catalog, "m1");
        Assert.Equal(1000, m1["context_window"]);
        Assert.Equal(1, m1["priority"]);
    }

    /// <summary>
    /// Rows: an effort the model supports stays; xhigh becomes m2's high; an unknown current model
    /// falls to m1 and its default; a model absent from the cache gets no effort; an unreadable
    /// cache still yields sol with high.
    /// </summary>
    [Theory]
    [InlineData("m1,m2", "m2", "low", "m2", "low")]
    [InlineData("m1,m2", "m2", "xhigh", "m2", "high")]
    [InlineData("m1,m2", "gone", "high", "m1", "medium")]
    [InlineData("zz", "", "high", "zz", "")]
    [InlineData("gpt-6.1-sol", "", "", "gpt-6.1-sol", "high")]
    public void CatalogChoosesModelAndEffort(string ids, string current, string effort, string model, string expectedEffort)
    {
        Put("models_cache.json", ids == "gpt-6.1-sol" ? "{\"models\" []}" : Cache);
        var catalog = CodexModelCatalog.Create(ids.Split(','), Root, current, "gpt-6.1-sol", effort, "high");
        Assert.Equal(model, catalog.DefaultModel);
        Assert.Equal(expectedEffort, catalog.ReasoningEffort);
    }

    [Theory]
    [InlineData(" local:/thread:0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0", Id)]
    [InlineData("local:local:" + Id, null)]
    [InlineData("{" + Id + "}", null)]
    public void DeletionNormalizesIdsAndRefusesAnythingElse(string raw, string? expected)
    {
        // A leading space, the local:/thread: prefix and uppercase are normalized; a doubled
        // prefix or braces throw.
        if (expected == null) Assert.Throws<ArgumentException>(() => ConversationDeletionService.NormalizeId(raw));
        else Assert.Equal(expected, ConversationDeletionService.NormalizeId(raw));
    }

    /// <summary>
    /// Rollout files under sessions must end in exactly the id; root-level rollouts and backup
    /// rollouts are refused, backups/&lt;id&gt;/ is owned, and attachments count only when listed.
    /// </summary>
    [Theory]
    [InlineData("sessions/2025/rollout-x-" + Id + ".jsonl", null, true)]
    [InlineData("sessions\\2025\\rollout-x-" + Id + ".jsonl", null, true)]
    [InlineData("sessions/2025/rollout-x-" + Id + "0.jsonl", null, false)]
    [InlineData("rollout-" + Id + ".jsonl", null, false)]
    [InlineData("backups/" + Id + "/x.txt", null, true)]
    [InlineData("backups/rollout-" + Id + ".jsonl", null, false)]
    [InlineData("attachments/" + Id + "/a.png", null, false)]
    [InlineData("browser/attachments/" + Id + "/a.png", "attachments/" + Id + "/a.png", true)]
    public void DeletionOwnsOnlyPathsNamedForTheThread(string relative, string? listed, bool owned)
    {
        // The listed path ties the browser attachment to its attachments entry.
        var explicitPaths = listed == null ? null : new HashSet<string> { listed };
        Assert.Equal(owned, ConversationDeletionService.OwnsRelativePath(relative, new HashSet<string> { Id }, explicitPaths));
    }

    [Theory]
    [InlineData("mark", "超出指定目录")]
    [InlineData("ledger", "删除标记中的会话路径无效")]
    [InlineData("key", "只能删除本机有效的对话记录")]
    [InlineData("link", "包含链接")]
    public void DeletionRefusesPathsOutsideItsDataFolders(string kind, string message)
    {
        string home = Path.Combine(Root, "home");
        Directory.CreateDirectory(Path.Combine(home, "sessions"));
        string ledger = Path.Combine(home, ".codexlink-deleted-threads.json");
        // The stored path points outside the thread's data folders.
        if (kind == "ledger") File.WriteAllText(ledger, "{\"" + Id + "\":{\"paths\":[\"config.toml\"],\"pending\":true}}");
        // The ledger key is not a thread id.
        if (kind == "key") File.WriteAllText(ledger, "{\"thread-1\":{}}");
        if (kind == "link")
        {
            Directory.CreateDirectory(Path.Combine(Root, "outside"));
            // sessions/<id> becomes a link to Root/outside, since ../../outside resolves from
            // home/sessions.
            System.Diagnostics.Process.Start("ln", "-s ../../outside " + Path.Combine(home, "sessions", Id)).WaitForExit();
        }
        var service = new ConversationDeletionService(home);

        Exception error = Record.Exception(() => {
            if (kind == "mark") service.MarkDeleted(Id, new[] { "sessions/../../outside.txt" });
            else if (kind == "link") service.CapturePaths(Id, false);
            else service.StoredPaths(new HashSet<string> { Id });
        });

        // Messages match by substring; a missing exception gives a null message and fails here.
        Assert.Contains(message, error?.Message);
        // A refused mark must not create the ledger.
        if (kind == "mark") Assert.False(File.Exists(ledger));
    }
}
