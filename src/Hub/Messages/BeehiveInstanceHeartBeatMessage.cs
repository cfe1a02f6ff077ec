/*
 * Names the heartbeat hub method; the call itself carries no data.
 */
namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class BeehiveInstanceHeartBeatMessage
{
    public const string MethodName = "BeehiveInstanceHeartBeat";
}
