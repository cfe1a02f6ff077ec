using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Aldavo.Labs.Beehive.ApiaryEntities;

public static class ApiaryContextExtensions
{
    /// <summary>
    /// Registers ApiaryContext (scoped) on PostgreSQL, with the configuration's connection string of
    /// that name; the application name is set on the connection.
    /// </summary>
    public static void AddApiaryContext(this IServiceCollection serviceCollection, string applicationName, string connectionStringName)
    {
        serviceCollection.AddDbContext<ApiaryContext>((serviceProvider, options) => options.UseNpgsql(
            new NpgsqlConnectionStringBuilder(serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString(connectionStringName))
            {
                ApplicationName = applicationName
            }.ConnectionString));
    }
}
