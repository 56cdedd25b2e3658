using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    /// <summary>
    /// Declares no members, so it holds no state and does no work of its own.
    /// </summary>
    internal sealed class CdpInjectorService
    {
    }
}
