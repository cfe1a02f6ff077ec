/*
 * An instance row's state; tests expect Disconnected after its connection closes.
 */
namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

public enum BeehiveInstanceState
{
    Disconnected,
    Running
}
