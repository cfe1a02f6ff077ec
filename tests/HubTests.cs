/*
 * Drives the hub through SignalR clients on the test host. Each check reads the database in a
 * fresh scope to see what a hub call stored. xUnit builds a new test object for each test, so each
 * test has its own assembly name. That keeps one test's rows and BeehivePool's static connected
 * sets apart from another's, though all tests share the class's database. Work the server finishes
 * after a call returns, as on disconnect, is read with WaitForAsync.
 */
using System.Net;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Configuration;
using Aldavo.Labs.Beehive.GroundControl.HostedServices;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Aldavo.Labs.Beehive.GroundControl.Tests;

public class HubTests : IClassFixture<GroundControlFactory>
{
    private readonly GroundControlFactory _factory;
    private readonly string _assembly = $"Hub.Tests.{Guid.NewGuid():N}";

    public HubTests(GroundControlFactory factory) => _factory = factory;

    /// <summary>
    /// AsNoTracking in a fresh scope returns the row as stored now, with its tasks.
    /// </summary>
    private Task<BeehiveInstance> InstanceAsync(HubConnection connection)
        => _factory.ReadAsync(c => c.BeehiveInstances.Include(i => i.Tasks).AsNoTracking()
            .SingleAsync(i => i.ConnectionId == connection.ConnectionId));

    [Fact]
    public async Task StartServesTheHubOnTheSchemaWithTheServiceRunning()
    {
        // CreateClient starts the host. The negotiate request answers 200 only where a hub is
        // mapped on /ground-control.
        var negotiate = await _factory.CreateClient().PostAsync("/ground-control/negotiate?negotiateVersion=1", null);

        Assert.Equal(HttpStatusCode.OK, negotiate.StatusCode);
        // This count succeeds only if the schema exists. No instructions are stored in this
        // class's database, so no assignment exists either.
        Assert.Equal(0, await _factory.ReadAsync(c => c.EnqueuedInstructionsAssignments.CountAsync()));
        Assert.Contains(_factory.Services.GetServices<IHostedService>(), s => s is GroundControlService);
    }

