/*
 * The SignalR endpoint that remote Beehive instances connect to, each known only by its connection
 * id. On connect, the assembly from the query string registers the connection in the pool. On
 * disconnect, the connection leaves the pool and its task list is cleared. In between, instances
 * push host identity, heartbeats and metrics to the instance repository, and ask the queue manager
 * to reassign, postpone or accept queued assignments.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Aldavo.Labs.AspNetCore.Hub;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Serilog;

namespace Aldavo.Labs.Beehive.GroundControl.Hub;

/// <summary>
/// Connections need no authentication; the only gate is the assembly query parameter checked in
/// OnConnectedAsync.
/// </summary>
[AllowAnonymous]
public class GroundControlHub : LabsHub
{
    private readonly BeehivePool _beehivePool;
    private readonly BeehiveInstancesRepository _beehiveInstancesRepository;
    private readonly BeehiveQueueManager _queueManager;
    
    public GroundControlHub(BeehivePool beehivePool, BeehiveInstancesRepository beehiveInstancesRepository, BeehiveQueueManager queueManager) 
        : base(Log.ForContext<GroundControlHub>())
    {
        _beehivePool = beehivePool;
        _beehiveInstancesRepository = beehiveInstancesRepository;
        _queueManager = queueManager;
    }

    #region Callbacks
    public override async Task OnConnectedAsync()
    {
        string? assembly = GetAssembly();
        if (string.IsNullOrEmpty(assembly))
        {
            Logger.Warning("A connection without valid Assembly has been requested by remote client. Aborting");
            // Aborting skips both registration and base.OnConnectedAsync.
            Context.Abort();
        }
        else if(!Context.ConnectionAborted.IsCancellationRequested)
        {
            // Registration happens only if the client has not already dropped the connection.
            Logger.Debug("Registering Beehive Instance for Assembly {Assembly} with ConnectionId {ConnectionId}", assembly, Context.ConnectionId);
            await _beehivePool.RegisterBeehiveConnectedAsync(assembly, Context.ConnectionId);
            await base.OnConnectedAsync();
        }
        else
        {
            Logger.Warning("Connection from {Assembly} has been Aborted by remote client", assembly);
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        Logger.Information("A Beehive Instance with ConnectionId {ConnectionId} has been disconnected", Context.ConnectionId);
        // Pool removal comes first; then an empty task list deletes every task row for this
        // connection, so a gone instance advertises no tasks.
        await _beehivePool.RegisterBeehiveDisconnectedAsync(Context.ConnectionId);
        await _beehiveInstancesRepository.UpdateAvailableTasksAsync(Context.ConnectionId, Array.Empty<string>());
        
        await base.OnDisconnectedAsync(exception);
    }
    #endregion
    
    #region Callable Methods [MESSAGE]
    [HubMethodName(BeehiveInstanceHostIdentityMessage.MethodName)]
    public async Task HandleBeehiveInstanceHostIdentityAsync(BeehiveInstanceHostIdentityMessage instanceHostIdentityMessage)
    {
        // Fills the host fields of the record whose ConnectionId is this caller's, and is
        // cancelled if the connection drops; the task list is then replaced as a separate save.
        await _beehiveInstancesRepository.UpdateOneAsync(
            filter: bi => bi.ConnectionId == Context.ConnectionId,
            entityFactory: bi =>
            {
                bi.HostingMachineName               = instanceHostIdentityMessage.HostingMachineName;
                bi.HostingOs                        = instanceHostIdentityMessage.HostingOs;
                bi.HostingOsArchitecture            = instanceHostIdentityMessage.HostingOsArchitecture;
                bi.HostingMachineTotalPhysicalMemory = instanceHostIdentityMessage.HostingMachineTotalPhysicalMemory;
                bi.HostingMachineNetFramework        =  instanceHostIdentityMessage.HostingMachineNetFramework;
            },
            cancellationToken: Context.ConnectionAborted
        );
        await _beehiveInstancesRepository.UpdateAvailableTasksAsync(Context.ConnectionId, instanceHostIdentityMessage.AvailableTasks);
    }

    [HubMethodName(BeehiveInstanceHeartBeatMessage.MethodName)]
    public Task HandleBeehiveInstanceHeartBeatAsync()
    {
        // The call carries no payload, so receiving it is the heartbeat.
        return _beehiveInstancesRepository.UpdateHeartBeatAsync(Context.ConnectionId);
    }

    [HubMethodName(BeehiveInstanceMetricsMessage.MethodName)]
    public Task HandleBeehiveInstanceMetricsAsync(BeehiveInstanceMetricsMessage instanceMetricsMessage)
    {
        // The repository stamps the metric with this connection id, stores it and refreshes the
        // heartbeat.
        return _beehiveInstancesRepository.UpdateMetricsAsync(Context.ConnectionId, instanceMetricsMessage);
    }

    [HubMethodName(RequestAssignmentReassignMessage.MethodName)]
    public async Task<bool> HandleAssignmentReassignRequestAsync(RequestAssignmentReassignMessage reassignMessage)
    {
        EnqueuedInstructionsAssignment? assignment = await _queueManager.ReassignEnqueuedInstructionsAsync(reassignMessage.QueuedElementId, Context.ConnectionId);
        // True when the queue manager returns no assignment, or one still bound to this
        // connection; false when it returns one bound to another connection.
        return assignment is null || assignment.ConnectionId == Context.ConnectionId;
    }
    
    [HubMethodName(RequestAssignmentPostponeMessage.MethodName)]
    public Task<bool> HandleAssignmentPostponeRequestAsync(RequestAssignmentPostponeMessage postponeMessage)
    {
        return _queueManager.TryPostponeAssignmentAsync(postponeMessage.QueuedElementId);
    }
    
    [HubMethodName(AssignmentAcceptedMessage.MethodName)]
    public Task HandleAssignmentAcceptedAsync(AssignmentAcceptedMessage acceptedMessage)
    {
        // Acceptance uses the caller's own connection id, not one taken from the message.
        return _queueManager.AcceptAssignmentAsync(acceptedMessage.QueuedElementId, Context.ConnectionId);
    }
    #endregion

    private string? GetAssembly()
    {
        // A connection with no underlying HTTP request yields a null assembly, and
        // OnConnectedAsync aborts it.
        if (Context.GetHttpContext() is not { } httpContext) return null;
        // A repeated parameter uses its first value; a missing one gives null and an empty one
        // gives an empty string, and OnConnectedAsync rejects both.
        return httpContext.Request.Query.TryGetValue("assembly", out var assemblies) && assemblies.Any()
            ? assemblies.First()
            : null;
    }
}
