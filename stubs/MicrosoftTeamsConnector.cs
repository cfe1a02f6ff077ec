// Stand-in for the maker's Microsoft Teams notifier, which is not published: each card is written to
// the Serilog log (what happened, which assembly); Microsoft Teams is not reached.
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams;

public static class MicrosoftTeamsConnector
{
    public static Task SendBeehiveConnectedToHubCardAsync(ApiaryEntities.Entities.Beehive beehive)
        => SendCardAsync("A beehive instance of {Assembly} connected to ground control", beehive.Assembly);

    public static Task SendBeehiveDisconnectedFromHubCardAsync(ApiaryEntities.Entities.Beehive beehive)
        => SendCardAsync("A beehive instance of {Assembly} disconnected from ground control", beehive.Assembly);

    public static Task SendNoBeehiveInstanceForAssemblyCardAsync(string assembly)
        => SendCardAsync("No beehive instance of {Assembly} is connected to ground control", assembly);

    private static Task SendCardAsync(string card, string assembly)
    {
        Log.ForContext(typeof(MicrosoftTeamsConnector)).Information("Teams card: " + card, assembly);
        return Task.CompletedTask;
    }
}
