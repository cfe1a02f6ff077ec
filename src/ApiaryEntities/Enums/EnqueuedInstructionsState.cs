/*
 * Enqueueing until handed out, Assigned until accepted, then Running; postponing returns to
 * Enqueueing.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

public enum EnqueuedInstructionsState
{
    Enqueueing,
    Assigned,
    Running
}
