using Aldavo.Labs.Beehive.GroundControl.HostedServices;
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Aldavo.Labs.Beehive.GroundControl.Hub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Aldavo.Labs.AspNetCore.Hub;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.GroundControl.Configuration;

namespace Aldavo.Labs.Beehive.GroundControl;

/// <summary>
/// Service registration and request pipeline wiring for ground control; each part is switched on or
/// off through GroundControlConfiguration.
/// </summary>
public static class Startup
{
    /// <summary>
    /// Add all repositories for the Apiary context
    /// </summary>
    /// <param name="serviceCollection">Service collection</param>
    public static void AddBeehiveContextRepositories(this IServiceCollection serviceCollection)
    {
        // Register the repositories which give access to the Apiary context
        serviceCollection.TryAddScoped<BeehiveInstancesRepository>();
        // TryAddScoped keeps any registration made earlier, so callers can substitute their own
        // repository before calling this.
        serviceCollection.TryAddScoped<BeehivesRepository>();
        serviceCollection.TryAddScoped<BeehiveInstructionsRepository>();
        // Register the queue manager service
        serviceCollection.TryAddScoped<BeehiveQueueManager>();
        // Add Ground control service
        serviceCollection.AddTransient<BeehivePool>();
    }

    /// <summary>
    /// Add all the context and custom connections for the beehive ground control
    /// </summary>
    /// <param name="serviceCollection">Service collection</param>
    public static void AddBeehiveGroundControl(this IServiceCollection serviceCollection)
    {
        // Uses a default configuration, so what gets registered depends only on that type's
        // default flag values.
        AddBeehiveGroundControl(serviceCollection, new GroundControlConfiguration());
    }

    /// <summary>
    /// Add all the context and custom connections for the beehive ground control
    /// </summary>
    /// <param name="serviceCollection">Service collection</param>
    /// <param name="configure">Configure the default configuration</param>
    public static void AddBeehiveGroundControl(this IServiceCollection serviceCollection, Action<GroundControlConfiguration> configure)
    {
        // The delegate edits a fresh instance; that same instance is then registered as the
        // singleton.
        var configuration = new GroundControlConfiguration();
        configure(configuration);
        AddBeehiveGroundControl(serviceCollection, configuration);
    }

    /// <summary>
    /// Add all the context and custom connections for the beehive ground control
    /// </summary>
    /// <param name="serviceCollection">Service collection</param>
    /// <param name="configuration">Ground control configuration</param>
    public static void AddBeehiveGroundControl(this IServiceCollection serviceCollection, GroundControlConfiguration configuration)
    {
        // Register the configuration
        serviceCollection.AddSingleton(configuration);

        // Repositories and BeehivePool need ApiaryContext, so turning this off while keeping
        // repositories needs a context registered elsewhere.
        if (configuration.UseDbContext)
        {
            // Register the Apiary context
            serviceCollection.AddApiaryContext("GroundControl", "Apiary");
        }
        if (configuration.UseRepositories)
        {

            AddBeehiveContextRepositories(serviceCollection);
        }

        if (configuration.UseGroundControlHostedService)
        {
            serviceCollection.AddHostedService<GroundControlService>();
        }
    }

    /// <summary>
    /// Call only after AddBeehiveGroundControl, because GetRequiredService throws when the
    /// configuration singleton is missing.
    /// </summary>
    public static void UseBeehiveGroundControl(this WebApplication application)
    {
        var configuration = application.Services.GetRequiredService<GroundControlConfiguration>();
        if (configuration.UseGroundControlHub)
        {
            // Remote agents connect on this path, so changing it disconnects every existing agent.
            application.MapLabsHub<GroundControlHub>("/ground-control");
        }
    }
}
