/*
 * Plain data containers with no behavior: a full profile record including its key and endpoint, a
 * reduced profile view and a vault view built from those fields, a pair of import counts, and the
 * vault state that lists records and tracks the current and last API profile ids.
 */
using System.Collections.Generic;

namespace ClaudeLauncher
{
    internal sealed class TokenProfileRecord
    {
        /// <summary>
        /// String fields start empty and list fields start as new empty lists, so a freshly
        /// constructed record has no null members.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Source = "";
        public string SourceId = "";
        public string EndpointUrl = "";
        public string Model = "";
        public List<string> Models = new List<string>();
        public List<string> OneMillionModels = new List<string>();
        public List<string> PreferOneMillionModels = new List<string>();
        public string ReasoningEffort = "";
        public string ApiKey = "";
    }

    /// <summary>
    /// Holds a subset of TokenProfileRecord's fields: it has no EndpointUrl, ApiKey, SourceId or
    /// ReasoningEffort, and it uses arrays where the record uses lists.
    /// </summary>
    internal sealed class TokenProfileView
    {
        public string id = "";
        public string name = "";
        public string source = "";
        public string model = "";
        public string[] models = new string[0];
        public string[] oneMillionModels = new string[0];
        public string[] preferOneMillionModels = new string[0];
    }

    internal sealed class TokenVaultView
    {
        public bool OfficialMode;
        public bool OfficialAvailable;
        public bool CcSwitchImportAvailable;
        public TokenProfileView[] Profiles = new TokenProfileView[0];
        public string CurrentId = "";
    }

    internal sealed class TokenImportSummary
    {
        public int Imported;
        public int Skipped;
    }

    internal sealed class TokenVaultState
    {
        public bool OfficialMode;
        public int SchemaVersion = 4;
        public List<TokenProfileRecord> Profiles = new List<TokenProfileRecord>();
        public string CurrentProfileId = "";
        public string LastApiProfileId = "";
        public string OfficialAuthBase64 = "";
        public bool MigrationCompleted = true;
        /// <summary>
        /// Set when the current API profile was retired with no other profile to fall back on.
        /// </summary>
        public bool RetiredProfileNeedsReplacement;
    }
}
