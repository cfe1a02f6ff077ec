/*
 * One row per hosted assembly, keyed by name, with its latest connection time.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

public class Beehive
{
    public string Assembly { get; set; } = default!;
    public DateTime? LastConnectionAt { get; set; }
}
