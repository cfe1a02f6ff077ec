/*
 * Drives the queue on a clock. At start, one scope refreshes the pool's view of connected
 * instances and is disposed before the loop. After that, each tick opens its own scope, enqueues a
 * run for every instructions with nothing waiting or assigned, and then dispatches what is due.
 */
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Models;
using Aldavo.Labs.Beehive.GroundControl.Services;

namespace Aldavo.Labs.Beehive.GroundControl.HostedServices;

/// <summary>
/// At start, marks the instances that an earlier process left running as disconnected; then, every few
/// seconds, enqueues the instructions that have nothing queued and dispatches the due elements.
/// </summary>
public class GroundControlService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    private readonly IServiceScopeFactory _scopeFactory;

    public GroundControlService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<BeehivePool>().RefreshConnectedInstancesAsync();
        }
        using var timer = new PeriodicTimer(Interval);
        // The first tick comes one interval after start; cancelling the token ends the loop by
        // throwing from the wait.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // A new scope gives a new ApiaryContext each tick, so entities tracked on an earlier
            // tick don't hide what the hub saved since.
            using var scope = _scopeFactory.CreateScope();
            var apiaryContext = scope.ServiceProvider.GetRequiredService<ApiaryContext>();
            var queueManager = scope.ServiceProvider.GetRequiredService<BeehiveQueueManager>();
            // Running elements don't count, so an instructions whose run was accepted gets its
            // next element on this tick.
            var idle = await apiaryContext.Instructions.Where(i => !i.Queue.Any(q =>
                    q.State == EnqueuedInstructionsState.Enqueueing || q.State == EnqueuedInstructionsState.Assigned))
                .ToListAsync(stoppingToken);
            foreach (var instructions in idle)
            {
                await queueManager.EnqueueAsync(new EnqueueingPlan(instructions));
            }
            // Dispatching after enqueueing lets an overdue instructions, which its plan dates now,
            // be handed out in the same tick.
            await queueManager.DispatchAsync();
        }
    }
}
