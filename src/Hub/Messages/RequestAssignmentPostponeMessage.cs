/*
 * Asks the hub to postpone the queued element with this id.
 */
using System;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class RequestAssignmentPostponeMessage
{
    public const string MethodName = "RequestAssignmentPostpone";
    public Guid QueuedElementId { get; set; }
}
