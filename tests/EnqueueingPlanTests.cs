/*
 * Checks GetNextExecutionDate on an hourly schedule against one captured now. A manual run lands
 * within a minute of now, and so does an overdue slot. A future first date is kept as it is, and
 * after a run the first slot past the last run is taken.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.GroundControl.Models;
using Xunit;

namespace Aldavo.Labs.Beehive.GroundControl.Tests;

public class EnqueueingPlanTests
{
    private static DateTime Next(DateTime first, DateTime? last, bool runAsSoonAsPossible = false)
        => new EnqueueingPlan(new Instructions { FirstExecutionDate = first, LastExecutionDate = last, Frequency = TimeSpan.FromHours(1) })
            { RunAsSoonAsPossible = runAsSoonAsPossible }.GetNextExecutionDate();

    [Fact]
    public void NextExecutionDateFollowsTheSchedule()
    {
        var now = DateTime.UtcNow;

        Assert.InRange(Next(now.AddDays(1), null, runAsSoonAsPossible: true), now, now.AddMinutes(1));
        Assert.InRange(Next(now.AddHours(-2.5), now.AddHours(-2)), now, now.AddMinutes(1));
        Assert.Equal(now.AddMinutes(10), Next(now.AddMinutes(10), null));
        // Slots fall at -2.5 h, -1.5 h, -0.5 h and +0.5 h. The last run at -10 min is past -0.5 h,
        // so +0.5 h is next.
        Assert.Equal(now.AddHours(0.5), Next(now.AddHours(-2.5), now.AddMinutes(-10)));
    }
}
