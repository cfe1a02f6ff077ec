namespace Aldavo.Labs.Beehive.GroundControl.Configuration;

/// <summary>
/// Switches for each part of ground control; every part is on by default.
/// </summary>
public class GroundControlConfiguration
{
    public bool UseDbContext { get; set; } = true;
    public bool UseRepositories { get; set; } = true;
    public bool UseGroundControlHostedService { get; set; } = true;
    public bool UseGroundControlHub { get; set; } = true;
}
