/*
 * Each instance gives one test its own mailbox server process, listening on loopback and serving a
 * copy of mailbox.json from a temp folder. The backup program is run against that server through
 * job files, and the server's mailbox files can be read and rewritten between runs. The
 * constructor must finish before run is called, because run points the program's config at this
 * instance's port. Dispose kills the server and deletes the folder. Every run rewrites the one
 * config file in bin, so two instances working at the same time would point it at each other's
 * servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace office365bkp.Tests
{
    // A folder of its own, with the Exchange stand-in serving tests/mailbox.json as user@contoso.com on a free
    // loopback port; office365bkp.exe runs as a user runs it, with the environment of the test command.
    public class Exchange : IDisposable
    {
        public static readonly string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        public readonly string folder = newfolder();
        private readonly int port;
        private readonly Process server;

        public Exchange()
        {
            Directory.CreateDirectory(folder + "store");
            File.Copy(bin + "mailbox.json", folder + "store/user@contoso.com.json");
            // Port 0 lets the OS pick a free port, and the listener is stopped at once so the
            // server process can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Process.Start(new ProcessStartInfo("mono", $"\"{bin}ExchangeStandIn.exe\" {port} \"{folder}store\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The constructor waits for the server's first line of output before returning, so the
            // tests start only after the server has begun running. What that line says is not
            // checked.
            server.StandardOutput.ReadLine();
        }

        public static string newfolder()
        {
            // The trailing slash lets callers append names such as "store" or "out/mail.ofl"
            // straight onto the folder.
            string folder = Path.Combine(Path.GetTempPath(), "office365bkp-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string windows(string path)
        {
            return path.Replace('/', '\\');
        }

        public string url
        {
            get { return "http://127.0.0.1:" + port + "/"; }
        }

        // runs office365bkp.exe JOBFILE OPERATION on a job file of these lines, and returns what it printed
        public string run(string operation, params string[] lines)
        {
            string config = bin + "office365bkp.exe.config";
            // Only the AutodiscoverUrl value is swapped, so the program discovers this instance's
            // server at its port. The rest of the config is kept as it is.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "\"AutodiscoverUrl\" value=\"[^\"]*\"", "\"AutodiscoverUrl\" value=\"" + url + "autodiscover/autodiscover.json/v1.0/\""));
            string job = folder + operation + ".job";
            File.WriteAllText(job, string.Join("\r\n", lines) + "\r\n");
            using (Process program = Process.Start(new ProcessStartInfo("mono", $"\"{bin}office365bkp.exe\" \"{job}\" {operation}") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the program while the test waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        public JObject mailbox(string smtp)
        {
            return JObject.Parse(File.ReadAllText(folder + "store/" + smtp + ".json"));
        }

        public void save(string smtp, JObject mailbox)
        {
            File.WriteAllText(folder + "store/" + smtp + ".json", mailbox.ToString());
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(folder, true);
        }
    }
}
