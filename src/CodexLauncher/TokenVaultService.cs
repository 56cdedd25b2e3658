/*
 * Keeps a DPAPI-protected vault of API token profiles together with a saved copy of an official
 * login's auth.json, and switches the Codex home between API mode and official-login mode by
 * rewriting auth.json, config.toml and a model catalog file. Public methods take _gate around
 * every read or write of _state and the Codex files. The async methods release the lock while
 * fetching model ids and running the caller's beforeApply callback, then lock again to write the
 * files and save state. Config edits are line-based: the TOML helpers treat only lines before the
 * first table header as top-level keys. Every file write goes through a temp file in the same
 * directory, and auth.json and config.toml are applied as a pair that is rolled back together on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ClaudeLauncher;
using ZCodeLink;

namespace CodexLauncher
{
    // Saved API tokens are kept in a DPAPI-protected vault. Applying a profile
    // rewrites the Codex auth.json and config.toml in the Codex home directory.
    internal sealed class TokenVaultService
    {
        /// <summary>
        /// Used for every new profile, passed as the fallback when the model catalog is built, and
        /// forced into config.toml by ApplyModelDefaults in official mode and when no profile is
        /// selected.
        /// </summary>
        private const string DefaultModel = "gpt-6.1-sol";
        private const string DefaultReasoningEffort = "high";

        /// <summary>
        /// Guards _state and the Codex home files. The async methods hold it only in their
        /// synchronous sections and never across an await, so a network fetch or a beforeApply
        /// callback never blocks other callers.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _vaultPath;
        private readonly string _codexHome;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that a large vault or auth.json payload is
        /// not rejected by the serializer's default size limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Loaded once in the constructor and changed only in memory; nothing reaches disk until
        /// SaveState runs.
        /// </summary>
        private TokenVaultState _state;

        public TokenVaultService()
            : this(Path.Combine(AppPaths.Root, "token-vault.dat"),
                   AILink.Paths.ConfigHome("codex"))
        {
        }

        /// <summary>
        /// State is loaded here rather than in Initialize, so GetView and the other methods can be
        /// used straight after construction; LoadState never throws for a missing or unreadable
        /// vault.
        /// </summary>
        internal TokenVaultService(string vaultPath, string codexHome)
        {
            _vaultPath = vaultPath;
            _codexHome = codexHome;
            _state = LoadState();
        }

        public void Initialize()
        {
            lock (_gate)
            {
                // Captured before migration, so hasOfficialLogin below includes a login in the
                // current auth.json.
                bool changed = CaptureOfficialAuthFromLive(false);

                // The CC Switch cleanup runs once: the schema version is raised to 2 immediately
                // afterwards, so later starts skip it.
                if (_state.SchemaVersion < 2)
                {
                    RemoveLegacyAutomaticCcSwitchProfiles();
                    _state.SchemaVersion = 2;
                    changed = true;
                }

                if (!_state.MigrationCompleted)
                {
                    // On the first run the mode follows the provider currently
                    // configured; without one, an existing official login decides.
                    string provider = ReadCurrentModelProvider();
                    // Examples: a provider of "openai" gives official mode; "custom" gives API
                    // mode even when a login was captured; no provider plus a captured login gives
                    // official mode; no provider and no login gives API mode.
                    bool hasOfficialLogin = !string.IsNullOrWhiteSpace(_state.OfficialAuthBase64);
                    _state.OfficialMode = IsOfficialProvider(provider) ||
                        (string.IsNullOrWhiteSpace(provider) && hasOfficialLogin);
                    _state.MigrationCompleted = true;
                    changed = true;
                }

                // Unlike the two blocks above, this runs on every Initialize, and it moves the
                // current and last API selections off any removed profile.
                if (RemoveRetiredManagedProfiles())
                {
                    changed = true;
                }

                if (changed)
                {
                    SaveState();
                }
            }
        }

        public TokenVaultView GetView()
        {
            lock (_gate)
            {
                // Refreshes the saved official login from the live auth.json so OfficialAvailable
                // reflects a login made outside this class; the refreshed copy is not saved here
                // and reaches disk only with a later SaveState.
                CaptureOfficialAuthFromLive(false);

                var profiles = new List<TokenProfileView>();
                foreach (TokenProfileRecord profile in _state.Profiles)
                {
                    profiles.Add(new TokenProfileView
                    {
                        id = profile.Id,
                        name = profile.Name,
                        source = profile.Source
                    });
                }

                // Ordered by source and then by name, both case-insensitive. List.Sort is not
                // stable, so entries equal on both keys may come back in any order.
                profiles.Sort(delegate(TokenProfileView a, TokenProfileView b) {
                    int compare = string.Compare(a.source, b.source, StringComparison.OrdinalIgnoreCase);
                    if (compare == 0)
                    {
                        compare = string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
                    }
                    return compare;
                });

                // A null current id is reported as "". OfficialAvailable is true whenever a login
                // was ever captured, even if the live auth.json no longer holds one.
                return new TokenVaultView
                {
                    Profiles = profiles.ToArray(),
                    CurrentId = _state.CurrentProfileId ?? "",
                    OfficialMode = _state.OfficialMode,
                    OfficialAvailable = !string.IsNullOrWhiteSpace(_state.OfficialAuthBase64)
                };
            }
        }

        // Adds or updates the given tokens. The vault is protected at rest
        // with Windows DPAPI on disk.
        public void UpsertManagedProfiles(List<Dictionary<string, object>> tokens, string endpointUrl)
        {
            // Both checks run before the lock is taken, so an empty list or a rejected endpoint
            // throws before anything in _state changes.
            if (tokens == null || tokens.Count == 0)
            {
                throw new InvalidOperationException("没有可保存的 API 令牌。");
            }
            ValidateEndpoint(endpointUrl);

            lock (_gate)
            {
                // The return value is ignored because the SaveState below persists any removal
                // anyway.
                RemoveRetiredManagedProfiles();
                foreach (Dictionary<string, object> token in tokens)
                {
                    string name = GetString(token, "name");
                    string key = GetString(token, "key");
                    // Blank or retired entries are skipped without an error, so a list made only
                    // of such entries still reaches SaveState with nothing added.
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key) || IsRetiredManagedName(name))
                    {
                        continue;
                    }

                    var profile = new TokenProfileRecord();
                    // The id depends only on the trimmed, lower-cased name, so importing the same
                    // name again replaces the earlier key and endpoint instead of adding a second
                    // profile.
                    profile.Id = StableId("account", name);
                    profile.Name = name.Trim();
                    profile.Source = "CodexLink";
                    profile.SourceId = name.Trim();
                    profile.EndpointUrl = endpointUrl.Trim();
                    profile.Model = DefaultModel;
                    profile.ReasoningEffort = DefaultReasoningEffort;
                    profile.ApiKey = key.Trim();
                    // An existing profile with the same id is replaced at its current position in
                    // the list; otherwise the profile is appended.
                    Upsert(profile);
                }

                SaveState();
            }
        }

        // Makes the saved API list exactly match the given tokens. The active
        // selection is kept only when that token still exists. This does not
        // apply Codex settings.
        public void ReplaceWithManagedProfiles(List<Dictionary<string, object>> tokens, string endpointUrl)
        {
            if (tokens == null || tokens.Count == 0)
            {
                throw new InvalidOperationException("没有可保存的 API 令牌。");
            }
            ValidateEndpoint(endpointUrl);

            lock (_gate)
            {
                // Built in a separate list so that _state stays untouched when every token is
                // rejected and the exception below is thrown.
                var replacement = new List<TokenProfileRecord>();
                foreach (Dictionary<string, object> token in tokens)
                {
                    var profile = CreateManagedProfile(token, endpointUrl);
                    if (profile != null)
                    {
                        replacement.Add(profile);
                    }
                }
                if (replacement.Count == 0)
                {
                    throw new InvalidOperationException("没有可保存的 API 令牌。");
                }

                string previousId = _state.CurrentProfileId;
                _state.Profiles = replacement;
                // In official mode no API profile is current; the first replacement becomes the
                // last API profile, so leaving official mode later switches to it.
                if (_state.OfficialMode)
                {
                    _state.CurrentProfileId = "";
                    _state.LastApiProfileId = replacement[0].Id;
                }
                else
                {
                    // Looks for the previously current id among the replacements. When it is gone,
                    // for example because that token was not in the new list, the first
                    // replacement is selected.
                    TokenProfileRecord selected = null;
                    foreach (TokenProfileRecord profile in replacement)
                    {
                        if (string.Equals(profile.Id, previousId, StringComparison.Ordinal))
                        {
                            selected = profile;
                        }
                    }
                    if (selected == null)
                    {
                        selected = replacement[0];
                    }

                    _state.CurrentProfileId = selected.Id;
                    _state.LastApiProfileId = selected.Id;
                }
                SaveState();
            }
        }

        /// <summary>
        /// The profile is looked up under the lock, model ids are fetched with the lock released,
        /// beforeApply runs, and then files and state are written under the lock again. If the
        /// fetch or the callback throws, no file and no state changes.
        /// </summary>
        public async Task SelectProfileAsync(string profileId, Func<Task> beforeApply = null)
        {
            TokenProfileRecord profile;
            lock (_gate)
            {
                profile = FindProfile(profileId);
                if (profile == null)
                {
                    throw new InvalidOperationException("目标令牌不存在，请重新导入。");
                }
            }

            // DiscoverApiModelsAsync validates the stored endpoint again, so a profile whose
            // endpoint fails the check throws here, before any file is touched.
            string[] models = await DiscoverApiModelsAsync(profile).ConfigureAwait(false);
            if (beforeApply != null)
            {
                await beforeApply().ConfigureAwait(false);
            }
            lock (_gate)
            {
                // Files are written before state is changed, so if ApplyApiProfile throws, the
                // previous selection stays in memory and nothing is saved.
                ApplyApiProfile(profile, models);
                _state.CurrentProfileId = profile.Id;
                _state.LastApiProfileId = profile.Id;
                _state.OfficialMode = false;
                // A valid profile is now active, so the flag that makes
                // EnsureCurrentConfigurationAsync throw is cleared.
                _state.RetiredProfileNeedsReplacement = false;
                SaveState();
            }
        }

        public async Task SetOfficialModeAsync(bool enabled, Func<Task> beforeApply = null)
        {
            // Disabling official mode is delegated entirely to SelectProfileAsync, which fetches
            // the models and runs the callback itself.
            if (!enabled)
            {
                // Leaving official mode switches back to the last used API
                // profile, or the first saved one.
                TokenProfileRecord api;
                lock (_gate)
                {
                    // Only the id is passed on; SelectProfileAsync looks the profile up again
                    // under its own lock.
                    api = ResolveLastApiProfile();
                }
                if (api == null)
                {
                    throw new InvalidOperationException("当前没有可用 API，请先导入并选择令牌。");
                }
                await SelectProfileAsync(api.Id, beforeApply).ConfigureAwait(false);
                return;
            }

            if (beforeApply != null)
            {
                await beforeApply().ConfigureAwait(false);
            }
            lock (_gate)
            {
                // Capturing first stores any login written since the last check.
                // ApplyOfficialProfile(true) keeps that live login, or restores the saved copy.
                // With no login anywhere, official mode is still set and auth.json is deleted.
                CaptureOfficialAuthFromLive(false);
                ApplyOfficialProfile(true);
                _state.OfficialMode = true;
                _state.CurrentProfileId = "";
                _state.RetiredProfileNeedsReplacement = false;
                SaveState();
            }
        }

        // Writes the active mode back into the Codex home without changing
        // the selected profile.
        public async Task EnsureCurrentConfigurationAsync(Func<Task> beforeApply = null)
        {
            TokenProfileRecord api;
            bool officialMode;
            lock (_gate)
            {
                officialMode = _state.OfficialMode;
                // Official mode leaves api null. In API mode a missing current profile throws only
                // while the retired flag is set; without the flag it falls through to the
                // defaults-only branch below.
                api = officialMode ? null : FindProfile(_state.CurrentProfileId);
                if (!officialMode && api == null && _state.RetiredProfileNeedsReplacement)
                {
                    throw new InvalidOperationException("原福利线路已移除，请先导入并选择 API，或切换官方登录。");
                }
            }
            // Stays null in the official and no-profile cases; only ApplyApiProfile reads it.
            string[] models = null;
            if (api != null)
            {
                models = await DiscoverApiModelsAsync(api).ConfigureAwait(false);
            }

            if (beforeApply != null)
            {
                await beforeApply().ConfigureAwait(false);
            }

            lock (_gate)
            {
                if (officialMode)
                {
                    // No saved login is restored here: a live official login is kept, and any
                    // other auth.json is deleted.
                    ApplyOfficialProfile(false);
                }
                else if (api != null)
                {
                    ApplyApiProfile(api, models);
                }
                else
                {
                    // No saved profile is selected: only the default model and
                    // reasoning effort are normalized.
                    string path = Path.Combine(_codexHome, "config.toml");
                    // Runs even when config.toml is absent, so the file is created holding only
                    // the model and reasoning effort keys.
                    string config = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
                    AtomicWriteBytes(path, new UTF8Encoding(false).GetBytes(ApplyModelDefaults(config)));
                }
            }
        }

        /// <summary>
        /// The endpoint comes from the stored profile, so it is checked again here before the key
        /// is sent in the model request.
        /// </summary>
        private static Task<string[]> DiscoverApiModelsAsync(TokenProfileRecord profile)
        {
            ValidateEndpoint(profile.EndpointUrl);
            return CodexModelCatalog.FetchModelIdsAsync(profile.EndpointUrl, profile.ApiKey);
        }

        private void ApplyApiProfile(TokenProfileRecord profile, string[] models)
        {
            // Captures a live official login before auth.json is overwritten with API-key auth, so
            // official mode can restore it later.
            CaptureOfficialAuthFromLive(false);
            Directory.CreateDirectory(_codexHome);

            string authPath = Path.Combine(_codexHome, "auth.json");
            string configPath = Path.Combine(_codexHome, "config.toml");
            // The old bytes are kept for rollback; null means the file did not exist, and a
            // rollback then deletes the file.
            byte[] oldAuth = File.Exists(authPath) ? File.ReadAllBytes(authPath) : null;
            byte[] oldConfig = File.Exists(configPath) ? File.ReadAllBytes(configPath) : null;
            string config = oldConfig == null ? "" : Encoding.UTF8.GetString(oldConfig);
            // Drops stray top-level base_url and wire_api keys and a "default" service tier before
            // the provider keys are written.
            config = NormalizeProviderConfiguration(config);

            // Receives the fetched ids, the model and effort currently in config.toml, and the two
            // defaults; its DefaultModel, ReasoningEffort and Json results drive the writes below.
            CodexModelCatalog catalog = CodexModelCatalog.Create(
                models,
                _codexHome,
                ReadTopLevelTomlString(config, "model"),
                DefaultModel,
                ReadTopLevelTomlString(config, "model_reasoning_effort"),
                DefaultReasoningEffort);
            // A full path is used so config.toml holds an absolute path to the catalog file.
            string catalogPath = Path.GetFullPath(Path.Combine(
                _codexHome, "ailink-pro-api-models.json"));

            config = UpsertTopLevelString(config, "model_provider", "custom");
            // The fetched model list is written to a catalog file and Codex is
            // pointed at it through the top-level config key.
            config = UpsertTopLevelString(config, "model_catalog_json", catalogPath);
            config = UpsertTopLevelString(config, "model", catalog.DefaultModel);
            // An empty effort from the catalog removes the key rather than writing an empty
            // string.
            config = string.IsNullOrEmpty(catalog.ReasoningEffort)
                ? RemoveTopLevel(config, "model_reasoning_effort")
                : UpsertTopLevelString(config, "model_reasoning_effort", catalog.ReasoningEffort);
            config = UpsertTopLevelRaw(config, "disable_response_storage", "true");

            string block = "[model_providers.custom]\n" +
                "name = \"" + EscapeToml(profile.Name) + "\"\n" +
                "base_url = \"" + EscapeToml(profile.EndpointUrl.TrimEnd('/')) + "\"\n" +
                "wire_api = \"responses\"\n" +
                "requires_openai_auth = true\n" +
                "experimental_bearer_token = \"" + EscapeToml(profile.ApiKey) + "\"";
            // ReplaceTable takes lines, so the block is split on "\n"; any existing table of this
            // name is removed and the new one is appended at the end of the file.
            config = ReplaceTable(config, "model_providers.custom", block.Split('\n'));

            var auth = new Dictionary<string, object>();
            auth["auth_mode"] = "apikey";
            auth["OPENAI_API_KEY"] = profile.ApiKey;
            // auth.json becomes {"auth_mode":"apikey","OPENAI_API_KEY":key}, which replaces any
            // official login; that login was captured at the start of this method.
            byte[] authBytes = new UTF8Encoding(false).GetBytes(_json.Serialize(auth));
            byte[] oldCatalog = File.Exists(catalogPath) ? File.ReadAllBytes(catalogPath) : null;
            // The catalog is written first and on its own. ApplyPair rolls back auth.json and
            // config.toml itself, while this catch restores the old catalog, or deletes it if
            // there was none, and rethrows.
            AtomicWriteBytes(catalogPath, new UTF8Encoding(false).GetBytes(catalog.Json));
            try
            {
                ApplyPair(authPath, authBytes, oldAuth, configPath,
                    new UTF8Encoding(false).GetBytes(config), oldConfig);
            }
            catch
            {
                RestoreFile(catalogPath, oldCatalog);
                throw;
            }
        }

        private void ApplyOfficialProfile(bool restoreSavedLogin)
        {
            string authPath = Path.Combine(_codexHome, "auth.json");
            string configPath = Path.Combine(_codexHome, "config.toml");
            byte[] oldAuth = File.Exists(authPath) ? File.ReadAllBytes(authPath) : null;
            byte[] oldConfig = File.Exists(configPath) ? File.ReadAllBytes(configPath) : null;
            string config = oldConfig == null ? "" : Encoding.UTF8.GetString(oldConfig);
            config = NormalizeProviderConfiguration(config);

            // Points Codex at its own provider and strips the API routing pieces: the catalog key,
            // any top-level bearer token and the custom provider table.
            config = UpsertTopLevelString(config, "model_provider", "openai");
            config = RemoveTopLevel(config, "model_catalog_json");
            // API routing must not leak a stale third-party default after login.
            config = ApplyModelDefaults(config);
            config = RemoveTopLevel(config, "experimental_bearer_token");
            config = RemoveTable(config, "model_providers.custom");

            // The live auth.json is kept only when it is itself an official login; an API-key
            // auth.json falls through to the saved-login branch.
            byte[] liveOfficialAuth = IsOfficialAuth(oldAuth) ? oldAuth : null;

            // A live official login is kept; otherwise the saved session is
            // restored when requested, else auth.json is removed.
            byte[] authBytes;
            if (liveOfficialAuth != null)
            {
                authBytes = liveOfficialAuth;
            }
            else if (restoreSavedLogin && !string.IsNullOrWhiteSpace(_state.OfficialAuthBase64))
            {
                byte[] vaultAuth;
                try
                {
                    // A saved value that is not valid base64, or that decodes to something other
                    // than an official login, leaves authBytes null.
                    vaultAuth = Convert.FromBase64String(_state.OfficialAuthBase64);
                }
                catch (FormatException)
                {
                    vaultAuth = null;
                }
                authBytes = IsOfficialAuth(vaultAuth) ? vaultAuth : null;
            }
            else
            {
                authBytes = null;
            }
            // A null authBytes makes ApplyPair delete auth.json instead of writing it.
            ApplyPair(authPath, authBytes, oldAuth, configPath,
                new UTF8Encoding(false).GetBytes(config), oldConfig);
        }

        /// <summary>
        /// Overwrites any model or reasoning effort already present at top level; other keys are
        /// left alone.
        /// </summary>
        private static string ApplyModelDefaults(string config)
        {
            config = UpsertTopLevelString(config, "model", DefaultModel);
            return UpsertTopLevelString(config, "model_reasoning_effort", DefaultReasoningEffort);
        }

        /// <summary>
        /// Null, empty, unparsable or non-object JSON all return false instead of throwing.
        /// </summary>
        private bool IsOfficialAuth(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }
            try
            {
                var data = _json.DeserializeObject(Encoding.UTF8.GetString(bytes))
                    as Dictionary<string, object>;
                return HasOfficialLogin(data);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the raw file bytes rather than re-serialized JSON, so a later restore reproduces
        /// auth.json exactly. Every call shown passes forceMode as false. Returns true only when
        /// the stored copy changed; a missing, unreadable or non-official file returns false and
        /// leaves the stored copy as it was.
        /// </summary>
        private bool CaptureOfficialAuthFromLive(bool forceMode)
        {
            string path = Path.Combine(_codexHome, "auth.json");
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] bytes;
            Dictionary<string, object> data;
            try
            {
                bytes = File.ReadAllBytes(path);
                data = _json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>;
            }
            catch
            {
                return false;
            }

            if (!HasOfficialLogin(data))
            {
                return false;
            }

            string encoded = Convert.ToBase64String(bytes);
            // Comparing base64 strings ordinally is the same as comparing the underlying bytes.
            bool tokenChanged = !string.Equals(encoded, _state.OfficialAuthBase64, StringComparison.Ordinal);
            _state.OfficialAuthBase64 = encoded;
            if (forceMode)
            {
                _state.OfficialMode = true;
            }
            return tokenChanged;
        }

        private string ReadCurrentModelProvider()
        {
            string path = Path.Combine(_codexHome, "config.toml");
            if (!File.Exists(path))
            {
                return "";
            }
            try
            {
                // Read or parse failures yield "", which Initialize treats as no provider
                // configured.
                return ReadTopLevelTomlString(File.ReadAllText(path, Encoding.UTF8), "model_provider");
            }
            catch
            {
                return "";
            }
        }

        private static bool HasOfficialLogin(Dictionary<string, object> auth)
        {
            if (auth == null)
            {
                return false;
            }
            // Official when auth_mode is "chatgpt" in any case, or when "tokens" is a non-empty
            // object. For example, {"auth_mode":"apikey","tokens":{}} gives false, while
            // {"tokens":{"a":1}} gives true.
            string mode = GetString(auth, "auth_mode");
            if (string.Equals(mode, "chatgpt", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            object tokens;
            return auth.TryGetValue("tokens", out tokens) &&
                tokens is Dictionary<string, object> map &&
                map.Count > 0;
        }

        // -------------------------------------------------------- vault

        private void Upsert(TokenProfileRecord profile)
        {
            // Matches ids ordinally; the first match is replaced in place, and with no match the
            // profile is appended.
            for (int i = 0; i < _state.Profiles.Count; i++)
            {
                if (string.Equals(_state.Profiles[i].Id, profile.Id, StringComparison.Ordinal))
                {
                    _state.Profiles[i] = profile;
                    return;
                }
            }
            _state.Profiles.Add(profile);
        }

        /// <summary>
        /// Builds the same record as the inline loop in UpsertManagedProfiles and returns null for
        /// entries that should be skipped.
        /// </summary>
        private TokenProfileRecord CreateManagedProfile(Dictionary<string, object> token, string endpointUrl)
        {
            string name = GetString(token, "name");
            string key = GetString(token, "key");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key) || IsRetiredManagedName(name))
            {
                return null;
            }

            var profile = new TokenProfileRecord();
            profile.Id = StableId("account", name);
            profile.Name = name.Trim();
            profile.Source = "CodexLink";
            profile.SourceId = name.Trim();
            profile.EndpointUrl = endpointUrl.Trim();
            profile.Model = DefaultModel;
            profile.ReasoningEffort = DefaultReasoningEffort;
            profile.ApiKey = key.Trim();
            return profile;
        }

        private static bool IsRetiredManagedName(string name)
        {
            // Both substrings must be present, and only the "GPT" check ignores case: "gpt-福利-1"
            // is retired, while a name containing only "福利" is not.
            return !string.IsNullOrWhiteSpace(name) &&
                name.IndexOf("福利", StringComparison.Ordinal) >= 0 &&
                name.IndexOf("GPT", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only CodexLink profiles are checked, by both Name and SourceId. Returns true when at
        /// least one profile was removed, after moving the current and last API ids off the removed
        /// profiles.
        /// </summary>
        private bool RemoveRetiredManagedProfiles()
        {
            var removed = new HashSet<string>(StringComparer.Ordinal);
            _state.Profiles.RemoveAll(delegate(TokenProfileRecord profile) {
                bool retired = string.Equals(profile.Source, "CodexLink", StringComparison.OrdinalIgnoreCase) &&
                    (IsRetiredManagedName(profile.Name) || IsRetiredManagedName(profile.SourceId));
                if (retired)
                {
                    removed.Add(profile.Id);
                }
                return retired;
            });
            if (removed.Count == 0)
            {
                return false;
            }

            // The preferred fallback is the CodexLink profile named "GPT-PLUS-1", then the first
            // remaining profile, and otherwise none.
            TokenProfileRecord fallback = _state.Profiles.Find(delegate(TokenProfileRecord profile) {
                return string.Equals(profile.Source, "CodexLink", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(profile.Name, "GPT-PLUS-1", StringComparison.OrdinalIgnoreCase);
            });
            if (fallback == null && _state.Profiles.Count > 0)
            {
                fallback = _state.Profiles[0];
            }
            string fallbackId = fallback == null ? "" : fallback.Id;
            // If the current profile was removed outside official mode, it moves to the fallback,
            // or to "" with the flag set when nothing is left, which makes
            // EnsureCurrentConfigurationAsync throw. In official mode the current id becomes ""
            // and the flag is cleared.
            if (removed.Contains(_state.CurrentProfileId))
            {
                _state.RetiredProfileNeedsReplacement = !_state.OfficialMode && fallback == null;
                _state.CurrentProfileId = _state.OfficialMode ? "" : fallbackId;
            }
            if (removed.Contains(_state.LastApiProfileId))
            {
                _state.LastApiProfileId = fallbackId;
            }
            return true;
        }

        /// <summary>
        /// Unlike the retired cleanup, no fallback is chosen: the affected ids are simply cleared
        /// and the retired flag is left alone.
        /// </summary>
        private void RemoveLegacyAutomaticCcSwitchProfiles()
        {
            var removed = new HashSet<string>(StringComparer.Ordinal);
            _state.Profiles.RemoveAll(delegate(TokenProfileRecord profile) {
                bool automatic = string.Equals(profile.Source, "CC Switch", StringComparison.OrdinalIgnoreCase);
                if (automatic)
                {
                    removed.Add(profile.Id);
                }
                return automatic;
            });
            if (removed.Contains(_state.CurrentProfileId))
            {
                _state.CurrentProfileId = "";
            }
            if (removed.Contains(_state.LastApiProfileId))
            {
                _state.LastApiProfileId = "";
            }
        }

        private static bool IsOfficialProvider(string provider)
        {
            // Case-insensitive; null or empty gives false.
            return string.Equals(provider, "openai-chatgpt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(provider, "openai", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal match; returns the first profile with that id, or null.
        /// </summary>
        private TokenProfileRecord FindProfile(string id)
        {
            foreach (TokenProfileRecord profile in _state.Profiles)
            {
                if (string.Equals(profile.Id, id, StringComparison.Ordinal))
                {
                    return profile;
                }
            }
            return null;
        }

        /// <summary>
        /// The remembered last API profile wins. Otherwise the first profile in stored order is
        /// used, which is not the sorted order GetView returns, and null when the vault is empty.
        /// </summary>
        private TokenProfileRecord ResolveLastApiProfile()
        {
            TokenProfileRecord remembered = FindProfile(_state.LastApiProfileId);
            if (remembered != null)
            {
                return remembered;
            }
            if (_state.Profiles.Count > 0)
            {
                return _state.Profiles[0];
            }
            return null;
        }

        /// <summary>
        /// Any unreadable, undecryptable, or malformed vault yields an empty state rather than an
        /// error; the file is first copied to ".unreadable" (once), so the next save does not lose
        /// its saved profiles.
        /// </summary>
        private TokenVaultState LoadState()
        {
            // A missing vault simply gives a fresh state, with no backup made.
            if (!File.Exists(_vaultPath))
            {
                return new TokenVaultState();
            }
            try
            {
                string protectedText = File.ReadAllText(_vaultPath, Encoding.UTF8);
                string json = DpapiStore.Unprotect(protectedText);
                TokenVaultState state = _json.Deserialize<TokenVaultState>(json);
                // A null result gives an empty state, and a null Profiles list is replaced so
                // callers can always iterate it.
                if (state == null)
                {
                    return new TokenVaultState();
                }
                if (state.Profiles == null)
                {
                    state.Profiles = new List<TokenProfileRecord>();
                }
                return state;
            }
            catch
            {
                // The copy does not overwrite, so an existing .unreadable backup is kept and copy
                // errors are ignored; the next SaveState then overwrites the vault with the empty
                // state.
                try { File.Copy(_vaultPath, _vaultPath + ".unreadable", false); } catch { }
                return new TokenVaultState();
            }
        }

        /// <summary>
        /// The whole state is serialized, protected with DPAPI and written atomically; the vault
        /// directory is created first.
        /// </summary>
        private void SaveState()
        {
            string directory = Path.GetDirectoryName(_vaultPath);
            Directory.CreateDirectory(directory);
            string protectedText = DpapiStore.Protect(_json.Serialize(_state));
            AtomicWriteBytes(_vaultPath, new UTF8Encoding(false).GetBytes(protectedText));
        }

        // --------------------------------------------------- file helpers

        private static void ApplyPair(string firstPath, byte[] first, byte[] oldFirst,
            string secondPath, byte[] second, byte[] oldSecond)
        {
            // The first file is written or deleted before the second. If the second write fails,
            // both are restored to their old bytes and the error is rethrown; if the first step
            // fails, the second file has not been touched yet.
            WriteOrDelete(firstPath, first);
            try
            {
                AtomicWriteBytes(secondPath, second);
            }
            catch
            {
                RestoreFile(firstPath, oldFirst);
                RestoreFile(secondPath, oldSecond);
                throw;
            }
        }

        /// <summary>
        /// Null means the file should not exist, matching how callers record an absent file as null
        /// old bytes.
        /// </summary>
        private static void WriteOrDelete(string path, byte[] bytes)
        {
            if (bytes == null)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            AtomicWriteBytes(path, bytes);
        }

        /// <summary>
        /// Deleting is best-effort and ignores errors, but restoring bytes goes through
        /// AtomicWriteBytes and can throw.
        /// </summary>
        private static void RestoreFile(string path, byte[] bytes)
        {
            if (bytes == null)
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
            else
            {
                AtomicWriteBytes(path, bytes);
            }
        }

        // Temporary file stays in the destination directory so Replace() /
        // Move() stays atomic (same volume).
        private static void AtomicWriteBytes(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // A dot-prefixed name with a fresh GUID, such as ".auth.json.codexlink-<32 hex
            // digits>.tmp", so concurrent writes never share a temp file.
            string temp = Path.Combine(directory, "." + Path.GetFileName(path) +
                ".codexlink-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temp, bytes ?? new byte[0]);
            try
            {
                if (File.Exists(path))
                {
                    // Replace is called with no backup file and with metadata errors ignored; a
                    // path that does not exist yet is created with Move instead.
                    File.Replace(temp, path, null, true);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone; this only removes a
                // leftover after a failure, ignoring any delete error.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        // --------------------------------------------------- toml helpers

        private static string UpsertTopLevelString(string config, string key, string value)
        {
            // The value is quoted and escaped as a TOML basic string before it is written.
            return UpsertTopLevelRaw(config, key, "\"" + EscapeToml(value) + "\"");
        }

        /// <summary>
        /// The key must be followed by optional spaces and "=", so "model" does not match
        /// "model_provider". The first top-level match is replaced and later duplicates are
        /// dropped. With no match, the key goes just before the first table, or at the start when
        /// there are no tables. For example, "a = 1\n[t]" with model v gives "a = 1\nmodel =
        /// \"v\"\n[t]\n".
        /// </summary>
        private static string UpsertTopLevelRaw(string config, string key, string value)
        {
            var lines = Lines(config);
            var output = new List<string>();
            bool inserted = false;
            bool tableStarted = false;
            foreach (string line in lines)
            {
                if (IsTable(line))
                {
                    if (!inserted)
                    {
                        output.Add(key + " = " + value);
                        inserted = true;
                    }
                    tableStarted = true;
                }
                if (!tableStarted && Regex.IsMatch(line, @"^\s*" + Regex.Escape(key) + @"\s*="))
                {
                    if (!inserted)
                    {
                        output.Add(key + " = " + value);
                        inserted = true;
                    }
                    continue;
                }
                output.Add(line);
            }
            if (!inserted)
            {
                output.Insert(0, key + " = " + value);
            }
            return Join(output);
        }

        /// <summary>
        /// Drops every matching top-level line; keys of the same name inside tables are kept.
        /// </summary>
        private static string RemoveTopLevel(string config, string key)
        {
            var output = new List<string>();
            bool tableStarted = false;
            foreach (string line in Lines(config))
            {
                if (IsTable(line))
                {
                    tableStarted = true;
                }
                if (!tableStarted && Regex.IsMatch(line, @"^\s*" + Regex.Escape(key) + @"\s*="))
                {
                    continue;
                }
                output.Add(line);
            }
            return Join(output);
        }

        // Drops stale top-level base_url / wire_api keys and a service_tier
        // of "default"; any other service tier is kept.
        private static string NormalizeProviderConfiguration(string config)
        {
            config = RemoveTopLevel(config, "base_url");
            config = RemoveTopLevel(config, "wire_api");
            string tier = ReadTopLevelTomlString(config, "service_tier");
            if (string.Equals(tier, "default", StringComparison.OrdinalIgnoreCase))
            {
                config = RemoveTopLevel(config, "service_tier");
            }
            return config;
        }

        /// <summary>
        /// Drops the header whose trimmed name matches exactly, together with the lines up to the
        /// next header; a subtable such as [model_providers.custom.x] has a different name and ends
        /// the skip. The replacement is then appended at the end.
        /// </summary>
        private static string ReplaceTable(string config, string table, string[] replacement)
        {
            var output = new List<string>();
            bool skipping = false;
            foreach (string line in Lines(config))
            {
                Match match = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(?:#.*)?$");
                if (match.Success)
                {
                    string name = match.Groups[1].Value.Trim();
                    if (string.Equals(name, table, StringComparison.Ordinal))
                    {
                        skipping = true;
                        continue;
                    }
                    if (skipping)
                    {
                        skipping = false;
                    }
                }
                if (!skipping)
                {
                    output.Add(line);
                }
            }

            // Trailing blank lines are trimmed and exactly one blank separator is added, unless
            // the rest of the file is empty.
            while (output.Count > 0 && string.IsNullOrWhiteSpace(output[output.Count - 1]))
            {
                output.RemoveAt(output.Count - 1);
            }
            if (output.Count > 0)
            {
                output.Add("");
            }
            output.AddRange(replacement);
            return Join(output);
        }

        private static string RemoveTable(string config, string table)
        {
            var output = new List<string>();
            bool skipping = false;
            foreach (string line in Lines(config))
            {
                Match match = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(?:#.*)?$");
                if (match.Success)
                {
                    string name = match.Groups[1].Value.Trim();
                    if (string.Equals(name, table, StringComparison.Ordinal))
                    {
                        skipping = true;
                        continue;
                    }
                    if (skipping)
                    {
                        skipping = false;
                    }
                }
                if (!skipping)
                {
                    output.Add(line);
                }
            }

            // Collapses any run of trailing blank lines down to a single one after the table is
            // removed.
            while (output.Count > 1 &&
                string.IsNullOrWhiteSpace(output[output.Count - 1]) &&
                string.IsNullOrWhiteSpace(output[output.Count - 2]))
            {
                output.RemoveAt(output.Count - 1);
            }
            return Join(output);
        }

        private static List<string> Lines(string text)
        {
            // CRLF and lone CR both become LF before splitting; null text gives a single empty
            // line.
            return new List<string>((text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
        }

        private static string Join(List<string> lines)
        {
            // The result always ends with exactly one "\n": for example, ["a", "", ""] becomes
            // "a\n".
            return string.Join("\n", lines.ToArray()).TrimEnd('\n') + "\n";
        }

        private static bool IsTable(string line)
        {
            // Any line whose first non-space character is "[" and that contains a later "]"
            // counts, including array-of-tables headers such as "[[x]]".
            return Regex.IsMatch(line ?? "", @"^\s*\[[^\]]+\]");
        }

        private static string ReadTopLevelTomlString(string text, string key)
        {
            foreach (string line in Lines(text))
            {
                if (IsTable(line))
                {
                    break;
                }
                // Only quoted values are read, in single or double quotes, and the value cannot
                // contain a quote character; escapes are not decoded. For example, model = "x" #
                // note gives "x", and an unquoted value gives "".
                Match match = Regex.Match(line, @"^\s*" + Regex.Escape(key) + @"\s*=\s*[""']([^""']*)[""']");
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
            return "";
        }

        // -------------------------------------------------------- utilities

        private static void ValidateEndpoint(string endpoint)
        {
            if (!IsDirectEndpoint(endpoint))
            {
                throw new InvalidOperationException("API 请求地址无效或需要本地路由。");
            }
        }

        private static bool IsDirectEndpoint(string endpoint)
        {
            Uri uri;
            if (!Uri.TryCreate((endpoint ?? "").Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            string host = (uri.DnsSafeHost ?? "").Trim().ToLowerInvariant();
            return host != "localhost" && host != "127.0.0.1" && host != "::1";
        }

        private static string StableId(string source, string value)
        {
            // The source and the trimmed value are joined with "|" and lower-cased, so names
            // differing only in case or surrounding spaces get the same id.
            byte[] bytes = Encoding.UTF8.GetBytes((source + "|" + (value ?? "").Trim()).ToLowerInvariant());
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(bytes);
            }
            var builder = new StringBuilder("profile-");
            // Only the first 12 hash bytes are kept, giving "profile-" followed by 24 lowercase
            // hex digits.
            for (int i = 0; i < 12; i++)
            {
                builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private Dictionary<string, object> DeserializeDictionary(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            try
            {
                return _json.DeserializeObject(value) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        private static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value))
            {
                return "";
            }
            // A missing key or null data gives ""; values that are not strings go through
            // Convert.ToString, which formats numbers with the current culture.
            return Convert.ToString(value) ?? "";
        }

        private static string EscapeToml(string value)
        {
            var builder = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\r': builder.Append("\\r"); break;
                    default:
                        if (c < 0x20 || c == 0x7f)
                        {
                            builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
