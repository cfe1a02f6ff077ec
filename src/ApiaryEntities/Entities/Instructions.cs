/*
 * A recurring job of an assembly: first date, frequency and default parameters. Its next run date
 * is derived from these, and accepting a run stamps LastExecutionDate.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class Instructions
{
    public Guid Id { get; set; }
    public string Assembly { get; set; } = default!;
    /// <summary>Name of the task that runs these instructions.</summary>
    public string Source { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string? ExecutionParams { get; set; }
    public DateTime FirstExecutionDate { get; set; }
    public DateTime? LastExecutionDate { get; set; }
    public TimeSpan Frequency { get; set; }

    public List<EnqueuedInstructions> Queue { get; set; } = new();
}
