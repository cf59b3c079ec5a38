/*
 * Starts a local editor server if one is not already answering on a fixed loopback port, then
 * opens that address in the default browser. Main first asks Ready; if no healthy server answers,
 * it picks a node.exe, runs server.js from the install folder with a hidden window, and polls
 * Ready until the server answers, the process exits or the polling runs out. Ready throws when the
 * port answers as a different app or version, and Main shows any failure in an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class JalbetorSiteEditorLauncher
{
    [STAThread]
    private static void Main()
    {
        var installDir = AppDomain.CurrentDomain.BaseDirectory;
        var url = "http://127.0.0.1:5180";

        // Ready's InvalidOperationException, a missing node.exe and a failed start all end here as
        // a single error box.
        try
        {
            // A healthy server that is already running is reused, so only the browser step runs.
            if (!Ready(url))
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var cached = Path.Combine(userProfile, ".cache", "codex-runtimes", "codex-primary-runtime", "dependencies", "node", "bin", "node.exe");
                var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "nodejs", "node.exe");
                var bundled = Path.Combine(installDir, "runtime", "node", "node.exe");
                // Preference is bundled, then cached, then local; local is picked even when
                // absent, which the check below catches.
                var node = File.Exists(bundled) ? bundled : File.Exists(cached) ? cached : local;
                if (!File.Exists(node))
                    throw new FileNotFoundException("Node.js was not found on this PC.");

                // Quoting keeps an install path with spaces as one argument.
                var psi = new ProcessStartInfo(node, "\"" + Path.Combine(installDir, "server.js") + "\"");
                psi.WorkingDirectory = installDir;
                // Must be false for EnvironmentVariables below to take effect and for the window
                // to stay hidden.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // When this marker file exists, the server gets a per-user data folder, a
                // workspace under Documents, and the bundled Git.
                if (File.Exists(Path.Combine(installDir, "distribution.json")))
                {
                    var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalbetorSiteEditor");
                    Directory.CreateDirectory(dataDir);
                    psi.EnvironmentVariables["JALBETOR_EDITOR_DATA_ROOT"] = dataDir;
                    psi.EnvironmentVariables["JALBETOR_EDITOR_WORKSPACE"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Jalbetor Websites");
                    psi.EnvironmentVariables["JALBETOR_GIT_PATH"] = Path.Combine(installDir, "runtime", "git", "cmd", "git.exe");
                    // Bundled Git folders come first, so they win over any other git on PATH.
                    psi.EnvironmentVariables["PATH"] = Path.Combine(installDir, "runtime", "git", "cmd") + ";" + Path.Combine(installDir, "runtime", "git", "ucrt64", "bin") + ";" + Environment.GetEnvironmentVariable("PATH");
                }
                var process = Process.Start(psi);
                var started = false;
                // Up to 120 polls with 500 ms sleeps, about a minute plus up to 800 ms per
                // request, ending early if the server process exits.
                for (var i = 0; i < 120; i++)
                {
                    if (Ready(url))
                    {
                        started = true;
                        break;
                    }
                    if (process.HasExited) break;
                    Thread.Sleep(500);
                }
                if (!started) throw new Exception("The editor did not start. Check the site folders and try again.");
            }

            // Shell execution hands the URL to the default browser.
            var browser = new ProcessStartInfo(url);
            browser.UseShellExecute = true;
            Process.Start(browser);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Jalbetor Site Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns true only for a 200 reply naming this app and version; network errors return false
    /// so polling continues, but a wrong app or version throws.
    /// </summary>
    private static bool Ready(string url)
    {
        try
        {
            var request = WebRequest.Create(url + "/api/health");
            request.Timeout = 800;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var body = reader.ReadToEnd();
                if (response.StatusCode != HttpStatusCode.OK)
                    return false;
                // Plain substring checks require the JSON to be written with no whitespace around
                // the colon.
                if (!body.Contains("\"app\":\"jalbetor-site-editor\""))
                {
                    // The sync flag tells an older build of this editor apart from an unrelated
                    // program.
                    if (body.Contains("\"verifiedSync\":true"))
                        throw new InvalidOperationException("An older editor is open. Save your work, close its browser tabs, wait a few seconds, then open this version again.");
                    throw new InvalidOperationException("Another program is using the editor's local port. Close it before starting Jalbetor Site Editor.");
                }
                if (!body.Contains("\"version\":\"0.5.0\""))
                    throw new InvalidOperationException("An older editor is open. Save your work, close its browser tabs, wait a few seconds, then open this version again.");
                return true;
            }
        }
        catch (WebException) { return false; }
        catch (InvalidOperationException) { throw; }
        catch { return false; }
    }
}
