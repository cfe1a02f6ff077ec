/*
 * Asks the hub to reassign the queued element with this id.
 */
using System;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class RequestAssignmentReassignMessage
{
    public const string MethodName = "RequestAssignmentReassign";
    public Guid QueuedElementId { get; set; }
}
