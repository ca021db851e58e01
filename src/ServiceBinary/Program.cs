/*
 * Hosts Worker as a Windows service named "Test Service", with event-log logging options
 * registered and one shared PM2Service. The raw command-line args go straight to Worker, which
 * reads the PM2 home and bin folders from them.
 */
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using ServiceBinary;

internal class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "Test Service";
        });

        LoggerProviderOptions.RegisterProviderOptions<
            EventLogSettings, EventLogLoggerProvider>(builder.Services);

        builder.Services.AddSingleton<PM2Service>();
        // A factory is needed because Worker's constructor takes the string array of args, which
        // the container cannot resolve on its own.
        builder.Services.AddHostedService((provider) =>
        {
            return new Worker(args,provider.GetService<ILogger<Worker>>(),provider.GetService<PM2Service>());
        });
        var host = builder.Build();
        host.Run();
    }
}
