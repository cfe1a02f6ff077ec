using System.Collections.Concurrent;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams;

namespace Aldavo.Labs.Beehive.GroundControl.Services;

/// <summary>
/// Tracks which agent instances are connected to this process. The map is static, so it is shared
/// across the transient instances and holds only connections made here.
/// </summary>
public class BeehivePool
{
    private readonly ApiaryContext _apiaryContext;

    private readonly BeehivesRepository _beehivesRepository;
    private readonly BeehiveInstancesRepository _beehiveInstancesRepository;
    public BeehivePool(BeehivesRepository beehivesRepository,
        BeehiveInstancesRepository beehiveInstancesRepository,
        ApiaryContext apiaryContext)
    {
        _beehivesRepository = beehivesRepository;
        _beehiveInstancesRepository = beehiveInstancesRepository;
        _apiaryContext = apiaryContext;
    }

    /// <summary>
    /// Marks the instance as running and sends the connected card only the first time the instance
    /// joins its assembly set.
    /// </summary>
    public async Task<BeehiveInstance> RegisterBeehiveConnectedAsync(string assembly, string connectionId)
    {
        var beehive = await _beehivesRepository.GetByAssemblyAsync(assembly);
        var instance = await _beehiveInstancesRepository.GetOrCreateAsync(bi => bi.ConnectionId == connectionId,
            bi =>
            {
                bi.Assembly = assembly;
                bi.ConnectionId = connectionId;
            });
        await _beehiveInstancesRepository.UpdateStateAsync(instance, BeehiveInstanceState.Running);
        await _beehiveInstancesRepository.UpdateHeartBeatAsync(instance);
        await _beehivesRepository.UpdateOneAsync(beehive, 
            b => b.LastConnectionAt = DateTime.UtcNow);
        
        // Add returns false when the set already holds the instance, so a repeat registration
        // sends no second card.
        if (AddBeehiveConnection(instance))
        {
            await MicrosoftTeamsConnector.SendBeehiveConnectedToHubCardAsync(beehive);
        }
        return instance;
    }

    public async Task RegisterBeehiveDisconnectedAsync(string connectionId)
    {
        // Removal comes first, so a disconnect for an unknown or already removed connection leaves
        // the database untouched.
        var instance = RemoveBeehiveConnection(connectionId);
        if (instance is null)
        {
            // Do nothing if the connection is not a beehive or if the instance didn't connect from this instance of ground control
            return;
        }

        await _beehiveInstancesRepository.UpdateStateAsync(instance, BeehiveInstanceState.Disconnected);
        var beehive = await _beehivesRepository.GetOneAsync(b => b.Assembly == instance.Assembly);
        if (beehive is null)
        {
            return;
        }

        // The 30000 ms delay lets a quick reconnect repopulate the set, so the no-instance card is
        // skipped; the task is not awaited.
        await MicrosoftTeamsConnector.SendBeehiveDisconnectedFromHubCardAsync(beehive);
        // Check after a few seconds to ensure it can't be reconnected before generating a warning
        _ = Task.Delay(30000).ContinueWith(_ => 
            NotifyNoRunningBeehiveForAssemblyAsync(instance.Assembly));
    }

    public async Task RefreshConnectedInstancesAsync()
    {
        // Running rows whose connection is absent from this process's map are marked disconnected.
        await _beehiveInstancesRepository.UpdateManyAsync(i => i.State == BeehiveInstanceState.Running,
            i => i.State = IsConnected(i.ConnectionId)
                ? BeehiveInstanceState.Running
                : BeehiveInstanceState.Disconnected);
        // Tasks are removed for every disconnected instance, including ones marked in the previous
        // step; both steps save together.
        _apiaryContext.BeehiveInstanceTasks.RemoveRange(_apiaryContext.BeehiveInstanceTasks
            .Where(t => t.BeehiveInstance.State == BeehiveInstanceState.Disconnected));
        await _apiaryContext.SaveChangesAsync();
    }
    
    /// <summary>
    /// Database filter first, then the in-memory connection check, because IsConnected cannot be
    /// translated to a query.
    /// </summary>
    public async Task<IEnumerable<BeehiveInstance>> GetConnectedForTaskAsync(string assembly, string source)
        => (await _beehiveInstancesRepository.GetManyAsync(i => i.Assembly == assembly
            && i.Tasks.Any(t => t.Source == source))).Where(i => IsConnected(i.ConnectionId));

    /// <summary>
    /// Keyed by assembly name. HashSet is not thread-safe, so every read and change of the sets
    /// runs under a lock on the map.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<BeehiveInstance>> ConnectedBeehives = new();

    private static T Locked<T>(Func<T> action)
    {
        lock (ConnectedBeehives)
        {
            return action();
        }
    }

    private static async Task NotifyNoRunningBeehiveForAssemblyAsync(string assemblyName)
    {
        // The check and the removal share the lock, so a reconnect cannot land in between.
        lock (ConnectedBeehives)
        {
            // Check again there is still no connection; the lookup adds no key, so a check after the
            // removal finds none to remove.
            if (ConnectedBeehives.TryGetValue(assemblyName, out var connections) && connections.Any())
            {
                return;
            }
            // Only the caller that removes the key sends the card, so overlapping checks produce one
            // notice.
            if (!ConnectedBeehives.TryRemove(assemblyName, out _))
            {
                return;
            }
        }
        await MicrosoftTeamsConnector.SendNoBeehiveInstanceForAssemblyCardAsync(assemblyName);
    }

    public static IEnumerable<BeehiveInstance> GetConnectedInstances()
        => Locked(() => ConnectedBeehives.SelectMany(b => b.Value).ToList());

    public static IEnumerable<BeehiveInstance> GetConnectedInstances(string assembly)
        => Locked(() => GetConnectionsList(assembly).ToList());

    public static bool IsConnected(string connectionId)
        => Locked(() => ConnectedBeehives.Any(b => b.Value.Any(i => i.ConnectionId == connectionId)));
    
    private static BeehiveInstance? GetConnection(string connectionId)
        => Locked(() => ConnectedBeehives.SelectMany(d => d.Value)
            .FirstOrDefault(v => v.ConnectionId == connectionId));

    private static bool AddBeehiveConnection(BeehiveInstance instance)
        => Locked(() => GetConnectionsList(instance.Assembly).Add(instance));

    private static BeehiveInstance? RemoveBeehiveConnection(string connectionId)
    {
        var connection = GetConnection(connectionId);
        if (connection is null)
        {
            // Either the connection is not a beehive, or the instance didn't connect from this instance of ground control
            return null;
        }
        if (!RemoveBeehiveConnection(connection))
        {
            return null;
        }

        return connection;
    }

    private static bool RemoveBeehiveConnection(BeehiveInstance instance)
        => Locked(() => GetConnectionsList(instance.Assembly).Remove(instance));

    private static HashSet<BeehiveInstance> GetConnectionsList(string assemblyName)
        => ConnectedBeehives.GetOrAdd(assemblyName, _ => new HashSet<BeehiveInstance>());
}
