using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ZCodeLink {
    internal sealed class ModelCapability {
        internal readonly bool Image;
        internal readonly bool Video;
        internal readonly bool Pdf;
        internal readonly bool StructuredOutput;
        internal readonly bool NativeWebSearch;
        internal readonly bool MidConversationSystem;
        internal readonly string[] ReasoningLevels;

        internal ModelCapability(bool image, bool video, bool pdf, bool structuredOutput,
            bool nativeWebSearch, bool midConversationSystem, params string[] reasoningLevels)
        {
            Image = image;
            Video = video;
            Pdf = pdf;
            StructuredOutput = structuredOutput;
            NativeWebSearch = nativeWebSearch;
            MidConversationSystem = midConversationSystem;
            // With no levels given, the reasoning choices default to "disabled" and "enabled".
            ReasoningLevels = reasoningLevels.Length == 0 ? new[] { "disabled", "enabled" } : reasoningLevels;
        }
    }

    internal static class ModelCapabilities {
        /// <summary>
        /// Lookup ignores case, so model ids differing only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, ModelCapability> Items =
            new Dictionary<string, ModelCapability>(StringComparer.OrdinalIgnoreCase) {
                { "deepseek-v4-flash", New(false, false, false, false) },
                { "deepseek-v4-flash-0731", New(false, false, false, false) },
                { "deepseek-v4-pro", New(false, false, false, false) },
                { "deepseek-v4-pro-0813", New(false, false, false, false) },
                { "deepseek-v4.1-flash", New(true, false, false, true) },
                { "doubao-seed-2-1-pro", New(true, true, true, false) },
                { "doubao-seed-2-1-turbo", New(true, true, true, false) },
                { "glm-5.2", New(false, false, false, false) },
                { "glm-5.3", new ModelCapability(false, false, false, true, false, true, "enabled") },
                { "glm-5.3-flash", New(true, true, true, false) },
                { "kimi-k3", new ModelCapability(true, true, false, true, false, true, "enabled") },
                { "mimo-v2.6-pro", new ModelCapability(true, true, false, false, false, true) },
                { "qwen3.8-max", new ModelCapability(true, true, false, true, true, true) },
                { "hy4-preview", new ModelCapability(false, false, false, true, false, true) },
                { "minimax-m3", new ModelCapability(true, true, false, false, false, true) },
                { "gemini-3.6-flash", New(true, true, true, true) },
                { "gemini-3.7-flash", New(true, true, true, true) },
                { "gemini-3.8-flash", New(true, true, true, true) },
                { "gemini-3.8-flash-high", New(true, true, true, true) },
                { "gemini-3.8-flash-tiered", New(true, true, true, true) },
                { "gemini-4-argon", New(true, true, true, true) },
                { "gemini-4-argon-high", New(true, true, true, true) },
                { "gemini-4-argon-low", New(true, true, true, true) },
                { "gemini-4-argon-medium", New(true, true, true, true) },
                { "grok-4.5", New(true, false, false, true) },
                { "grok-4.6", New(true, false, false, true) },
                { "grok-4.7", New(true, false, false, true) }
            };

        /// <summary>
        /// This shorthand always sets structured output and mid-conversation system support to
        /// true; its fourth argument is web search.
        /// </summary>
        private static ModelCapability New(bool image, bool video, bool pdf, bool webSearch) {
            return new ModelCapability(image, video, pdf, true, webSearch, true);
        }

        internal static ModelCapability Find(string modelId) {
            ModelCapability value;
            return modelId != null && Items.TryGetValue(modelId, out value) ? value : null;
        }

        internal static Dictionary<string, object> BuildProperties(ModelCapability capability) {
            return new Dictionary<string, object> {
                { "inputFormat", new Dictionary<string, object> {
                    { "supportsImage", capability.Image }, { "supportsVideo", capability.Video }, { "supportsPdf", capability.Pdf } } },
                { "supportsJsonSchemaOutput", capability.StructuredOutput },
                { "supportsNativeWebSearch", capability.NativeWebSearch },
                { "supportsMidConversationSystem", capability.MidConversationSystem }
            };
        }

        internal static Dictionary<string, object> BuildModernConfig(ModelCapability capability) {
            return new Dictionary<string, object> {
                { "enabled", true },
                { "properties", new Dictionary<string, object> {
                    { "contextWindow", 200000 },
                    { "inputFormat", new Dictionary<string, object> {
                        { "supportsImage", capability.Image }, { "supportsVideo", capability.Video }, { "supportsPdf", capability.Pdf } } },
                    { "supportsJsonSchemaOutput", capability.StructuredOutput },
                    { "supportsNativeWebSearch", capability.NativeWebSearch },
                    { "supportsMidConversationSystem", capability.MidConversationSystem }
                } },
                { "optionSpecs", new Dictionary<string, object> {
                    { "reasoningLevel", new Dictionary<string, object> { { "values", capability.ReasoningLevels }, { "map", "{}" } } },
                    { "maxOutputTokens", new Dictionary<string, object> { { "max", 32000 } } }
                } }
            };
        }
    }

    internal static class ZCodeConfig {
        internal static string ConfigPath {
            get {
                var dir = Path.Combine(AILink.Paths.ConfigHome("zcode"), "v2");
                var current = Path.Combine(dir, "provider_config.json");
                var legacy = Path.Combine(dir, "config.json");
                // The newer file name wins when both exist; if neither exists the newer format is
                // created.
                return File.Exists(current) ? current : File.Exists(legacy) ? legacy : current;
            }
        }

        // 只替换本工具生成的 ZCode 供应商，保留用户自己的其它供应商、预设和设置。
        internal static Dictionary<string, object> Merge(Dictionary<string, object> config,
            List<Dictionary<string, object>> tokens)
        {
            // Every target must have exactly one token with a distinct name; a partial list would
            // remove managed providers below without writing their replacements.
            if (tokens.Count != TokenImportService.TokenTargets.Length ||
                tokens.Select(t => Convert.ToString(t["name"])).Distinct().Count() != tokens.Count)
                throw new InvalidOperationException("分组未准备完整，未写入配置。");
            if (config.ContainsKey("schemaVersion"))
                return MergeModern(config, tokens);
            object providerObject;
            Dictionary<string, object> providers;
            if (config.TryGetValue("provider", out providerObject)) {
                providers = providerObject as Dictionary<string, object>;
                if (providers == null) throw new InvalidOperationException("ZCode 供应商配置格式异常，原文件已保留。");
            } else {
                config["provider"] = providers = new Dictionary<string, object>();
            }
            RemoveManagedLegacyProviders(providers);
            // The dictionary is copied after removal so the rebuilt provider map is a fresh
            // object; entries that are not managed keep their relative order.
            config["provider"] = providers = new Dictionary<string, object>(providers);
            foreach (var token in tokens.OrderBy(t => Convert.ToString(t["name"]), StringComparer.Ordinal)) {
                var name = Convert.ToString(token["name"]);
                if (!TokenImportService.TokenTargets.Any(t => t[0] == name && t[1] == Convert.ToString(token["group"])))
                    throw new InvalidOperationException("分组与令牌名称不一致。");
                var key = Convert.ToString(token["key"]);
                var models = token["models"] as string[];
                if (string.IsNullOrWhiteSpace(key) || models == null || models.Length == 0)
                    throw new InvalidOperationException("分组缺少密钥或模型。");
                // The id comes from the target's position in TokenTargets, so the same name always
                // gets the same id; reordering TokenTargets changes the ids already written to
                // users' files.
                var id = "zcodelink-" + Array.FindIndex(TokenImportService.TokenTargets, t => t[0] == name);
                // RemoveManagedLegacyProviders has already deleted every "zcodelink-" key, so
                // existing is normally null here and per-model settings start from empty
                // dictionaries.
                var existing = providers.ContainsKey(id) ? providers[id] as Dictionary<string, object> : null;
                if (existing != null &&
                    (!existing.ContainsKey("name") || Convert.ToString(existing["name"]) != name))
                    throw new InvalidOperationException("供应商标识冲突，未覆盖现有配置。");
                var modelConfigs = new Dictionary<string, object>(StringComparer.Ordinal);
                var existingModels = existing != null && existing.ContainsKey("models")
                    ? existing["models"] as Dictionary<string, object> : null;
                foreach (var modelId in models) {
                    var modelConfig = existingModels != null && existingModels.ContainsKey(modelId)
                        ? existingModels[modelId] as Dictionary<string, object> : null;
                    if (modelConfig == null) modelConfig = new Dictionary<string, object>();
                    ApplyLegacyCapabilities(modelConfig, ModelCapabilities.Find(modelId));
                    modelConfigs[modelId] = modelConfig;
                }
                providers[id] = new Dictionary<string, object> {
                    { "name", name },
                    { "kind", "openai" },
                    { "source", "custom" },
                    { "enabled", true },
                    { "options", new Dictionary<string, object> {
                        { "apiKey", key }, { "baseURL", token["endpoint"] }, { "apiKeyRequired", true } } },
                    { "models", modelConfigs }
                };
            }
            return config;
        }

        private static void RemoveManagedLegacyProviders(Dictionary<string, object> providers) {
            var managedNames = new HashSet<string>(TokenImportService.TokenTargets.Select(t => t[0]), StringComparer.Ordinal);
            foreach (var id in providers.Keys.ToArray()) {
                var item = providers[id] as Dictionary<string, object>;
                // A provider counts as managed if its key has the tool prefix, compared
                // case-insensitively, or if its name matches a target, so renamed or older
                // generated entries are cleaned up too.
                if (id.StartsWith("zcodelink-", StringComparison.OrdinalIgnoreCase) ||
                    (item != null && item.ContainsKey("name") && managedNames.Contains(Convert.ToString(item["name"]))))
                    providers.Remove(id);
            }
        }

        // 工具维护的模型写入同一组能力字段，避免旧生成的 API 令牌仍被当作文本模型。
        private static void ApplyLegacyCapabilities(Dictionary<string, object> model, ModelCapability capability) {
            // Unknown model ids keep whatever configuration they had; only ids in the capability
            // table get modalities and properties.
            if (capability == null) return;
            // Text input is always listed; for example a model with image and pdf but no video
            // gets input ["text","image","pdf"].
            var input = new List<string> { "text" };
            if (capability.Image) input.Add("image");
            if (capability.Video) input.Add("video");
            if (capability.Pdf) input.Add("pdf");
            model["modalities"] = new Dictionary<string, object> {
                { "input", input.ToArray() }, { "output", new[] { "text" } }
            };
            model["properties"] = ModelCapabilities.BuildProperties(capability);
            var zcode = model.ContainsKey("zcode") ? model["zcode"] as Dictionary<string, object> : null;
            if (zcode == null) zcode = new Dictionary<string, object>();
            // These markers are set on the existing "zcode" sub-object, so other keys in it
            // survive.
            zcode["modalitiesConfigured"] = true; zcode["modified"] = true;
            model["zcode"] = zcode;
        }

        private static Dictionary<string, object> MergeModern(Dictionary<string, object> document,
            List<Dictionary<string, object>> tokens)
        {
            // Only schema version 1 is understood; any other version throws before anything is
            // changed.
            if (Convert.ToInt32(document["schemaVersion"]) != 1)
                throw new InvalidOperationException("该 ZCode 配置版本暂不支持，未修改原文件。");
            var config = document.ContainsKey("config") ? document["config"] as Dictionary<string, object> : null;
            var rules = config == null || !config.ContainsKey("providerConfigRules")
                ? null : config["providerConfigRules"] as Dictionary<string, object>;
            if (rules == null || !rules.ContainsKey("providerRules") || !(rules["providerRules"] is System.Collections.IEnumerable))
                throw new InvalidOperationException("ZCode 供应商规则格式异常，原文件已保留。");
            // The provider rules are copied into a list so managed entries can be removed and new
            // ones added before the result is written back as an array.
            var providers = ((System.Collections.IEnumerable)rules["providerRules"]).Cast<object>().ToList();
            var managedProviderIds = RemoveManagedModernProviders(providers);
            foreach (var token in tokens.OrderBy(t => Convert.ToString(t["name"]), StringComparer.Ordinal)) {
                var name = Convert.ToString(token["name"]);
                // The name and group must match the same target; a mismatch gives index -1 and is
                // rejected with the missing-key error.
                var index = Array.FindIndex(TokenImportService.TokenTargets, t => t[0] == name && t[1] == Convert.ToString(token["group"]));
                var key = Convert.ToString(token["key"]);
                var models = token["models"] as string[];
                if (index < 0 || string.IsNullOrWhiteSpace(key) || models == null || models.Length == 0)
                    throw new InvalidOperationException("分组缺少密钥或模型。");
                var id = "zcodelink-" + index;
                providers.Add(new Dictionary<string, object> {
                    { "providerId", id },
                    { "providerName", name },
                    { "enabled", true },
                    { "config", new Dictionary<string, object> {
                        { "group", "standard-personal" },
                        { "access", new Dictionary<string, object> { { "type", "api-key" }, { "apiKey", key } } },
                        { "api", new Dictionary<string, object> {
                            { "type", "openai-responses" }, { "baseUrl", token["endpoint"] } } },
                        { "personalModelIds", models },
                        { "modelOrder", models }
                    } }
                });
            }
            rules["providerRules"] = providers.ToArray();
            RemoveManagedProviderOrder(config, managedProviderIds);
            MergeModernModelRules(config, tokens, managedProviderIds);
            return document;
        }

        private static HashSet<string> RemoveManagedModernProviders(List<object> providers) {
            var managedNames = new HashSet<string>(TokenImportService.TokenTargets.Select(t => t[0]), StringComparer.Ordinal);
            // All ids the tool could ever generate are seeded, so model rules and order entries
            // for them are cleared even when no provider rule currently exists.
            var removedIds = new HashSet<string>(
                Enumerable.Range(0, TokenImportService.TokenTargets.Length).Select(i => "zcodelink-" + i),
                StringComparer.OrdinalIgnoreCase);
            providers.RemoveAll(item => {
                var provider = item as Dictionary<string, object>;
                // Non-dictionary entries are kept as they are.
                if (provider == null) return false;
                var id = provider.ContainsKey("providerId") ? Convert.ToString(provider["providerId"]) : "";
                var name = provider.ContainsKey("providerName") ? Convert.ToString(provider["providerName"]) : "";
                var managed = id.StartsWith("zcodelink-", StringComparison.OrdinalIgnoreCase) || managedNames.Contains(name);
                // Removed providers with other ids, matched by name, are also recorded so their
                // model rules and order entries are dropped.
                if (managed && !string.IsNullOrWhiteSpace(id)) removedIds.Add(id);
                return managed;
            });
            return removedIds;
        }

        private static void RemoveManagedProviderOrder(Dictionary<string, object> config,
            HashSet<string> managedProviderIds)
        {
            object orderObject;
            // A string is itself IEnumerable, so it is excluded to avoid splitting it into
            // characters.
            var order = config.TryGetValue("providerOrder", out orderObject) && orderObject is System.Collections.IEnumerable && !(orderObject is string)
                ? ((System.Collections.IEnumerable)orderObject).Cast<object>().Select(Convert.ToString)
                    .Where(id => !managedProviderIds.Contains(id)).ToList()
                : new List<string>();
            // Managed ids are appended after the user's own order, in name order, skipping any
            // already present regardless of case.
            foreach (var target in TokenImportService.TokenTargets.OrderBy(t => t[0], StringComparer.Ordinal)) {
                var id = "zcodelink-" + Array.FindIndex(TokenImportService.TokenTargets, t => t[0] == target[0]);
                if (!order.Contains(id, StringComparer.OrdinalIgnoreCase)) order.Add(id);
            }
            config["providerOrder"] = order.ToArray();
        }

        private static void MergeModernModelRules(Dictionary<string, object> config,
            List<Dictionary<string, object>> tokens, HashSet<string> managedProviderIds)
        {
            var modelRules = config.ContainsKey("modelConfigRules")
                ? config["modelConfigRules"] as Dictionary<string, object>
                : null;
            if (modelRules == null) {
                modelRules = new Dictionary<string, object>();
                config["modelConfigRules"] = modelRules;
            }

            var manual = new List<object>();
            foreach (var token in tokens) {
                var name = Convert.ToString(token["name"]);
                // Merge has already validated every name, so index is never -1 here.
                var index = Array.FindIndex(TokenImportService.TokenTargets, t => t[0] == name);
                var providerId = "zcodelink-" + index;
                var models = token["models"] as string[] ?? new string[0];
                foreach (var modelId in models) {
                    var capability = ModelCapabilities.Find(modelId);
                    // Models without a capability entry get no manual rule and fall back to
                    // ZCode's defaults.
                    if (capability == null) continue;
                    manual.Add(new Dictionary<string, object> {
                        { "providerId", providerId },
                        { "modelId", modelId },
                        { "config", ModelCapabilities.BuildModernConfig(capability) }
                    });
                }
            }

            // Automatic rules for managed providers are dropped but nothing new is added there;
            // only the manual list receives the regenerated rules.
            modelRules["providerModelRules"] = FilterModelRules(modelRules, "providerModelRules",
                managedProviderIds).ToArray();
            var manualRules = FilterModelRules(modelRules, "manualProviderModelRules", managedProviderIds);
            manualRules.AddRange(manual);
            modelRules["manualProviderModelRules"] = manualRules.ToArray();
        }

        private static List<object> FilterModelRules(Dictionary<string, object> modelRules, string key,
            HashSet<string> managedProviderIds)
        {
            var records = new List<object>();
            if (!modelRules.ContainsKey(key) || !(modelRules[key] is System.Collections.IEnumerable))
                return records;
            foreach (var item in (System.Collections.IEnumerable)modelRules[key]) {
                var rule = item as Dictionary<string, object>;
                // Entries that are not dictionaries cannot be matched to a provider, so they are
                // kept unchanged.
                if (rule == null) {
                    records.Add(item);
                    continue;
                }
                var providerId = rule.ContainsKey("providerId") ? Convert.ToString(rule["providerId"]) : "";
                if (!managedProviderIds.Contains(providerId))
                    records.Add(item);
            }
            return records;
        }

        // 先保留原文件，再用校验后的文件替换。
        internal static void Write(string path, List<Dictionary<string, object>> tokens) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var current = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            Dictionary<string, object> config;
            try {
                // A missing provider_config.json starts as an empty schema-version-1 document; a
                // missing config.json starts as an empty legacy object.
                config = current == null
                    ? (string.Equals(Path.GetFileName(path), "provider_config.json", StringComparison.OrdinalIgnoreCase)
                        ? CreateModernDocument() : new Dictionary<string, object>())
                    : serializer.DeserializeObject(current) as Dictionary<string, object>;
            } catch {
                throw new InvalidOperationException("ZCode 配置文件不是有效 JSON，原文件已保留。");
            }
            if (config == null) throw new InvalidOperationException("ZCode 配置格式异常，原文件已保留。");
            var output = serializer.Serialize(Merge(config, tokens));
            // A unique temp name next to the target keeps the replacement on the same volume, and
            // CreateNew never overwrites an existing file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var bytes = new UTF8Encoding(false).GetBytes(output);
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the file is swapped in.
                    stream.Flush(true);
                }
                if (current == null) {
                    // With no original there is nothing to back up, so a plain move is used; it
                    // throws if the file appeared in the meantime.
                    File.Move(temp, path);
                } else {
                    // 对比和替换之间只有短暂窗口；如果 ZCode 抢先写入，必须停止而不是覆盖它。
                    if (!File.Exists(path) || File.ReadAllText(path, Encoding.UTF8) != current)
                        throw new InvalidOperationException("ZCode 配置刚刚发生变化，请再次点击完成。");
                    var backup = path + ".zcodelink-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                        Guid.NewGuid().ToString("N") + ".bak";
                    // File.Replace swaps the verified temp file into place and keeps the previous
                    // content as the backup; the timestamp plus a GUID keeps repeated runs within
                    // the same second from colliding on the backup name.
                    File.Replace(temp, path, backup);
                }
                var saved = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8))
                    as Dictionary<string, object>;
                // The saved file is read back and must parse and contain a marker of either
                // format, otherwise the write counts as failed.
                if (saved == null || (!saved.ContainsKey("provider") && !saved.ContainsKey("schemaVersion")))
                    throw new IOException("配置写入校验失败。");
            } finally {
                // After a successful move or replace the temp file no longer exists; this removes
                // it only when a step failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private static Dictionary<string, object> CreateModernDocument() {
            return new Dictionary<string, object> {
                { "schemaVersion", 1 },
                { "config", new Dictionary<string, object> {
                    { "providerConfigRules", new Dictionary<string, object> {
                        { "providerRules", new object[0] } } },
                    { "modelConfigRules", new Dictionary<string, object> {
                        { "providerModelRules", new object[0] },
                        { "manualProviderModelRules", new object[0] } } }
                } }
            };
        }
    }

}
