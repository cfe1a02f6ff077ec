/*
 * One task source an instance offers; the key is connection id plus source.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class BeehiveInstanceTask
{
    public string ConnectionId { get; set; } = default!;
    public string Source { get; set; } = default!;
    public BeehiveInstance BeehiveInstance { get; set; } = default!;
}
