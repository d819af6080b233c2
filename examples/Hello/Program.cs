using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using System;
using System.Threading;
using System.Threading.Tasks;

// The shortest program on the module host: one module that registers one task, run by ModuleRunner
// (interactive console, -service, -register, -start, -stop, -unregister, -help, -silent, -autoexit).
class HelloModule : ModuleBase
{
    public override string Name => "Hello";

    public override void Initialize(IModuleHost host, IServiceCollection services)
    {
        base.Initialize(host, services);
        services.AddSingleton<IModuleTask, HelloTask>();
    }
}

class HelloTask : ModuleTask
{
    readonly ILogger Logger;

    public HelloTask(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        Logger = loggerFactory.CreateLogger<HelloTask>();
    }

    protected override async Task OnWorkAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Logger.LogInformation("Hello at {time}", DateTime.Now);
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
        }
    }
}

static class Program
{
    static int Main(string[] args)
    {
        var host = new ModuleHost("Hello", args);
        host.AddModule(new HelloModule());
        return new ModuleRunner(host).Run();
    }
}
