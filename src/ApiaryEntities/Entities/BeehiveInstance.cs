/*
 * Describes one connected process of an assembly, keyed by its connection id. It holds the
 * process's state, last heartbeat, the host facts it reports and the task sources it offers. The
 * queue manager matches those sources against an instructions' Source. Equality by connection id
 * lets two copies of the same connection count as one entry.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class BeehiveInstance
{
    public string ConnectionId { get; set; } = default!;
    public string Assembly { get; set; } = default!;
    public BeehiveInstanceState State { get; set; }
    public DateTime? LastHeartBeat { get; set; }

    public string? HostingMachineName { get; set; }
    public string? HostingOs { get; set; }
    public string? HostingOsArchitecture { get; set; }
    public long? HostingMachineTotalPhysicalMemory { get; set; }
    public string? HostingMachineNetFramework { get; set; }

    public List<BeehiveInstanceTask> Tasks { get; set; } = new();

    // One instance per connection: the connected sets compare instances by ConnectionId.
    public override bool Equals(object? obj) => obj is BeehiveInstance other && other.ConnectionId == ConnectionId;
    public override int GetHashCode() => ConnectionId.GetHashCode();
}
