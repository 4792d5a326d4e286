/*
 * Runs the built UpdateMonitor.exe under mono in its probe, launch and watch modes. Each test
 * writes a receipt, and sometimes a reporting context, into a temporary folder per test instance.
 * It then checks the exit code, the stage stored in install-result.json, or the report files and a
 * stub server's log. Processes started through Start are kept in started so that Dispose can end
 * them before it deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

// Runs the built UpdateMonitor.exe under mono, as the desktop application runs it, on receipts
// written into a temporary folder.
public class UpdateMonitorTests : IDisposable
{
    private const string RequestId = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";
    private const string AttemptId = "0b9c2f0e-4d5a-4c1e-9f6e-2a7b3c4d5e6f";
    private const string ReportPath = "/v1/desktop/update-diagnostics/report";
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Helper = Path.Combine(Root, "out", "UpdateMonitor.exe");
    private readonly string directory = Directory.CreateTempSubdirectory("update-monitor-").FullName;
    private readonly List<Process> started = new();

    public void Dispose()
    {
        // Kill(true) also ends descendants, so sleep targets and the Python stub stop before the
        // folder they use is removed.
        foreach (var process in started) { process.Kill(true); process.Dispose(); }
        Directory.Delete(directory, true);
    }

    [Fact]
    public void ProbeReportsWhetherTheNewVersionStarted()
    {
        // The receipt names a parent process that has already exited and sets forceRun, so probe
        // can decide at once; with no startup file present it records target_did_not_start.
        string receipt = WriteReceipt(directory, GonePid(), "1.0.0.0", true);
        Assert.Equal(0, Run("probe", receipt));
        Assert.Equal("target_did_not_start", Stage(directory));

        // A startup-<requestId>.json file with stage "started" is what moves the second probe to
        // target_started.
        File.WriteAllText(Path.Combine(directory, "startup-" + RequestId + ".json"),
            JsonSerializer.Serialize(new { requestId = RequestId, version = "1.0.0.0", stage = "started" }));
        Assert.Equal(0, Run("probe", receipt));
        Assert.Equal("target_started", Stage(directory));
    }

    [Fact]
    public void ExitCodesTellBadArgumentsFromInvalidReceipts()
    {
        string receipt = WriteReceipt(directory, GonePid(), "1.0.0.0", false);
        // Exit code 2 covers a missing mode, a missing receipt path and an unknown mode; exit code
        // 3 covers a receipt that cannot be used.
        Assert.Equal(2, Run());
        Assert.Equal(2, Run("probe"));
        Assert.Equal(2, Run("repair", receipt));
        Assert.Equal(3, Run("probe", Path.Combine(directory, "missing.json")));
        File.WriteAllText(receipt, File.ReadAllText(receipt).Replace(RequestId, "not-a-guid"));
        Assert.Equal(3, Run("probe", receipt));
        // A bare file name instead of the full Helper path must also be rejected with 3.
        receipt = WriteReceipt(directory, GonePid(), "1.0.0.0", false, executable: "UpdateMonitor.exe");
        Assert.Equal(3, Run("probe", receipt));
    }

    [Fact]
    public void LaunchStartsAHiddenWatcherThatHonoursCancellation()
    {
        // A live sleep process stands in as the parent, so the launched watcher keeps waiting
        // instead of finishing.
        string receipt = WriteReceipt(directory, Start("sleep", "300").Id, "1.0.0.0", false);
        Assert.Equal(0, Run("launch", receipt));
        Assert.Equal("monitor_started", Stage(directory));
        // The watcher is found by its command line, which holds the receipt path.
        Assert.True(WatcherRunning(receipt));

        // An empty cancelled-<requestId> file is the cancellation signal; both the stage change
        // and the watcher's exit must happen within 5000 ms.
        File.WriteAllText(Path.Combine(directory, "cancelled-" + RequestId), "");
        Assert.True(SpinWait.SpinUntil(() => Stage(directory) == "install_cancelled", 5000));
        Assert.True(SpinWait.SpinUntil(() => !WatcherRunning(receipt), 5000));
    }

    [Fact]
    public void WatchShowsTheRepairBoxWhenTheTargetVersionNeverArrives()
    {
        string receipt = WriteReceipt(directory, GonePid(), "9.9.9.9", false);
        var watch = Start("mono", Helper, "watch", receipt);
        // Stderr is read to the end before WaitForExit because it is redirected and a full pipe
        // could stall the helper; the read returns once the helper closes stderr.
        string errors = watch.StandardError.ReadToEnd();
        Assert.True(watch.WaitForExit(240_000));
        Assert.Equal(0, watch.ExitCode);
        Assert.Equal("unexpected_executable_version", Stage(directory));
        Assert.Contains("could not verify its update (unexpected_executable_version)", errors);
    }

    [Fact]
    public void DiagnosticsDeliverEachStageOnceWithThePermit()
    {
        string log = Path.Combine(directory, "server.log");
        string endpoint = StartServer(log);
        string permit = WriteContext(directory, endpoint, DateTimeOffset.UtcNow.AddHours(1));
        // Passing AttemptId ties the receipt to the reporting-<AttemptId>.json context written
        // above.
        Assert.Equal(0, Run("probe", WriteReceipt(directory, GonePid(), "1.0.0.0", true, AttemptId)));

        var received = File.ReadAllLines(log).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        // The stages are sorted, so delivery order is free, but exactly these three must arrive,
        // each once.
        Assert.Equal(new[] { "application_exited", "monitor_started", "target_did_not_start" },
            received.Select(report => report.GetProperty("stage").GetString()).Order());
        Assert.All(received, report => Assert.Equal(permit, report.GetProperty("permit").GetString()));
        // A .delivered file next to each report marks it as sent.
        Assert.All(Reports(directory), file => Assert.True(File.Exists(file + ".delivered")));
    }

    [Fact]
    public void DiagnosticsStayQueuedWithAnExpiredPermitOrARemotePlainHttpEndpoint()
    {
        string log = Path.Combine(directory, "server.log");
        string local = StartServer(log);
        // One context is local with a permit that expired a minute ago; the other is a plain-http
        // remote host with a valid permit.
        var contexts = new[] {
            (local, DateTimeOffset.UtcNow.AddMinutes(-1)),
            ("http://diagnostics.example" + ReportPath, DateTimeOffset.UtcNow.AddHours(1)) };
        foreach (var (endpoint, expiresAt) in contexts)
        {
            // Each context gets its own subfolder, named from its expiry ticks, so their receipts
            // and reports stay apart.
            string folder = Directory.CreateDirectory(Path.Combine(directory, expiresAt.Ticks.ToString())).FullName;
            WriteContext(folder, endpoint, expiresAt);
            Assert.Equal(0, Run("probe", WriteReceipt(folder, GonePid(), "1.0.0.0", true, AttemptId)));
            // All three reports are still written, even though none may be sent.
            Assert.Equal(3, Reports(folder).Length);
            Assert.All(Reports(folder), file => Assert.False(File.Exists(file + ".delivered")));
        }
        // The local stub must never have logged a request.
        Assert.False(File.Exists(log));
    }

    private static string FindRoot(string path) =>
        File.Exists(Path.Combine(path, "src", "UpdateMonitor.csproj")) ? path : FindRoot(Path.GetDirectoryName(path)!);

    private static string WriteReceipt(string folder, int parentPid, string targetVersion, bool forceRun,
        string? reportingAttemptId = null, string? executable = null)
    {
        string path = Path.Combine(folder, "receipt.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new {
            requestId = RequestId, targetVersion, executable = executable ?? Helper, parentPid, forceRun,
            reportingAttemptId }));
        return path;
    }

    private static string WriteContext(string folder, string endpoint, DateTimeOffset expiresAt)
    {
        // The permit is unique for each call, so the tests can match the exact value the server
        // received.
        string permit = "selrinor-update-report-v1." + Guid.NewGuid();
        File.WriteAllText(Path.Combine(folder, "reporting-" + AttemptId + ".json"), JsonSerializer.Serialize(new {
            attemptId = AttemptId, endpoint, expiresAt = expiresAt.ToString("o"), permit }));
        return permit;
    }

    private static string Stage(string folder) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "install-result.json")))
            .RootElement.GetProperty("stage").GetString()!;

    private static string[] Reports(string folder) =>
        Directory.GetFiles(folder, "report-" + AttemptId + "-*.json");

    private static int GonePid()
    {
        // The pid belongs to a process that has already exited, which makes the monitor treat the
        // parent as gone.
        using var process = Process.Start("true");
        process.WaitForExit();
        return process.Id;
    }

    private static bool WatcherRunning(string receipt) =>
        Directory.GetDirectories("/proc").Any(process =>
        {
            // Entries under /proc can disappear between listing and reading, so an IOException
            // counts as "not this process".
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(receipt); }
            catch (IOException) { return false; }
        });

    private int Run(params string[] args)
    {
        // Helper is placed before the mode arguments, so mono runs the helper with them.
        var process = Start("mono", [Helper, .. args]);
        process.WaitForExit();
        return process.ExitCode;
    }

    private Process Start(string program, params string[] args)
    {
        // Stderr is redirected for every child, but only the watch test reads it.
        var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardError = true })!;
        started.Add(process);
        return process;
    }

    private string StartServer(string log)
    {
        // Port 0 lets the OS pick a free port, which is then released for the Python stub to bind;
        // connections are retried for up to 5000 ms until the stub accepts one.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("python3", Path.Combine(Root, "stubs", "diagnostics_server.py"), port.ToString(), log);
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }, 5000));
        return "http://127.0.0.1:" + port + ReportPath;
    }
}
