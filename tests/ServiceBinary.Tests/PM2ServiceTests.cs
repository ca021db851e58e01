/*
 * Integration tests that run PM2 from a stubs folder against a temporary home holding a one-app
 * config and a script. The script writes an "online" marker beside itself and keeps running, so a
 * test can see that the app really started. The Worker tests start the Worker, wait in the fake
 * logger for PM2's launch message, then check marker files. The status test drives PM2Service
 * directly.
 */
using Microsoft.Extensions.Logging.Testing;
using ServiceBinary;
using Xunit;

namespace ServiceBinary.Tests;

// One class: PM2Service sets PM2_HOME and the Worker the current folder for the whole process, so these run one at a time.
public class PM2ServiceTests : IDisposable
{
    /// <summary>
    /// Resolved relative to the test output folder, so it depends on the build output layout.
    /// </summary>
    private static readonly string Pm2Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own home.
    /// </summary>
    private readonly string _pm2Home = Directory.CreateTempSubdirectory("pm2home").FullName;

    public PM2ServiceTests()
    {
        File.WriteAllText(Path.Combine(_pm2Home, "app.js"),
            "require('fs').writeFileSync(__dirname + '/online', ''); setInterval(() => {}, 1000);");
        File.WriteAllText(Path.Combine(_pm2Home, "service.config.json"),
            "{ \"apps\": [ { \"name\": \"app\", \"script\": \"app.js\" } ] }");
    }

    public void Dispose()
    {
        // Stops PM2 for this home before deleting it.
        new PM2Service().stopPM2(_pm2Home, Pm2Bin);
        Directory.Delete(_pm2Home, true);
    }

    private static async Task StartWorker(Worker worker, FakeLogger<Worker> logger)
    {
        await worker.StartAsync(CancellationToken.None);
        // Polls up to 300 times at 100 ms, about 30 s, and returns quietly on timeout, so callers
        // assert for themselves.
        for (var i = 0; i < 300 && !logger.Collector.GetSnapshot().Any(r => r.Message.Contains("App [app] launched")); i++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task WorkerStartsTheAppsAndLogsWhatPM2Prints()
    {
        var logger = new FakeLogger<Worker>();
        var worker = new Worker([_pm2Home, Pm2Bin], logger, new PM2Service());
        await StartWorker(worker, logger);

        Assert.Contains(logger.Collector.GetSnapshot(), r => r.Message.Contains("App [app] launched"));
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(_pm2Home, "online")); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(Path.Combine(_pm2Home, "online")));
        await worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task StoppingTheWorkerKillsPM2()
    {
        var logger = new FakeLogger<Worker>();
        var worker = new Worker([_pm2Home, Pm2Bin], logger, new PM2Service());
        await StartWorker(worker, logger);
        // PM2 leaves pm2.pid in its home while running.
        Assert.True(File.Exists(Path.Combine(_pm2Home, "pm2.pid")));

        await worker.StopAsync(CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(_pm2Home, "pm2.pid")));
    }

    [Fact]
    public void GetStatusListsTheRunningApps()
    {
        // Sets the current folder to the home here, since no Worker runs in this test.
        Directory.SetCurrentDirectory(_pm2Home);
        var service = new PM2Service();
        var ar = service.runPM2(_pm2Home, Pm2Bin);
        // Waits for the start begun by runPM2 before asking for status.
        service.getPS().EndInvoke(ar);

        var status = service.getStatus(_pm2Home, Pm2Bin);

        Assert.Contains(status, line => line.ToString().Contains("app") && line.ToString().Contains("online"));
    }
}
