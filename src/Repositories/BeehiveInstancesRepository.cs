/*
 * Persists Beehive instance data addressed by connection id: heartbeat time, state, metrics and
 * advertised tasks. Overloads that take an instance just forward its ConnectionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.GroundControl.Repositories;

public class BeehiveInstancesRepository : BaseRepository<BeehiveInstance, ApiaryContext>
{
    public BeehiveInstancesRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
    
    public Task UpdateHeartBeatAsync(BeehiveInstance instance) => UpdateHeartBeatAsync(instance.ConnectionId);
    public Task UpdateHeartBeatAsync(string connectionId)
    {
        // Stamps LastHeartBeat with the UTC time on the record matching the connection id.
        return UpdateOneAsync(
            filter: bi => bi.ConnectionId == connectionId,
            entityFactory: bi => { bi.LastHeartBeat = DateTime.UtcNow; }
        );
    }
    
    public Task UpdateStateAsync(BeehiveInstance instance, BeehiveInstanceState state) => UpdateStateAsync(instance.ConnectionId, state);
    public Task UpdateStateAsync(string connectionId, BeehiveInstanceState state)
    {
        return UpdateOneAsync(
            filter: bi => bi.ConnectionId == connectionId,
            entityFactory: bi => { bi.State = state; }
        );
    }
    
    public Task UpdateMetricsAsync(BeehiveInstance instance, BeehiveInstanceMetric metric) 
        => UpdateMetricsAsync(instance.ConnectionId, metric);
    public async Task UpdateMetricsAsync(string connectionId, BeehiveInstanceMetric metric)
    {
        // Replaces whatever connection id the payload carried, changing the caller's object.
        metric.ConnectionId = connectionId;
        
        await DbContext.BeehiveInstanceMetrics.AddAsync(metric);
        await DbContext.SaveChangesAsync();
        
        // The metric is saved before this update, so it is kept even if the heartbeat write fails;
        // each metric also counts as a heartbeat.
        await UpdateHeartBeatAsync(connectionId);
    }
    
    public async Task UpdateAvailableTasksAsync(string connectionId, IEnumerable<string> tasks)
    {
        // Replaces the whole set: old rows for the connection are marked for removal, new ones are
        // added, and one SaveChangesAsync commits both; an empty list leaves no rows.
        DbContext.BeehiveInstanceTasks.RemoveRange(DbContext.BeehiveInstanceTasks.Where(t => t.ConnectionId == connectionId));
        foreach (string task in tasks)
        {
            await DbContext.BeehiveInstanceTasks.AddAsync(new BeehiveInstanceTask
            {
                ConnectionId = connectionId, 
                Source = task
            });
        }
            
        await DbContext.SaveChangesAsync();
    }
}
