// Each job's test runs the built launcher in an install folder laid out as by stubs/start.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests : IDisposable
{
    const string Url = "http://127.0.0.1:5180";
    const string Bundled = "install/runtime/node/node.exe";
    const string Cached = "home/.cache/codex-runtimes/codex-primary-runtime/dependencies/node/bin/node.exe";
    const string Local = "home/.local/share/Programs/nodejs/node.exe";
    const string Health = "{\"app\":\"jalbetor-site-editor\",\"version\":\"0.5.0\"}";
    const string Older = "An older editor is open. Save your work, close its browser tabs, wait a few seconds, then open this version again.";
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory + "/", Stubs = Built + "../../../../stubs";
    readonly string root = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;

    /// <summary>
    /// Lays out each test's root: install holds the built launcher and the stub server.js, home
    /// stands in for the user's home, and path holds the browser stub linked under a name built
    /// from the page URL, for Run to put first on PATH.
    /// </summary>
    public LauncherTests() =>
        Sh($"mkdir -p install home path/http: && cp {Built}JalbetorSiteEditorLauncher.exe {Stubs}/server.js install && ln -s {Stubs}/browser path/http:/127.0.0.1:5180").WaitForExit();

    /// <summary>
    /// Each test instance gets its own root folder, so deleting it removes every file the launcher
    /// and the stubs wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void Start_runs_the_server_and_opens_its_page()
    {
        var run = Run(Bundled);
        // With no distribution.json, none of the three variables is passed on, so each is reported
        // as not set.
        Assert.Contains("opened " + Url + "\nJALBETOR_EDITOR_DATA_ROOT: not set\nJALBETOR_EDITOR_WORKSPACE: not set\nJALBETOR_GIT_PATH: not set\n", run.Output);
        // Exactly one node stub logged a start, so the launcher launched the server once.
        Assert.Single(run.Nodes);
    }

    [Fact]
    public void Reopen_uses_the_editor_that_answers()
    {
        // exec makes sh become node, so Kill stops the server itself rather than a shell.
        var server = Sh($"exec node {Stubs}/server.js");
        try
        {
            // Polls the launcher's own Ready check for up to ten seconds until the stub server
            // answers as this editor.
            Assert.True(SpinWait.SpinUntil(() => Ready() == "True", 10000));
            var run = Run(Bundled);
            Assert.Contains("opened " + Url + "\nJALBETOR", run.Output);
            // The launcher reused the answering server: no node stub was run, and the server is
            // still alive.
            Assert.Empty(run.Nodes);
            Assert.False(server.HasExited);
        }
        finally { server.Kill(); }
    }

    [Theory]
    [InlineData(Bundled, Cached, Local)]
    [InlineData(Cached, Local)]
    [InlineData(Local)]
    [InlineData]
    public void Node_is_the_first_found_of_bundled_cached_per_user(params string[] present)
    {
        // The stubs are created only at the given paths, in order of preference; with none present
        // the launcher must show its error dialog and open nothing. For example, (Cached, Local)
        // must run only root + "/" + Cached.
        var run = Run(present);
        Assert.Equal(present.Length == 0, run.Dialog);
        Assert.Equal(present.Take(1).Select(node => root + "/" + node), run.Nodes);
        Assert.Equal(present.Length > 0, run.Output.Contains("opened"));
    }

    // Without distribution.json none of them is set: see the start test.
    [Fact]
    public void Distribution_install_hands_the_server_its_folders()
    {
        // Only the file's existence matters here; it is left empty.
        File.WriteAllText(root + "/install/distribution.json", "");
        // The expected text starts mid-line, at the DATA_ROOT part of JALBETOR_EDITOR_DATA_ROOT.
        // Paths come from the HOME that Run sets, since Run also unsets XDG_DATA_HOME.
        Assert.Contains($"DATA_ROOT: {root}/home/.local/share/JalbetorSiteEditor\nJALBETOR_EDITOR_WORKSPACE: {root}/home/Jalbetor Websites\nJALBETOR_GIT_PATH: {root}/install/runtime/git/cmd/git.exe\n", Run(Bundled).Output);
        Assert.True(Directory.Exists(root + "/home/.local/share/JalbetorSiteEditor"));
    }

    [Fact]
    public void Busy_port_shows_the_error_and_starts_nothing()
    {
        // A listener that answers 200 with "{}" holds the port as some other program would, which
        // Ready rejects.
        var other = Serve(200, "{}");
        var run = Run(Bundled);
        other.Close();
        Assert.True(run.Dialog);
        Assert.Empty(run.Nodes);
        Assert.DoesNotContain("opened", run.Output);
    }

    [Fact]
    public void Failed_start_shows_the_error_well_before_the_time_out()
    {
        // A server that exits at once must produce the dialog within 20 seconds, although Run
        // would wait up to 30.
        File.WriteAllText(root + "/install/server.js", "process.exit(1)");
        var watch = Stopwatch.StartNew();
        Assert.True(Run(Bundled).Dialog);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 20);
    }

    [Theory]
    [InlineData(200, Health, "True")]
    [InlineData(0, null, "False")]
    [InlineData(404, Health, "False")]
    [InlineData(200, "{}", "Another program is using the editor's local port. Close it before starting Jalbetor Site Editor.")]
    [InlineData(200, "{\"verifiedSync\":true}", Older)]
    [InlineData(200, "{\"app\":\"jalbetor-site-editor\",\"version\":\"0.4.0\"}", Older)]
    public void Ready_accepts_only_this_editor_of_this_version(int status, string body, string expected)
    {
        // Status 0 means no listener at all, so nothing answers on the port.
        var listener = status == 0 ? null : Serve(status, body);
        try { Assert.Equal(expected, Ready()); }
        finally { listener?.Close(); }
    }

    static string Ready()
    {
        // Calls the launcher's private static Ready(url). A bool result becomes "True" or "False",
        // and a thrown error becomes its message, so every theory row compares one string.
        try { return Type.GetType("JalbetorSiteEditorLauncher, JalbetorSiteEditorLauncher").GetMethod("Ready", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Url }).ToString(); }
        catch (TargetInvocationException exception) { return exception.InnerException.Message; }
    }

    static HttpListener Serve(int status, string body)
    {
        // The listener answers only the first request, then the task ends; callers must Close it
        // to free the port.
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.StatusCode = status;
            // Disposing the writer closes the output stream, which ends the response.
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(body);
        });
        return listener;
    }

    // Runs the launcher with a node.exe that logs its process id at each path; stops the servers it started.
    (bool Dialog, string Output, string[] Nodes) Run(params string[] nodes)
    {
        foreach (var node in nodes)
            Sh($"mkdir -p {Path.GetDirectoryName(node)} && printf '#!/bin/sh\\necho $$ $0 >> {root}/nodes\\nexec node $@' > {node} && chmod +x {node}").WaitForExit();
        var launcher = Sh($"exec env -u XDG_DATA_HOME HOME={root}/home PATH={root}/path:$PATH mono {root}/install/JalbetorSiteEditorLauncher.exe > out");
        // A window with this title is taken as the launcher's error dialog; xdotool exits once it
        // appears.
        var finder = Sh("exec xdotool search --sync --name 'Jalbetor Site Editor' > /dev/null");
        SpinWait.SpinUntil(() => launcher.HasExited || finder.HasExited, 30000);
        var dialog = finder.HasExited;
        // Without a dialog, waits for GIT_PATH, the last of the three variable lines, so the
        // output is complete.
        SpinWait.SpinUntil(() => dialog || File.ReadAllText(root + "/out").Contains("GIT_PATH"), 10000);
        foreach (var process in new[] { launcher, finder }.Where(process => !process.HasExited)) process.Kill();
        var started = File.Exists(root + "/nodes") ? File.ReadAllLines(root + "/nodes") : new string[0];
        // Errors are discarded because a logged server may already have exited.
        foreach (var line in started) Sh("kill " + line.Split(' ')[0] + " 2>/dev/null").WaitForExit();
        return (dialog, File.ReadAllText(root + "/out"), started.Select(line => line.Split(' ')[1]).ToArray());
    }

    Process Sh(string command) =>
        Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, WorkingDirectory = root });
}
