/*
 * Host details and task sources an instance reports, which the hub writes onto its record by
 * connection id.
 */
using System;
using System.Collections.Generic;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

public class BeehiveInstanceHostIdentityMessage
{
    public const string MethodName = "BeehiveInstanceHosting";

    public string HostingMachineName { get; set; } = default!;
    public string HostingOs { get; set; } = default!;
    public string HostingOsArchitecture { get; set; } = default!;
    public long? HostingMachineTotalPhysicalMemory { get; set; } = default!;
    public string HostingMachineNetFramework { get; set; } = default!;
    
    /// <summary>
    /// Defaults to empty, so a missing list clears the instance's tasks.
    /// </summary>
    public IEnumerable<string> AvailableTasks { get; set; } = Array.Empty<string>();
}
