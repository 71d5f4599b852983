// VelocityServiceHost - the headless Windows Service entry point for Velocity.
// It runs the schedule agent without the desktop UI.
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Velocity.Services;

public static class VelocityServiceHost
{
    public static void Run(string[] args)
    {
        // If bootstrap fails, Run rethrows, so the host is never built.
        try { DatabaseBootstrap.Ensure(); }
        catch (Exception ex)
        {
            // A service that dies before Build() leaves no log, so write a best-effort note before rethrowing.
            try { new ScheduleService().Note("FATAL: database bootstrap failed: " + ex.Message); } catch { }
            throw;
        }
        var builder = Host.CreateApplicationBuilder(args);
        // Sets the name the host reports when running as a Windows service.
        builder.Services.AddWindowsService(o => o.ServiceName = "Velocity Enterprise Backup Suite");
        builder.Services.AddHostedService<VelocityServiceWorker>();
        builder.Build().Run();
    }
}

public sealed class VelocityServiceWorker : BackgroundService
{
    private readonly IHostApplicationLifetime _lifetime;
    private ScheduleAgent? _agent;

    public VelocityServiceWorker(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        await System.Threading.Tasks.Task.Yield();   // ExecuteAsync runs on the host startup path; don't touch SQL synchronously inside it.
        try { new ScheduleService().Note("==== Velocity Enterprise Backup Suite service started ===="); } catch { }
        try { ServiceMetadata.StampBestEffort(); } catch { }
        // Kept in a field so StopAsync can stop it. If StopAsync runs before this line, _agent is
        // still null and nothing is stopped.
        _agent = new ScheduleAgent();
        UpdateState.WriteStarted("service");
        // On a licence hold the agent pauses backups; the service keeps running and logs the verdict.
        _agent.LicenseHalted += verdict =>
        {
            try { new ScheduleService().Note($"==== licence hold: backups paused, service stays running and re-checks - {verdict} ===="); } catch { }
        };
        _agent.Start(5);
        // After starting the agent, the worker only idles until the host cancels stoppingToken.
        try { await System.Threading.Tasks.Task.Delay(System.Threading.Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    public override async System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The agent is stopped before base.StopAsync, which cancels stoppingToken and waits for
        // ExecuteAsync to finish.
        try { _agent?.Stop(); } catch { }
        try { new ScheduleService().Note("==== Velocity Enterprise Backup Suite service stopped ===="); } catch { }
        await base.StopAsync(cancellationToken);
    }
}
