/*
 * Metric payload; the hub sets its connection id before it is stored.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class BeehiveInstanceMetricsMessage : BeehiveInstanceMetric
{
    public const string MethodName = "BeehiveInstanceMetrics";
}
