/*
 * Wraps an Instructions record with run options and works out its next run time from the first
 * execution date, the frequency and the last execution.
 */
using System;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.GroundControl.Models;

public class EnqueueingPlan
{
    public readonly Instructions Instructions;

    public EnqueueingPlan(Instructions instructions)
    {
        Instructions = instructions;
    }
    
    public bool RunAsSoonAsPossible { get; set; }
    public bool CliReservedRun { get; set; }
    
    public string? OverriddenExecutionParams { get; set; }

    public override string ToString()
    {
        return $"[{Instructions.Source}] {Instructions.Name} (Id: {Instructions.Id})";
    }
    
    public DateTime GetNextExecutionDate()
    {
        DateTime now = DateTime.UtcNow;
        
        // ---- Basic Initialization -------------------------------------------------------
        if (RunAsSoonAsPossible) return now;

        // Overdue case: the schedule has started and the record either never ran or has gone a
        // full frequency since its last run.
        if (Instructions.FirstExecutionDate < now)
        {
            if (Instructions.LastExecutionDate is null || Instructions.LastExecutionDate.Value.Add(Instructions.Frequency) < now)
            {
                return now;
            }
        }

        // ---- Estimating next run --------------------------------------------------------
        TimeSpan deltaFromStart = now - Instructions.FirstExecutionDate;
        // Elapsed periods plus one; for example first 10:00, frequency 1h and now 12:30 give
        // floor(2.5)+1 = 3, so next is 13:00.
        long missingFrequencies = (long)Math.Floor(deltaFromStart.TotalSeconds / Instructions.Frequency.TotalSeconds) + 1;
        DateTime nextExecutionDate = Instructions.FirstExecutionDate + TimeSpan.FromSeconds(Instructions.Frequency.TotalSeconds * missingFrequencies);
            
        // A future first date can push the estimate below it: first 14:00, now 12:30 gives -1 and
        // 13:00, so 14:00 is returned instead.
        return
            nextExecutionDate >= Instructions.FirstExecutionDate ? nextExecutionDate :
            Instructions.FirstExecutionDate >= now ? Instructions.FirstExecutionDate :
            now;
    }
}
