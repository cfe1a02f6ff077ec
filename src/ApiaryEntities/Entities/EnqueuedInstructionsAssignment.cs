/*
 * One handing of a run to a connection; the latest AssignedAt is the current one.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class EnqueuedInstructionsAssignment
{
    public Guid Id { get; set; }
    public Guid EnqueuedInstructionsId { get; set; }
    public string ConnectionId { get; set; } = default!;
    public DateTime AssignedAt { get; set; }
}
