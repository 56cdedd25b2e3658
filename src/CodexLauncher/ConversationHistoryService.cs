using System;
using System.Collections.Generic;

namespace CodexLauncher
{
    internal sealed class ConversationHistoryService
    {
        public ConversationHistoryService(string codexHome, string version) { }
        public List<string> SnapshotThreadFiles(string threadId) { throw new NotImplementedException(); }
    }

    internal sealed class ConversationOperationLease : IDisposable
    {
        public void Dispose() { }
    }
}
