/*
 * Supervises an application update described by a JSON receipt. The launch mode starts a hidden
 * copy of this program in watch mode and waits for it to confirm it is running. The watcher waits
 * for the parent application to exit, then checks the installed executable's file version and, if
 * asked, a startup marker, writing each stage to install-result.json. Launch, watcher and
 * application coordinate only through files in the receipt's directory, and stages are also queued
 * as report files and posted to a diagnostics endpoint when a valid reporting context exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

internal static class UpdateMonitor
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr owner, string message, string title, uint type);

    /// <summary>
    /// Exit codes: 0 for a finished run, 1 when watching fails, 2 for bad arguments, 3 for any
    /// exception outside watching (an invalid receipt included), 4 when the watcher cannot start or
    /// exits early, 5 when it gives no sign within five seconds.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            // Expects exactly a mode and a receipt path; the path is made absolute so the
            // relaunched watcher resolves the same file.
            if (args.Length != 2) return 2;
            var monitor = new Monitor(Path.GetFullPath(args[1]));
            switch (args[0])
            {
                case "launch": return monitor.Launch();
                // Watch allows 60 seconds for the application to exit and 180 seconds for the
                // installation to verify, then shows the repair dialog on failure.
                case "watch": return monitor.Watch(60, 180, true);
                // Probe uses one-second limits and never shows a dialog.
                case "probe": return monitor.Watch(1, 1, false);
                default: return 2;
            }
        }
        catch { return 3; }
    }

    private sealed class Monitor
    {
        private readonly string requestPath;
        private readonly string directory;
        private readonly string resultPath;
        private readonly string cancellationPath;
        private readonly UpdateReceipt request;
        private readonly UpdateMonitorReports reports;

        /// <summary>
        /// Rejects the receipt unless requestId is a hyphenated GUID, parentPid is positive,
        /// targetVersion is non-blank and executable is a rooted path.
        /// </summary>
        public Monitor(string path)
        {
            requestPath = path;
            directory = Path.GetDirectoryName(path);
            request = Read<UpdateReceipt>(path);
            Guid id;
            if (request == null || !Guid.TryParseExact(request.requestId, "D", out id)
                || request.parentPid <= 0 || string.IsNullOrWhiteSpace(request.targetVersion)
                || !Path.IsPathRooted(request.executable))
            {
                throw new InvalidDataException("Invalid update receipt.");
            }
            resultPath = Path.Combine(directory, "install-result.json");
            // Any process can cancel this request by creating this marker file; the watcher only
            // checks that it exists.
            cancellationPath = Path.Combine(directory, "cancelled-" + request.requestId);
            reports = new UpdateMonitorReports(directory, requestPath, request);
        }

        public int Launch()
        {
            // Restarts this same program in watch mode on the same receipt, in a hidden window.
            string helper = System.Reflection.Assembly.GetEntryAssembly().Location;
            var start = new ProcessStartInfo(helper, "watch \"" + requestPath + "\"");
            start.UseShellExecute = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(start))
            {
                if (process == null) return 4;
                var timer = Stopwatch.StartNew();
                // Polls about every 100 ms, so roughly 50 checks before giving up after five
                // seconds.
                while (timer.ElapsedMilliseconds < 5000)
                {
                    if (process.HasExited) return 4;
                    var result = TryRead<Startup>(resultPath);
                    // The requestId check ignores a leftover result file from an earlier request.
                    if (result != null && result.requestId == request.requestId
                        && result.stage == "monitor_started") return 0;
                    Thread.Sleep(100);
                }
                return 5;
            }
        }

        /// <summary>
        /// Runs in two phases, waiting for the parent to exit and then polling the installation,
        /// checking for cancellation before each step. Every terminal stage goes through Complete,
        /// so the result file always ends with the last stage reached.
        /// </summary>
        public int Watch(int exitSeconds, int installSeconds, bool showRepair)
        {
            bool applicationExited = false;
            try
            {
                // A parent that no longer exists yields null, which skips the wait and counts as
                // already exited.
                using (Process parent = FindProcess(request.parentPid))
                {
                    // This is the stage Launch polls for; writing it first lets the launcher
                    // return 0.
                    WriteResult("monitor_started");
                    var exitTimer = Stopwatch.StartNew();
                    while (parent != null && !parent.HasExited)
                    {
                        if (Cancelled()) return Complete("install_cancelled");
                        if (exitTimer.Elapsed.TotalSeconds >= exitSeconds)
                            return Complete("application_did_not_exit");
                        reports.Send();
                        parent.WaitForExit(250);
                    }
                }

                // Checked again because cancellation may arrive just as the parent exits.
                if (Cancelled()) return Complete("install_cancelled");
                applicationExited = true;
                WriteResult("application_exited");
                var installTimer = Stopwatch.StartNew();
                string terminal;
                // The do-while inspects at least once even when installSeconds has already
                // elapsed, as in probe mode.
                do
                {
                    if (Cancelled()) return Complete("install_cancelled");
                    terminal = InspectInstallation();
                    // Only these two stages count as success; any other stage is retried until the
                    // install timer runs out.
                    if (terminal == "target_started" || terminal == "installed_awaiting_startup")
                        return Complete(terminal);
                    reports.Send();
                    Thread.Sleep(250);
                }
                while (installTimer.Elapsed.TotalSeconds < installSeconds);

                // The last non-success stage seen becomes the final result, yet the exit code
                // stays 0.
                Complete(terminal);
                if (showRepair) ShowRepair(terminal);
                return 0;
            }
            catch
            {
                // Writing the error stage may itself throw, for example on a locked result file;
                // that is ignored so exit code 1 is still returned.
                try { Complete("monitor_error"); }
                catch { }
                // The dialog is skipped if the failure came before the application exited.
                if (showRepair && applicationExited) ShowRepair("monitor_error");
                return 1;
            }
        }

        /// <summary>
        /// Returns a stage name; a failed file or version read becomes inspection_unavailable,
        /// which Watch keeps retrying.
        /// </summary>
        private string InspectInstallation()
        {
            try
            {
                if (!File.Exists(request.executable)) return "executable_missing";
                string version = FileVersionInfo.GetVersionInfo(request.executable).FileVersion;
                if (!string.Equals(version, request.targetVersion, StringComparison.Ordinal))
                    return "unexpected_executable_version";
                // Without forceRun, a matching version alone completes the update.
                if (!request.forceRun) return "installed_awaiting_startup";
                string startupPath = Path.Combine(directory, "startup-" + request.requestId + ".json");
                if (!File.Exists(startupPath)) return "target_did_not_start";
                var startup = Read<Startup>(startupPath);
                // The startup marker must name both this request and the target version.
                return startup != null && startup.requestId == request.requestId
                    && startup.version == request.targetVersion ? "target_started" : "target_did_not_start";
            }
            catch { return "inspection_unavailable"; }
        }

        private bool Cancelled()
        {
            return File.Exists(cancellationPath);
        }

        /// <summary>
        /// Returns 0 so terminal stages become the process exit code.
        /// </summary>
        private int Complete(string stage)
        {
            WriteResult(stage);
            reports.Send();
            return 0;
        }

        private void WriteResult(string stage)
        {
            // The temporary name includes requestId so two requests sharing a directory do not
            // clash on it.
            string temporaryPath = resultPath + "." + request.requestId + ".tmp";
            File.WriteAllText(temporaryPath, Json.Serialize(new {
                requestId = request.requestId, targetVersion = request.targetVersion,
                stage = stage, occurredAt = DateTime.UtcNow.ToString("o")
            }));
            // Writing to a temporary file first means readers such as Launch never see a
            // half-written result.
            if (File.Exists(resultPath)) File.Replace(temporaryPath, resultPath, null);
            else File.Move(temporaryPath, resultPath);
            reports.Queue(stage);
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no such process runs, which maps to null.
    /// </summary>
    private static Process FindProcess(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
    }

    internal static T Read<T>(string path) where T : class
    {
        return Json.Deserialize<T>(File.ReadAllText(path));
    }

    /// <summary>
    /// Any read or parse failure becomes null, so callers treat missing and malformed files alike.
    /// </summary>
    internal static T TryRead<T>(string path) where T : class
    {
        try { return Read<T>(path); } catch { return null; }
    }

    private static void ShowRepair(string stage)
    {
        MessageBox(IntPtr.Zero,
            "SELRINOR could not verify its update (" + stage + "). Download the signed setup from https://updates.example/download/ and install over the existing application. Keep your SELRINOR data in place.",
            "SELRINOR update needs repair", 0x00000030);
    }

    /// <summary>
    /// Used to read both install-result.json and the startup marker; each read uses only some of
    /// its fields.
    /// </summary>
    private sealed class Startup
    {
        public string requestId { get; set; }
        public string version { get; set; }
        public string stage { get; set; }
    }
}

internal sealed class UpdateReceipt
{
    public string requestId { get; set; }
    public string targetVersion { get; set; }
    public string executable { get; set; }
    public int parentPid { get; set; }
    public bool forceRun { get; set; }
    /// <summary>
    /// May be absent at first; UpdateMonitorReports rereads the receipt later to pick it up.
    /// </summary>
    public string reportingAttemptId { get; set; }
}

/// <summary>
/// Turns stages into per-attempt report files and delivers them over HTTP, swallowing every error
/// so reporting can never fail the update.
/// </summary>
internal sealed class UpdateMonitorReports
{
    private const string ReportPath = "/v1/desktop/update-diagnostics/report";
    private const string PermitPrefix = "selrinor-update-report-v1.";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private readonly string directory;
    private readonly string requestPath;
    private readonly UpdateReceipt request;
    private string reportingAttemptId;

    public UpdateMonitorReports(string directory, string requestPath, UpdateReceipt request)
    {
        this.directory = directory;
        this.requestPath = requestPath;
        this.request = request;
        reportingAttemptId = request.reportingAttemptId;
    }

    private static bool IsId(string value)
    {
        Guid parsed;
        return Guid.TryParseExact(value, "D", out parsed);
    }

    /// <summary>
    /// Rereads the receipt from disk while no valid attempt id is cached, accepting one only from
    /// the same request; once found, it is kept.
    /// </summary>
    private string ReportingId()
    {
        if (!IsId(reportingAttemptId))
        {
            var latest = UpdateMonitor.TryRead<UpdateReceipt>(requestPath);
            if (latest != null && latest.requestId == request.requestId && IsId(latest.reportingAttemptId))
                reportingAttemptId = latest.reportingAttemptId;
        }
        return IsId(reportingAttemptId) ? reportingAttemptId : null;
    }

    public void Queue(string stage)
    {
        try
        {
            string attemptId = ReportingId();
            if (attemptId == null) return;
            // Without the reporting context file, stages are not queued at all.
            if (!File.Exists(Path.Combine(directory, "reporting-" + attemptId + ".json"))) return;
            string path = Path.Combine(directory, "report-" + attemptId + "-" + stage + ".json");
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(new {
                attemptId = attemptId, stage = stage, occurredAt = DateTime.UtcNow.ToString("o")
            }));
            // CreateNew makes each stage a single file per attempt; a repeated stage fails to
            // create and is silently dropped.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                stream.Write(bytes, 0, bytes.Length);
        }
        catch { }
    }

    /// <summary>
    /// Sends nothing unless the context matches the attempt, the permit has the expected prefix and
    /// is at most 4096 characters, it has not expired, and the endpoint is an absolute URL without
    /// user info, query or fragment, ending in the report path, over HTTPS or loopback HTTP.
    /// </summary>
    public void Send()
    {
        try
        {
            string attemptId = ReportingId();
            if (attemptId == null) return;
            var context = UpdateMonitor.TryRead<Context>(Path.Combine(
                directory, "reporting-" + attemptId + ".json"));
            Uri endpoint;
            DateTimeOffset expiresAt;
            if (context == null || context.attemptId != attemptId || string.IsNullOrEmpty(context.permit)
                || !context.permit.StartsWith(PermitPrefix, StringComparison.Ordinal) || context.permit.Length > 4096
                || !DateTimeOffset.TryParse(context.expiresAt, out expiresAt) || expiresAt <= DateTimeOffset.UtcNow
                || !Uri.TryCreate(context.endpoint, UriKind.Absolute, out endpoint)
                || endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0
                || !endpoint.AbsolutePath.EndsWith(ReportPath, StringComparison.Ordinal)
                || (endpoint.Scheme != Uri.UriSchemeHttps && (endpoint.Scheme != Uri.UriSchemeHttp
                    || !endpoint.IsLoopback)))
                return;
            // This sets TLS 1.2 for the whole process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // At most four undelivered files are tried per call; an unreadable file still uses up
            // one try.
            int attempts = 4;
            foreach (var file in Directory.EnumerateFiles(directory, "report-" + attemptId + "-*.json"))
            {
                // A delivered report is marked by a sidecar file rather than deleted, so later
                // calls skip it.
                if (File.Exists(file + ".delivered")) continue;
                if (attempts-- == 0) break;
                var report = UpdateMonitor.TryRead<Report>(file);
                if (report == null || report.attemptId != attemptId) continue;
                byte[] body = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(new {
                    permit = context.permit, stage = report.stage, occurredAt = report.occurredAt
                }));
                var request = System.Net.WebRequest.CreateHttp(endpoint);
                request.Method = "POST";
                request.ContentType = "application/json";
                // Redirects are refused so the permit is sent only to the validated endpoint.
                request.AllowAutoRedirect = false;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                // Only 202 marks delivery; an error status throws, and the outer catch drops the
                // rest of this batch until the next Send.
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                    if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                        File.WriteAllText(file + ".delivered", "delivered");
            }
        }
        catch { }
    }

    /// <summary>
    /// Shape of reporting-&lt;attemptId&gt;.json, which supplies the endpoint and permit.
    /// </summary>
    private sealed class Context
    {
        public string attemptId { get; set; }
        public string endpoint { get; set; }
        public string expiresAt { get; set; }
        public string permit { get; set; }
    }

    /// <summary>
    /// Shape of each queued report-&lt;attemptId&gt;-&lt;stage&gt;.json file.
    /// </summary>
    private sealed class Report
    {
        public string attemptId { get; set; }
        public string stage { get; set; }
        public string occurredAt { get; set; }
    }
}
