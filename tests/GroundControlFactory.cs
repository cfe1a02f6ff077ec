using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Labs.Beehive.GroundControl.Tests;

/// <summary>
/// The program as Program.cs joins it, on a database of its own (dropped at the end), and beehive
/// instances talking to its hub with the SignalR client.
/// </summary>
public class GroundControlFactory : WebApplicationFactory<Program>
{
    private readonly string _connectionString =
        $"Host=localhost;Database=ground_control_test_{Guid.NewGuid():N};Username=postgres;Password=postgres";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("ConnectionStrings:Apiary", _connectionString);

    public HubConnection Connection(string assembly) => new HubConnectionBuilder()
        .WithUrl(new Uri(Server.BaseAddress, $"ground-control?assembly={assembly}"), options =>
        {
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
        })
        .Build();

    public async Task<HubConnection> ConnectAsync(string assembly, params string[] availableTasks)
    {
        var connection = Connection(assembly);
        await connection.StartAsync();
        // The handshake ends before the hub has registered the instance.
        SpinWait.SpinUntil(() => BeehivePool.IsConnected(connection.ConnectionId!), TimeSpan.FromSeconds(15));
        if (availableTasks.Length > 0)
        {
            await connection.InvokeAsync("BeehiveInstanceHosting", new { AvailableTasks = availableTasks });
        }
        return connection;
    }

    public async Task<T> InScopeAsync<TService, T>(Func<TService, Task<T>> action) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public Task<T> ReadAsync<T>(Func<ApiaryContext, Task<T>> read) => InScopeAsync(read);

    /// <summary>Reads until the value fits, for what the program does in the background; gives up after 15 s.</summary>
    public async Task<T> WaitForAsync<T>(Func<ApiaryContext, Task<T>> read, Func<T, bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        var value = await ReadAsync(read);
        while (!until(value) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            value = await ReadAsync(read);
        }
        return value;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await using var context = new ApiaryContext(new DbContextOptionsBuilder<ApiaryContext>().UseNpgsql(_connectionString).Options);
        await context.Database.EnsureDeletedAsync();
    }
}