    [Fact]
    public async Task ConfigurationFlagsSwitchPartsOff()
    {
        var services = new ServiceCollection();
        // A bare ServiceCollection lets the registrations be checked without building a host. The
        // tuple assignment turns both switches off.
        services.AddBeehiveGroundControl(c => (c.UseRepositories, c.UseGroundControlHostedService) = (false, false));
        // ConfigureTestServices runs after the program's registrations, so this configuration is
        // the last registered and the one a single resolve returns. The derived factory keeps the
        // factory's database setting.
        using var withoutHub = _factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton(new GroundControlConfiguration { UseGroundControlHub = false })));

        var negotiate = await withoutHub.CreateClient().PostAsync("/ground-control/negotiate?negotiateVersion=1", null);

        // With the hub switched off, nothing answers the negotiate path.
        Assert.Equal(HttpStatusCode.NotFound, negotiate.StatusCode);
        Assert.DoesNotContain(services, s => s.ServiceType == typeof(BeehivePool) || s.ServiceType == typeof(IHostedService));
    }

    [Fact]
    public async Task ConnectRegistersTheRunningInstanceOnce()
    {
        await using var connection = await _factory.ConnectAsync(_assembly);

        var instance = await InstanceAsync(connection);
        var beehive = await _factory.ReadAsync(c => c.Beehives.SingleAsync(b => b.Assembly == _assembly));
        // Registers the same connection a second time. Instance and beehive were read before, so
        // the asserts on them describe the first registration, and Single shows that the repeat
        // added no second entry.
        await _factory.InScopeAsync<BeehivePool, BeehiveInstance>(p => p.RegisterBeehiveConnectedAsync(_assembly, connection.ConnectionId!));

        Assert.Equal(BeehiveInstanceState.Running, instance.State);
        Assert.NotNull(instance.LastHeartBeat);
        Assert.NotNull(beehive.LastConnectionAt);
        Assert.Single(BeehivePool.GetConnectedInstances(_assembly));
    }

    [Fact]
    public async Task ConnectWithoutAssemblyIsAbortedAndStoresNothing()
    {
        var before = await _factory.ReadAsync(c => c.BeehiveInstances.CountAsync());
        var connection = _factory.Connection("");
        var closed = new TaskCompletionSource();
        // Closing shows up either as the Closed event, after the server aborts a started
        // connection, or as StartAsync throwing. Both complete the same source, and WaitAsync
        // throws after 15 s if neither comes.
        connection.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };

        try { await connection.StartAsync(); } catch (Exception) { closed.TrySetResult(); }
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(15));

        // Counts every assembly's rows. xUnit runs one class's tests one at a time, so no other
        // test adds rows meanwhile.
        Assert.Equal(before, await _factory.ReadAsync(c => c.BeehiveInstances.CountAsync()));
    }

    [Fact]
    public async Task HostingStoresTheHostAndReplacesTheTasks()
    {
        await using var connection = await _factory.ConnectAsync(_assembly, "Backup", "Cleanup");

        // A second hosting call on a connection that already offered Backup and Cleanup.
        await connection.InvokeAsync("BeehiveInstanceHosting", new
        {
            HostingMachineName = "hive-01", HostingOs = "Linux", HostingOsArchitecture = "X64",
            HostingMachineTotalPhysicalMemory = 8L << 30, HostingMachineNetFramework = ".NET 10",
            AvailableTasks = new[] { "Cleanup", "Report" }
        });
        var instance = await InstanceAsync(connection);

        Assert.Equal(("hive-01", "Linux", "X64", 8L << 30, ".NET 10"), (instance.HostingMachineName, instance.HostingOs,
            instance.HostingOsArchitecture, instance.HostingMachineTotalPhysicalMemory, instance.HostingMachineNetFramework));
        // Backup is gone, so hosting replaces the task list instead of adding to it. Order() is
        // needed because rows come back in no set order.
        Assert.Equal(new[] { "Cleanup", "Report" }, instance.Tasks.Select(t => t.Source).Order());
    }

    [Fact]
    public async Task HeartBeatAndMetricsMoveTheHeartBeat()
    {
        await using var connection = await _factory.ConnectAsync(_assembly);
        // Connecting already sets a heartbeat, so this is the baseline.
        var connected = (await InstanceAsync(connection)).LastHeartBeat;

        await connection.InvokeAsync("BeehiveInstanceHeartBeat");
        var afterHeartBeat = (await InstanceAsync(connection)).LastHeartBeat;
        await connection.InvokeAsync("BeehiveInstanceMetrics", new { CpuUsage = 42.5, MemoryUsage = 1L << 20 });
        var afterMetrics = (await InstanceAsync(connection)).LastHeartBeat;
        var metric = await _factory.ReadAsync(c => c.BeehiveInstanceMetrics.SingleAsync(m => m.ConnectionId == connection.ConnectionId));

        // Strict comparisons: each call must store a later time than the read before it.
        Assert.True(afterHeartBeat > connected);
        Assert.True(afterMetrics > afterHeartBeat);
        // 1L << 20 is 1,048,576 bytes. SingleAsync above also checks that exactly one metric row
        // was stored for this connection.
        Assert.Equal((42.5, 1L << 20), (metric.CpuUsage, metric.MemoryUsage));
    }

    [Fact]
    public async Task DisconnectMarksTheInstanceAndDropsItsTasks()
    {
        // No await using here, because the test disposes the connection itself to cause the
        // disconnect.
        var connection = await _factory.ConnectAsync(_assembly, "Backup");
        var connectionId = connection.ConnectionId;

        // The server handles the disconnect after the client stops, so the row is polled rather
        // than read once.
        await connection.DisposeAsync();
        // Waits for both changes, which may land at different times. WaitForAsync returns the last
        // read even after 15 s, so the asserts show what was left.
        var instance = await _factory.WaitForAsync(c => c.BeehiveInstances.Include(i => i.Tasks).AsNoTracking()
            .SingleAsync(i => i.ConnectionId == connectionId), i => i.State == BeehiveInstanceState.Disconnected && i.Tasks.Count == 0);

        Assert.Equal(BeehiveInstanceState.Disconnected, instance.State);
        Assert.Empty(instance.Tasks);
        Assert.DoesNotContain(BeehivePool.GetConnectedInstances(_assembly), i => i.ConnectionId == connectionId);
    }
}
