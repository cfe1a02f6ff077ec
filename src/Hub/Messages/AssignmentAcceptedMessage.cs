/*
 * Payload confirming which queued element the caller accepted.
 */
using System;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class AssignmentAcceptedMessage
{
    public const string MethodName = "AssignmentAccepted";
    public Guid QueuedElementId { get; set; }
}
