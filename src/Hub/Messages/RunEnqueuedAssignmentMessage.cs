/*
 * Payload naming a queued element to run, and whether it may be reassigned or postponed.
 */
using System;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class RunEnqueuedAssignmentMessage
{
    public const string MethodName = "RunEnqueuedAssignment";

    public Guid QueuedElementId { get; set; }
    public bool CouldBeReassigned { get; set; }
    public bool CouldBePostponed { get; set; }
}
