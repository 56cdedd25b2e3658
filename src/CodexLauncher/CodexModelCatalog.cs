using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher {
    /// <summary>
    /// Builds the model catalogue JSON from the provider's model ids. Each entry starts from fixed
    /// defaults, then takes fields from the local cache and reasoning settings.
    /// </summary>
    internal sealed class CodexModelCatalog {
        private static readonly string[] CachedFields = new string[] {
            "display_name", "description", "default_reasoning_summary", "support_verbosity",
            "default_verbosity", "apply_patch_tool_type", "truncation_policy", "input_modalities",
            "context_window", "max_context_window", "supports_image_detail_original",
            "supports_parallel_tool_calls"
        };
        /// <summary>
        /// Taken from the embedded resource first, or from the cache only for models the resource
        /// lacks.
        /// </summary>
        private static readonly string[] ReasoningFields = new string[] {
            "default_reasoning_level", "supported_reasoning_levels", "multi_agent_version"
        };
        /// <summary>
        /// Read once per process, on first use.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Dictionary<string, object>>> StockReasoning =
            new Lazy<Dictionary<string, Dictionary<string, object>>>(ReadStockReasoning);

        public string DefaultModel { get; private set; }
        public string ReasoningEffort { get; private set; }
        public string Json { get; private set; }

        public static async Task<string[]> FetchModelIdsAsync(string endpoint, string apiKey) {
            var url = new UriBuilder(endpoint);
            url.Path = url.Path.TrimEnd('/') + "/models";
            using (var handler = new HttpClientHandler()) {
                // Redirects are not followed, so a 3xx response fails the status check below.
                handler.AllowAutoRedirect = false;
                handler.UseCookies = false;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (var http = new HttpClient(handler)) {
                    http.Timeout = TimeSpan.FromSeconds(10);
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    try {
                        using (var response = await http.GetAsync(url.Uri).ConfigureAwait(false)) {
                            if (!response.IsSuccessStatusCode) {
                                throw new InvalidOperationException(
                                    "当前 API 分组的模型列表读取失败（HTTP " + (int)response.StatusCode + "）。");
                            }
                            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var data = json.DeserializeObject(body);
                            // Blank ids, ids with control characters and duplicates are dropped.
                            // Order matters because the first id is the fallback default.
                            var ids = ReadEntries(data, "data")
                                .Select(model => ReadString(model, "id"))
                                .Where(id => !string.IsNullOrWhiteSpace(id) &&
                                    !id.Any(char.IsControl))
                                .Distinct(StringComparer.Ordinal)
                                .ToArray();
                            if (ids.Length == 0) {
                                throw new InvalidOperationException("当前 API 分组未返回可用模型，请确认分组已开通。");
                            }
                            return ids;
                        }
                    } catch (TaskCanceledException) {
                        throw new InvalidOperationException("读取当前 API 分组的模型列表超时，请检查网络后重试。");
                    } catch (HttpRequestException) {
                        throw new InvalidOperationException("无法读取当前 API 分组的模型列表，请检查网络后重试。");
                    } catch (ArgumentException) {
                        throw new InvalidOperationException("当前 API 分组返回的模型列表格式有误。");
                    }
                }
            }
        }

        /// <summary>
        /// modelIds must be non-empty. The default model is the preferred one if offered, else the
        /// current one, else the first id.
        /// </summary>
        public static CodexModelCatalog Create(string[] modelIds, string codexHome,
                                               string currentModel, string preferredModel,
                                               string currentEffort, string preferredEffort) {
            string defaultModel = modelIds.Contains(preferredModel, StringComparer.Ordinal)
                ? preferredModel : modelIds.Contains(currentModel, StringComparer.Ordinal)
                ? currentModel : modelIds[0];

            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, Dictionary<string, object>> cached = ReadCachedModels(codexHome, json);
            var models = new List<Dictionary<string, object>>();
            string reasoningEffort = "";

            foreach (string modelId in modelIds) {
                var model = new Dictionary<string, object> {
                    { "slug", modelId }, { "display_name", modelId }, { "supported_reasoning_levels", new object[0] },
                    { "base_instructions", "You are a coding assistant. Help the user complete their software tasks." },
                    { "shell_type", "unified_exec" }, { "visibility", "list" }, { "supported_in_api", true },
                    { "priority", modelId == defaultModel ? 0 : models.Count + 1 },
                    { "truncation_policy", new { mode = "bytes", limit = 10000 } },
                    { "support_verbosity", false }, { "experimental_supported_tools", new object[0] }
                };

                Dictionary<string, object> source;
                // source stays null for uncached models and also serves as the reasoning fallback.
                if (cached.TryGetValue(modelId, out source)) {
                    CopyFields(source, model, CachedFields);
                }
                if (!StockReasoning.Value.TryGetValue(modelId, out var reasoningSource)) {
                    reasoningSource = source;
                }
                if (reasoningSource != null) {
                    CopyFields(reasoningSource, model, ReasoningFields);
                }

                // The current effort is kept only when the default is the current model and
                // supports it. Otherwise the preferred effort is used if supported, else the
                // model's default_reasoning_level, or "" when that is absent.
                if (modelId == defaultModel) {
                    // Levels that are not objects with an "effort" string are skipped or read as
                    // "".
                    string[] supported = ReadEntries(model, "supported_reasoning_levels")
                        .Select(level => ReadString(level, "effort")).ToArray();
                    reasoningEffort = modelId == currentModel && supported.Contains(currentEffort, StringComparer.Ordinal)
                        ? currentEffort : supported.Contains(preferredEffort, StringComparer.Ordinal)
                        ? preferredEffort : ReadString(model, "default_reasoning_level");
                }
                models.Add(model);
            }

            return new CodexModelCatalog {
                DefaultModel = defaultModel, ReasoningEffort = reasoningEffort,
                Json = json.Serialize(new { models = models })
            };
        }

        /// <summary>
        /// Null source values never overwrite a field, while any other value replaces it.
        /// </summary>
        private static void CopyFields(Dictionary<string, object> source,
                                       Dictionary<string, object> model, string[] fields) {
            foreach (string field in fields) {
                if (source.TryGetValue(field, out object value) && value != null) model[field] = value;
            }
        }

        private static Dictionary<string, Dictionary<string, object>> ReadStockReasoning() {
            using (var stream = typeof(CodexModelCatalog).Assembly.GetManifestResourceStream("codex/model-reasoning.json"))
            using (var reader = new StreamReader(stream)) {
                return IndexModels(new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()));
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed cache yields an empty index instead of failing.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> ReadCachedModels(
            string codexHome, JavaScriptSerializer json) {
            var cachePath = Path.Combine(codexHome, "models_cache.json");
            try {
                if (File.Exists(cachePath)) return IndexModels(json.DeserializeObject(File.ReadAllText(cachePath)));
            } catch (ArgumentException) {
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            return IndexModels(null);
        }

        /// <summary>
        /// Entries without a slug are skipped. With duplicate slugs the later entry wins.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> IndexModels(object data) {
            var indexed = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (var model in ReadEntries(data, "models")) {
                string slug = ReadString(model, "slug");
                if (slug.Length > 0) indexed[slug] = model;
            }
            return indexed;
        }

        /// <summary>
        /// Returns nothing when the field is missing or not an array, and drops elements that are
        /// not JSON objects.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> ReadEntries(object body, string field) {
            var data = body as Dictionary<string, object>;
            object value;
            if (data == null || !data.TryGetValue(field, out value)) return Enumerable.Empty<Dictionary<string, object>>();
            var entries = value as object[];
            return entries != null ? entries.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        /// <summary>
        /// A missing or non-string value reads as "".
        /// </summary>
        private static string ReadString(Dictionary<string, object> data, string field) {
            object value;
            return data.TryGetValue(field, out value) ? value as string ?? "" : "";
        }
    }
}
