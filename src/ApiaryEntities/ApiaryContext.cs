/*
 * Maps the apiary's tables for EF Core. Beehives are keyed by assembly name. Their instances are
 * keyed by connection id and carry the tasks each one offers. Instructions belong to an assembly
 * and hold a queue of runs, and each run keeps its assignments. OnModelCreating sets the keys and
 * relations that naming conventions would not find, while the assignment relation and the metric's
 * Id key come from convention.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.ApiaryEntities;

public class ApiaryContext : DbContext
{
    public ApiaryContext(DbContextOptions<ApiaryContext> options) : base(options)
    {
    }

    public DbSet<Entities.Beehive> Beehives => Set<Entities.Beehive>();
    public DbSet<BeehiveInstance> BeehiveInstances => Set<BeehiveInstance>();
    public DbSet<BeehiveInstanceTask> BeehiveInstanceTasks => Set<BeehiveInstanceTask>();
    public DbSet<BeehiveInstanceMetric> BeehiveInstanceMetrics => Set<BeehiveInstanceMetric>();
    public DbSet<Instructions> Instructions => Set<Instructions>();
    public DbSet<EnqueuedInstructions> EnqueuedInstructions => Set<EnqueuedInstructions>();
    public DbSet<EnqueuedInstructionsAssignment> EnqueuedInstructionsAssignments => Set<EnqueuedInstructionsAssignment>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // One row per assembly name, since the name itself is the key.
        modelBuilder.Entity<Entities.Beehive>().HasKey(b => b.Assembly);
        modelBuilder.Entity<BeehiveInstance>().HasKey(i => i.ConnectionId);
        modelBuilder.Entity<BeehiveInstance>().HasOne<Entities.Beehive>().WithMany().HasForeignKey(i => i.Assembly);
        // A composite key, so an instance offers each task source at most once.
        modelBuilder.Entity<BeehiveInstanceTask>().HasKey(t => new { t.ConnectionId, t.Source });
        modelBuilder.Entity<BeehiveInstanceTask>().HasOne(t => t.BeehiveInstance).WithMany(i => i.Tasks)
            .HasForeignKey(t => t.ConnectionId);
        // An instructions row must name an assembly that already has a Beehive row.
        modelBuilder.Entity<Instructions>().HasOne<Entities.Beehive>().WithMany().HasForeignKey(i => i.Assembly);
        // Not cascading, so that detaching an instructions entity leaves its tracked queue as it is.
        modelBuilder.Entity<Instructions>().HasMany(i => i.Queue).WithOne(q => q.Instructions).OnDelete(DeleteBehavior.Restrict);
    }
}
