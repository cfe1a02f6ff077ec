/*
 * One scheduled run of an instructions, with its state, due date and parameters. Manual and
 * CLI-reserved runs cannot be postponed. Assignments keeps every connection the run was handed to.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class EnqueuedInstructions
{
    public Guid Id { get; set; }
    public Guid InstructionsId { get; set; }
    public Instructions Instructions { get; set; } = default!;
    public EnqueuedInstructionsState State { get; set; }
    public DateTime ExecutionDate { get; set; }
    public string? ExecutionParams { get; set; }
    public bool IsManualRun { get; set; }
    public bool IsCliReservedRun { get; set; }

    public List<EnqueuedInstructionsAssignment> Assignments { get; set; } = new();
}
