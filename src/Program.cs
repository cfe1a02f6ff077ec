/*
 * Builds the host with a console Serilog logger, SignalR and ground control. It creates the apiary
 * schema if missing before Run starts the hosted services, then serves.
 */
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.GroundControl;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddBeehiveGroundControl();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ApiaryContext>().Database.EnsureCreated();
}
app.UseBeehiveGroundControl();
app.Run();
