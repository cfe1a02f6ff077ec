/*
 * Runs the queue end to end. Instructions are stored through BeehiveInstructionsRepository, and
 * the host's GroundControlService enqueues and dispatches them every few seconds. Instances
 * connected with the SignalR client receive RunEnqueuedAssignment messages and answer through the
 * hub. Reads use fresh scopes without tracking, so they see what other scopes saved. The queue
 * manager matches instances by assembly, so each test's own assembly name keeps one test's
 * instances from taking another's runs. All tests still share the class's database and background
 * service.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Aldavo.Labs.Beehive.GroundControl.Models;
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Aldavo.Labs.Beehive.GroundControl.Tests;

public class QueueTests : IClassFixture<GroundControlFactory>
{
    private readonly GroundControlFactory _factory;
    private readonly string _assembly = $"Queue.Tests.{Guid.NewGuid():N}";

    public QueueTests(GroundControlFactory factory) => _factory = factory;

    /// <summary>
    /// A fresh Id on each call but the same Name within a test, so two calls can clash on the name.
    /// The 1 h Frequency is what postponing adds.
    /// </summary>
    private Instructions NewInstructions(DateTime first) => new()
    {
        Id = Guid.NewGuid(), Assembly = _assembly, Source = "Backup", Name = "Nightly", ExecutionParams = "--full",
        FirstExecutionDate = first, Frequency = TimeSpan.FromHours(1)
    };

    /// <summary>
    /// Returns the stored instructions, which the plans below are built from.
    /// </summary>
    private Task<Instructions> UpsertAsync(Instructions instructions)
        => _factory.InScopeAsync<BeehiveInstructionsRepository, Instructions>(r => r.UpsertAsync(instructions));

    private Task<EnqueuedInstructions> EnqueueAsync(EnqueueingPlan plan)
        => _factory.InScopeAsync<BeehiveQueueManager, EnqueuedInstructions>(m => m.EnqueueAsync(plan));

    /// <summary>
    /// Includes Instructions for LastExecutionDate and Assignments for who holds the run.
    /// </summary>
    private Task<EnqueuedInstructions> QueuedAsync(Guid id) => _factory.ReadAsync(c => c.EnqueuedInstructions
        .Include(q => q.Instructions).Include(q => q.Assignments).AsNoTracking().SingleAsync(q => q.Id == id));

    /// <summary>
    /// Call this before whatever makes the server send, or the message can be missed. Only the
    /// first message completes the task, and awaiting it throws if none comes within 15 s.
    /// </summary>
    private static Task<RunEnqueuedAssignmentMessage> NextAssignmentAsync(HubConnection connection)
    {
        var received = new TaskCompletionSource<RunEnqueuedAssignmentMessage>();
        connection.On<RunEnqueuedAssignmentMessage>(RunEnqueuedAssignmentMessage.MethodName, m => received.TrySetResult(m));
        return received.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>An instance offering Backup, and a due run of it that the service hands to that instance.</summary>
    private async Task<(HubConnection, RunEnqueuedAssignmentMessage)> DispatchedAsync(bool manual = false)
    {
        var connection = await _factory.ConnectAsync(_assembly, "Backup");
        // Subscribing before the instructions exist, since the service may dispatch on its next
        // tick.
        var assignment = NextAssignmentAsync(connection);
        // Automatic case: the first date is a minute past, so the service's next tick enqueues an
        // element dated now and hands it to this only instance. Manual case: a date 30 minutes
        // ahead keeps any automatic element from being due.
        var instructions = await UpsertAsync(NewInstructions(DateTime.UtcNow.AddMinutes(manual ? 30 : -1)));
        if (manual)
        {
            // The manual element is due at once, and it is the one dispatched.
            await EnqueueAsync(new EnqueueingPlan(instructions) { RunAsSoonAsPossible = true });
        }
        // Can take a few seconds: ticks come every 3 s, and the first one waits a full interval.
        return (connection, await assignment);
    }

    [Fact]
    public async Task UpsertUpdatesAndPassesNewParamsToAutomaticRunsOnly()
    {
        // A day ahead, so no automatic element is due.
        var instructions = await UpsertAsync(NewInstructions(DateTime.UtcNow.AddDays(1)));
        var automatic = await EnqueueAsync(new EnqueueingPlan(instructions));
        // Due at once, but no instance of this test's assembly is connected, so it stays
        // Enqueueing.
        var manual = await EnqueueAsync(new EnqueueingPlan(instructions) { RunAsSoonAsPossible = true });
        var cli = await EnqueueAsync(new EnqueueingPlan(instructions) { CliReservedRun = true });

        var updated = NewInstructions(instructions.FirstExecutionDate);
        updated.Id = instructions.Id;
        updated.ExecutionParams = "--incremental";
        // Same Id as the stored instructions, so this updates them rather than adding a row.
        await UpsertAsync(updated);
        // The queue may also hold an element the service added between the upsert and these
        // enqueues; the lookups below use only the three known ids.
        var stored = await _factory.ReadAsync(c => c.Instructions.Include(i => i.Queue).AsNoTracking().SingleAsync(i => i.Id == instructions.Id));

        Assert.Equal("--incremental", stored.ExecutionParams);
        var parameters = stored.Queue.ToDictionary(q => q.Id, q => q.ExecutionParams);
        // Only the automatic run takes the new parameters, while the manual and CLI runs keep
        // "--full".
        Assert.Equal(("--incremental", "--full", "--full"), (parameters[automatic.Id], parameters[manual.Id], parameters[cli.Id]));
        // A new Id with the same assembly and name counts as a duplicate. The stored instructions
        // themselves, with the same Id, do not.
        Assert.True(await _factory.InScopeAsync<BeehiveInstructionsRepository, bool>(r => r.IsDuplicatedNameAsync(NewInstructions(DateTime.UtcNow))));
        Assert.False(await _factory.InScopeAsync<BeehiveInstructionsRepository, bool>(r => r.IsDuplicatedNameAsync(updated)));
    }

    [Fact]
    public async Task InstructionsGetAnElementAtTheirNextExecutionDate()
    {
        // Thirty minutes ahead, so the element stays Enqueueing and keeps its scheduled date.
        var first = DateTime.UtcNow.AddMinutes(30);
        var instructions = await UpsertAsync(NewInstructions(first));

        // Polls until a tick of the service has enqueued.
        var queued = await _factory.WaitForAsync(c => c.EnqueuedInstructions.Where(q => q.InstructionsId == instructions.Id).ToListAsync(), q => q.Count > 0);

        // Exactly one: the service enqueues only for instructions without an Enqueueing or
        // Assigned element, so later ticks add none.
        var element = Assert.Single(queued);
        Assert.Equal((EnqueuedInstructionsState.Enqueueing, "--full", false), (element.State, element.ExecutionParams, element.IsManualRun));
        // PostgreSQL timestamps keep microseconds while DateTime keeps 100 ns ticks, so the stored
        // date can differ by under a microsecond.
        Assert.Equal(first, element.ExecutionDate, TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public async Task DueRunIsAssignedToAnInstanceOfferingTheTask()
    {
        var (connection, message) = await DispatchedAsync();
        // Disposes the connection when the test ends.
        await using var _ = connection;

        var queued = await QueuedAsync(message.QueuedElementId);

        Assert.Equal(EnqueuedInstructionsState.Assigned, queued.State);
        Assert.Equal(connection.ConnectionId, Assert.Single(queued.Assignments).ConnectionId);
        // One instance offers Backup, so Count > 1 is false. The run is automatic, so it can be
        // postponed.
        Assert.Equal((false, true), (message.CouldBeReassigned, message.CouldBePostponed));
    }

    [Fact]
    public async Task AcceptedRunIsRunningOnlyWhenTheAssigneeAccepts()
    {
        var (connection, message) = await DispatchedAsync();
        await using var _ = connection;
        // Same assembly and connected, but not the assignee.
        await using var other = await _factory.ConnectAsync(_assembly);
        var accepted = new AssignmentAcceptedMessage { QueuedElementId = message.QueuedElementId };

        // InvokeAsync returns once the hub method has completed, so the next read sees its
        // outcome.
        await other.InvokeAsync(AssignmentAcceptedMessage.MethodName, accepted);
        var afterOther = await QueuedAsync(message.QueuedElementId);
        await connection.InvokeAsync(AssignmentAcceptedMessage.MethodName, accepted);
        var afterAssignee = await QueuedAsync(message.QueuedElementId);

        Assert.Equal(EnqueuedInstructionsState.Assigned, afterOther.State);
        Assert.Equal(EnqueuedInstructionsState.Running, afterAssignee.State);
        // Stamped by acceptance.
        Assert.NotNull(afterAssignee.Instructions.LastExecutionDate);
    }

    [Fact]
    public async Task ReassignHandsTheRunToAnotherInstance()
    {
        await using var first = await _factory.ConnectAsync(_assembly, "Backup");
        await using var second = await _factory.ConnectAsync(_assembly, "Backup");
        // Both subscribe before the instructions exist, because either instance may be picked.
        var assignments = new[] { NextAssignmentAsync(first), NextAssignmentAsync(second) };
        await UpsertAsync(NewInstructions(DateTime.UtcNow.AddMinutes(-1)));

        // WhenAny yields the first finished task, and the second await takes its message.
        var dispatched = await await Task.WhenAny(assignments);
        // The connection that got the run asks to hand it on. The other connection's still-pending
        // subscription should receive it.
        var (asker, other, reassigned) = assignments[0].IsCompleted ? (first, second, assignments[1]) : (second, first, assignments[0]);
        // The hub's answer; the test expects false when the run moved.
        var kept = await asker.InvokeAsync<bool>(RequestAssignmentReassignMessage.MethodName,
            new RequestAssignmentReassignMessage { QueuedElementId = dispatched.QueuedElementId });
        var queued = await QueuedAsync(dispatched.QueuedElementId);

        // Dispatch saw two instances offering Backup.
        Assert.True(dispatched.CouldBeReassigned);
        Assert.False(kept);
        Assert.Equal(dispatched.QueuedElementId, (await reassigned).QueuedElementId);
        // The first assignment row remains, and the current one is the latest by AssignedAt.
        Assert.Equal(other.ConnectionId, queued.Assignments.MaxBy(a => a.AssignedAt)!.ConnectionId);
    }

    [Fact]
    public async Task ReassignWithNoOtherInstanceKeepsTheRunWithTheAsker()
    {
        var (connection, message) = await DispatchedAsync();
        await using var _ = connection;

        var kept = await connection.InvokeAsync<bool>(RequestAssignmentReassignMessage.MethodName,
            new RequestAssignmentReassignMessage { QueuedElementId = message.QueuedElementId });
        var queued = await QueuedAsync(message.QueuedElementId);

        // No other connection offers Backup, so the current assignment stays and the hub answers
        // true.
        Assert.True(kept);
        Assert.Equal(EnqueuedInstructionsState.Assigned, queued.State);
        // Single shows that no new assignment row was added.
        Assert.Equal(connection.ConnectionId, Assert.Single(queued.Assignments).ConnectionId);
    }

    [Fact]
    public async Task PostponeMovesAnAutomaticRunOneFrequencyLater()
    {
        var (connection, message) = await DispatchedAsync();
        await using var _ = connection;
        // Read before postponing to get the date it moves from.
        var assigned = await QueuedAsync(message.QueuedElementId);

        var postponed = await connection.InvokeAsync<bool>(RequestAssignmentPostponeMessage.MethodName,
            new RequestAssignmentPostponeMessage { QueuedElementId = message.QueuedElementId });
        var queued = await QueuedAsync(message.QueuedElementId);

        Assert.True(postponed);
        Assert.Equal(EnqueuedInstructionsState.Enqueueing, queued.State);
        // The date D moves to D + 1 h, the Frequency. The element is then an hour from due and
        // still Enqueueing, so the service neither redispatches it nor enqueues another during the
        // test.
        Assert.Equal(assigned.ExecutionDate.AddHours(1), queued.ExecutionDate);
    }

    [Fact]
    public async Task PostponeIsRefusedForAManualRun()
    {
        var (connection, message) = await DispatchedAsync(manual: true);
        await using var _ = connection;

        var postponed = await connection.InvokeAsync<bool>(RequestAssignmentPostponeMessage.MethodName,
            new RequestAssignmentPostponeMessage { QueuedElementId = message.QueuedElementId });

        // The manual flag already makes the message say postponing is not possible.
        Assert.False(message.CouldBePostponed);
        Assert.False(postponed);
        // A refused postpone leaves the element as it was.
        Assert.Equal(EnqueuedInstructionsState.Assigned, (await QueuedAsync(message.QueuedElementId)).State);
    }

    [Fact]
    public async Task StartDisconnectsInstancesLeftRunningAndDropsTheirTasks()
    {
        // A connection id that no real client uses.
        var stale = Guid.NewGuid().ToString("N");
        // ReadAsync used for a write: the lambda returns the SaveChangesAsync task.
        await _factory.ReadAsync(c =>
        {
            // The instance refers to a Beehive by Assembly, so that row goes in first.
            c.Beehives.Add(new ApiaryEntities.Entities.Beehive { Assembly = _assembly });
            // Running with a task, like a row left by a process that ended without marking it.
            c.BeehiveInstances.Add(new BeehiveInstance
            {
                ConnectionId = stale, Assembly = _assembly, State = BeehiveInstanceState.Running,
                Tasks = { new BeehiveInstanceTask { Source = "Backup" } }
            });
            return c.SaveChangesAsync();
        });
        await using var live = await _factory.ConnectAsync(_assembly, "Backup");

        // A second host on the same database, whose start runs GroundControlService's refresh.
        using var restarted = _factory.WithWebHostBuilder(_ => { });
        // Reading Server builds and starts the host.
        _ = restarted.Server;
        // Keyed by connection id; polls until the stale row has lost its tasks.
        var instances = await _factory.WaitForAsync(c => c.BeehiveInstances.Include(i => i.Tasks).AsNoTracking()
            .Where(i => i.Assembly == _assembly).ToDictionaryAsync(i => i.ConnectionId), i => i[stale].Tasks.Count == 0);

        Assert.Equal(BeehiveInstanceState.Disconnected, instances[stale].State);
        Assert.Empty(instances[stale].Tasks);
        // BeehivePool's connected-instance queries are static and so shared by both hosts in this
        // process. The test expects the live connection to stay Running with its task.
        Assert.Equal(BeehiveInstanceState.Running, instances[live.ConnectionId!].State);
        Assert.Single(instances[live.ConnectionId!].Tasks);
    }
}
