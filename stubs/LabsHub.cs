// Stand-in for the maker's SignalR hub library (Aldavo.Labs.AspNetCore.Hub), which is not published:
// a hub with a Serilog logger, and the mapping of a hub on a path.
using Microsoft.AspNetCore.Builder;
using ILogger = Serilog.ILogger;

namespace Aldavo.Labs.AspNetCore.Hub;

public abstract class LabsHub : Microsoft.AspNetCore.SignalR.Hub
{
    protected LabsHub(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }
}

public static class LabsHubExtensions
{
    public static void MapLabsHub<THub>(this WebApplication application, string pattern)
        where THub : LabsHub
        => application.MapHub<THub>(pattern);
}
