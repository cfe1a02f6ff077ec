namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class BeehiveInstanceMetric
{
    public long Id { get; set; }
    public string ConnectionId { get; set; } = default!;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Processor usage of the instance, in percent.</summary>
    public double CpuUsage { get; set; }
    /// <summary>Memory used by the instance, in bytes.</summary>
    public long MemoryUsage { get; set; }
}
