/*
 * Runs the built service assembly under mono-service in the foreground, with Mono's file-based
 * registry redirected into a random temp directory through MONO_REGISTRY_PATH. Exchange sets up an
 * exchange directory holding one stale file and registers it as a registry value. Run starts the
 * service, waits for the loop-start line in the log, sends SIGTERM and returns the log. The tests
 * then check that the stale file was removed and which registry key supplied the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace JalnoVia.Tests
{
    /* Startet das gebaute exe unter mono-service, wie der Dienst auch von Hand gestartet wird:
     * Program.Main, ServiceBase.Run, Service1.OnStart, Verhalten.init
     * */
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own registry and exchange
        /// tree.
        /// </summary>
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // legt ein Austauschverzeichnis mit einer alten Datei an und trägt es in Monos Registry unter dem Schlüssel ein
        string Exchange(string name, string wow)
        {
            string exchange = Path.Combine(root, name, "exchange");
            Directory.CreateDirectory(exchange);
            File.WriteAllText(Path.Combine(exchange, "stale.txt"), "alt");
            // Path.Combine skips the empty wow segment, so "" gives the plain key and
            // "wow6432node" gives the Wow node beneath software.
            string values = Path.Combine(root, "registry", "LocalMachine", "software", wow, "normefen", "normefen-starter-service", "currentversion");
            Directory.CreateDirectory(values);
            File.WriteAllText(Path.Combine(values, "values.xml"), "<values><value name=\"ExchangeDirectorySingular\" type=\"string\">" + exchange + "</value></values>");
            return exchange;
        }

        // startet den Dienst, wartet auf den Kreislauf, beendet ihn mit SIGTERM und gibt das log zurück
        string Run(string exchange)
        {
            var info = new ProcessStartInfo("mono-service", "--no-daemon \"" + typeof(Verhalten).Assembly.Location + "\"");
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            // The tests expect the log in the directory above exchange, e.g. root/plain/log.txt.
            string log = Path.Combine(Path.GetDirectoryName(exchange), "log.txt");
            using (Process service = Process.Start(info))
            {
                // Polls for up to 100 × 100 ms, about 10 s; if the line never appears it carries
                // on, and the log assertions fail later.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Starte Kreislauf.")); i++) Thread.Sleep(100);
                // kill with no signal option sends SIGTERM, which is how the service is expected
                // to stop.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                bool beendet = service.WaitForExit(10000);
                // The process is killed before the assertion so a hung service does not outlive a
                // failed test.
                if (!beendet) service.Kill();
                Assert.True(beendet);
            }
            return File.ReadAllText(log);
        }

        [Fact]
        public void Start_leert_Austausch_und_Stopp_beendet_Kreislauf()
        {
            string exchange = Exchange("plain", "");
            string log = Run(exchange);
            Assert.Empty(Directory.GetFileSystemEntries(exchange));
            Assert.Contains("Starte Kreislauf.", log);
            Assert.Contains("Kreislauf beendet", log);
        }

        [Fact]
        public void Wow6432Node_wird_vor_dem_einfachen_Schluessel_gelesen()
        {
            string plain = Exchange("plain", "");
            string wow = Exchange("wow", "wow6432node");
            // Both keys exist, but only the Wow exchange is run and cleared, while the plain one
            // keeps stale.txt.
            Run(wow);
            Assert.Empty(Directory.GetFiles(wow));
            Assert.True(File.Exists(Path.Combine(plain, "stale.txt")));
        }
    }
}
