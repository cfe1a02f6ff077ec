/*
 * Each method changes tracked entities of the ApiaryContext it was built with and saves before
 * returning, so other scopes read the change at once. An element goes from Enqueueing to Assigned
 * when a connection is chosen, and to Running when that connection accepts. Postponing sends it
 * back to Enqueueing one Frequency later. Reassigning keeps it Assigned under a new latest
 * assignment. Answers from instances load through GetAssignedAsync, so they act only on elements
 * that are currently Assigned.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Hub;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Aldavo.Labs.Beehive.GroundControl.Models;

namespace Aldavo.Labs.Beehive.GroundControl.Services;

/// <summary>
/// The run queue: enqueues instructions, hands due elements to connected instances offering their task,
/// and handles the instances' answers (accept, reassign, postpone).
/// </summary>
public class BeehiveQueueManager
{
    private readonly ApiaryContext _apiaryContext;
    private readonly BeehivePool _beehivePool;
    private readonly IHubContext<GroundControlHub> _hubContext;

    public BeehiveQueueManager(ApiaryContext apiaryContext, BeehivePool beehivePool, IHubContext<GroundControlHub> hubContext)
    {
        _apiaryContext = apiaryContext;
        _beehivePool = beehivePool;
        _hubContext = hubContext;
    }

    /// <summary>
    /// The plan picks the date and the manual and CLI flags, and its override parameters win over
    /// the instructions' own. EF Core generates the Guid key on add, so the returned element
    /// carries its Id.
    /// </summary>
    public async Task<EnqueuedInstructions> EnqueueAsync(EnqueueingPlan plan)
    {
        var queued = new EnqueuedInstructions
        {
            InstructionsId = plan.Instructions.Id,
            State = EnqueuedInstructionsState.Enqueueing,
            ExecutionDate = plan.GetNextExecutionDate(),
            ExecutionParams = plan.OverriddenExecutionParams ?? plan.Instructions.ExecutionParams,
            IsManualRun = plan.RunAsSoonAsPossible,
            IsCliReservedRun = plan.CliReservedRun
        };
        await _apiaryContext.EnqueuedInstructions.AddAsync(queued);
        await _apiaryContext.SaveChangesAsync();
        return queued;
    }

    /// <summary>
    /// Each Enqueueing element whose execution date has come goes to a connected instance offering its
    /// task; with no such instance it waits.
    /// </summary>
    public async Task DispatchAsync()
    {
        // Instructions are loaded with each element because choosing an instance needs their
        // Assembly and Source.
        var due = await _apiaryContext.EnqueuedInstructions.Include(q => q.Instructions)
            .Where(q => q.State == EnqueuedInstructionsState.Enqueueing && q.ExecutionDate <= DateTime.UtcNow)
            .ToListAsync();
        foreach (var queued in due)
        {
            // An element with no instance offering its task stays Enqueueing until a later
            // dispatch. With instances [A, B], A gets it and is told it could be reassigned.
            var instances = (await GetConnectedForTaskAsync(queued)).ToList();
            if (instances.Count > 0)
            {
                await AssignAsync(queued, instances[0].ConnectionId, instances.Count > 1);
            }
        }
    }

    /// <summary>
    /// Only the connection of the latest assignment can accept. For any other connection, or for an
    /// element that is not Assigned, nothing changes and nothing is reported. LastExecutionDate is
    /// what the next scheduled date is counted from.
    /// </summary>
    public async Task AcceptAssignmentAsync(Guid queuedElementId, string connectionId)
    {
        var queued = await GetAssignedAsync(queuedElementId);
        if (queued is null || GetCurrentAssignment(queued).ConnectionId != connectionId)
        {
            return;
        }
        queued.State = EnqueuedInstructionsState.Running;
        queued.Instructions.LastExecutionDate = DateTime.UtcNow;
        await _apiaryContext.SaveChangesAsync();
    }

    /// <summary>
    /// Hands an assigned element to another connected instance offering its task; with none, the
    /// current assignment stays and is returned. Null for an unknown or not assigned element.
    /// </summary>
    public async Task<EnqueuedInstructionsAssignment?> ReassignEnqueuedInstructionsAsync(Guid queuedElementId, string connectionId)
    {
        var queued = await GetAssignedAsync(queuedElementId);
        if (queued is null)
        {
            return null;
        }
        var instances = (await GetConnectedForTaskAsync(queued)).ToList();
        // The asker is the connection skipped. With instances [A, B] and A asking, B gets a new
        // assignment, flagged reassignable since the list held two.
        var other = instances.FirstOrDefault(i => i.ConnectionId != connectionId);
        return other is not null
            ? await AssignAsync(queued, other.ConnectionId, instances.Count > 1)
            : GetCurrentAssignment(queued);
    }

    /// <summary>
    /// The date moves from its own value, not from now. The assignment rows stay, so a later
    /// dispatch adds a newer current one.
    /// </summary>
    public async Task<bool> TryPostponeAssignmentAsync(Guid queuedElementId)
    {
        var queued = await GetAssignedAsync(queuedElementId);
        if (queued is null || !CouldBePostponed(queued))
        {
            return false;
        }
        queued.State = EnqueuedInstructionsState.Enqueueing;
        // An overdue element can stay due. For example, a run due 3 h ago with a 1 h frequency
        // moves to 2 h ago, and the next dispatch hands it out again.
        queued.ExecutionDate += queued.Instructions.Frequency;
        await _apiaryContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// The Assigned filter makes unknown, waiting and running elements come back null, so every
    /// answer from an instance ends there.
    /// </summary>
    private Task<EnqueuedInstructions?> GetAssignedAsync(Guid queuedElementId)
        => _apiaryContext.EnqueuedInstructions.Include(q => q.Instructions).Include(q => q.Assignments)
            .FirstOrDefaultAsync(q => q.Id == queuedElementId && q.State == EnqueuedInstructionsState.Assigned);

    /// <summary>
    /// Elements become Assigned only in AssignAsync, which adds an assignment in the same save, so
    /// the list has at least one entry here.
    /// </summary>
    private static EnqueuedInstructionsAssignment GetCurrentAssignment(EnqueuedInstructions queued)
        => queued.Assignments.MaxBy(a => a.AssignedAt)!;

    private static bool CouldBePostponed(EnqueuedInstructions queued)
        => queued is { IsManualRun: false, IsCliReservedRun: false };

    private Task<IEnumerable<BeehiveInstance>> GetConnectedForTaskAsync(EnqueuedInstructions queued)
        => _beehivePool.GetConnectedForTaskAsync(queued.Instructions.Assembly, queued.Instructions.Source);

    /// <summary>
    /// A new row is added beside the older ones, so the current assignment is the latest by
    /// AssignedAt. The element is saved as Assigned before the message goes out, so the instance's
    /// answer finds it in that state.
    /// </summary>
    private async Task<EnqueuedInstructionsAssignment> AssignAsync(EnqueuedInstructions queued, string connectionId, bool couldBeReassigned)
    {
        var assignment = new EnqueuedInstructionsAssignment { ConnectionId = connectionId, AssignedAt = DateTime.UtcNow };
        queued.Assignments.Add(assignment);
        queued.State = EnqueuedInstructionsState.Assigned;
        await _apiaryContext.SaveChangesAsync();
        await _hubContext.Clients.Client(connectionId).SendAsync(RunEnqueuedAssignmentMessage.MethodName,
            new RunEnqueuedAssignmentMessage
            {
                QueuedElementId = queued.Id,
                CouldBeReassigned = couldBeReassigned,
                CouldBePostponed = CouldBePostponed(queued)
            });
        return assignment;
    }
}
