/*
 * Runs as a background service that changes into the PM2 home folder, starts pm2 and logs its
 * output. It then idles until the host asks it to stop, and at that point deletes and kills all
 * pm2 processes. The home and bin paths come from the first two args.
 */
using System.Management.Automation;

namespace ServiceBinary;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly PM2Service _pm2Service;
    private readonly string _pm2Home;
    private readonly string _pm2Bin;

    public Worker(string[] args,ILogger<Worker> logger, PM2Service pm2Service)
    {
        _logger = logger;
        _pm2Service = pm2Service;
        // args[0] is the PM2 home and args[1] the folder holding pm2.ps1; fewer than two args
        // throws here.
        _pm2Home = args[0].Trim();
        _pm2Bin = args[1].Trim();
        _logger.LogWarning(string.Join(",", args));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.SetCurrentDirectory(_pm2Home);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogWarning("Worker running at: {time} in: {pm2Home}", DateTimeOffset.Now, _pm2Home);
        }
        var ar = _pm2Service.runPM2(_pm2Home, _pm2Bin);
        var ps = _pm2Service.getPS();
        // EndInvoke blocks until pm2 start finishes, so the idle loop begins only after the
        // startup output is logged.
        var output = ps?.EndInvoke(ar);
        foreach (var line in output ?? new PSDataCollection<PSObject>())
        {
            _logger.LogWarning(line.ToString());
        }
        // Task.Delay throws when the token is cancelled, and catching that exits the loop without
        // waiting out the 3 seconds.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(3000, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
        _logger.LogWarning("Stopping PM2");
        // Runs only after cancellation, so pm2 is shut down as the service stops.
        _pm2Service.stopPM2(_pm2Home, _pm2Bin);
    }
}
