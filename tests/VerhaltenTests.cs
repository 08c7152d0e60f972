/*
 * Drives the static Verhalten API directly. The constructor points the static exchange_singular at
 * a fresh temp directory, and Task drops task files into it. Each test then calls time_event or
 * tasks and polls the resulting files with Lines. The log is expected at root/log.txt, beside the
 * exchange directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalnoVia.Tests
{
    /* Treibt Verhalten.time_event() und Verhalten.tasks() über ein eigenes Austauschverzeichnis.
     * Der Zustand von Verhalten ist statisch, daher laufen diese Tests nacheinander in einer Klasse.
     * */
    public class VerhaltenTests
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string exchange;

        public VerhaltenTests()
        {
            exchange = Path.Combine(root, "exchange");
            Directory.CreateDirectory(exchange);
            // Every constructor overwrites this static field, so each test works against its own
            // directory.
            Verhalten.exchange_singular = exchange;
        }

        void Task(string name, string inhalt)
        {
            File.WriteAllText(Path.Combine(exchange, name), inhalt);
        }

        // wartet, bis die Datei die Bedingung erfüllt, und gibt ihre Zeilen zurück
        static string[] Lines(string path, Func<string[], bool> fertig)
        {
            // Waits up to about 10 s and then returns whatever is there, so a failed assertion
            // shows the real content; ReadAllLines throws if the file never appeared.
            for (int i = 0; i < 100 && !(File.Exists(path) && fertig(File.ReadAllLines(path))); i++) Thread.Sleep(100);
            return File.ReadAllLines(path);
        }

        [Fact]
        public void Fire_and_forget_startet_im_workdir_mit_ganzem_Parameter()
        {
            string workdir = Path.Combine(root, "work");
            Directory.CreateDirectory(workdir);
            // The param value itself contains a second "=", and the expected "a=b" output line
            // requires it to be passed on whole.
            Task("1_st1_100.txt", "exe=/bin/sh\nparam=-c \"pwd > out.txt; echo a=b >> out.txt\"\nworkdir=" + workdir + "\n");

            Verhalten.time_event();

            Assert.Equal(new[] { workdir, "a=b" }, Lines(Path.Combine(workdir, "out.txt"), l => l.Length == 2));
            // The task file must be gone after time_event.
            Assert.Empty(Directory.GetFiles(exchange));
        }

        [Fact]
        public void Piping_schreibt_die_Ausgabe_der_Reihe_nach()
        {
            string output = Path.Combine(root, "out.txt");
            Task("1_st1_100.txt", "exe=/bin/sh\nparam=-c \"echo eins; echo zwei; echo drei\"\noutput=" + output + "\ntimeout=10000\n");

            Verhalten.time_event();

            Assert.Equal(new[] { "eins", "zwei", "drei" }, Lines(output, l => l.Length == 3));
            Assert.Empty(Directory.GetFiles(exchange));
        }

        // der zweite Start darf das timeout des ersten nicht verschieben, ein Programm ohne Ausgabe wird trotzdem beendet
        [Fact]
        public void Piping_beendet_jedes_Programm_bei_seinem_timeout()
        {
            string erstes = Path.Combine(root, "erstes.txt"), stilles = Path.Combine(root, "stilles.txt");
            // Trace: this task prints eins at 0 s and zwei at 1 s, and would print drei at 2.5 s.
            // The 2000 ms timeout must kill it first, even though a second start happens at about
            // 1 s.
            Task("1_st1_100.txt", "exe=/bin/sh\nparam=-c \"echo eins; sleep 1; echo zwei; sleep 1.5; echo drei; exec sleep 30\"\noutput=" + erstes + "\ntimeout=2000\n");
            Verhalten.time_event();
            Thread.Sleep(1000);
            // /bin/sleep writes nothing, so the 500 ms kill marker must be the only line in its
            // output file.
            Task("2_st1_100.txt", "exe=/bin/sleep\nparam=30\noutput=" + stilles + "\ntimeout=500\n");
            Verhalten.time_event();

            string killed = ">>> killed by NormeFen-Starter-Service at timeout: ";
            Assert.Equal(new[] { killed + "500 ms" }, Lines(stilles, l => l.Length > 0));
            Assert.Equal(new[] { "eins", "zwei", killed + "2000 ms" }, Lines(erstes, l => l.Any(x => x.StartsWith(">>>"))));
        }

        [Fact]
        public void Tasks_nur_index_station_pid_nach_index_dann_pid()
        {
            // Expected order: index 2 with pid 3 before pid 9, then 10 numerically before
            // 2147483648, which lies beyond Int32. The others are expected to be dropped: no
            // index, a 20-digit index above Int64, no underscores, or no .txt ending.
            foreach (var name in new[] { "10_a_1.txt", "2147483648_e_1.txt", "2_b_9.txt", "2_c_3.txt", "notatask.txt", "_x_1.txt", "99999999999999999999_y_1.txt", "3_d_1_txt" }) Task(name, "");

            Assert.Equal(new[] { "2_c_3.txt", "2_b_9.txt", "10_a_1.txt", "2147483648_e_1.txt" }, Verhalten.tasks());
        }

        [Fact]
        public void Schlechte_Dateien_werden_geloggt_und_geloescht()
        {
            // A missing exe, a line without "=", and output without timeout. None may start a
            // process or report success, yet all three files must be deleted.
            Task("1_st1_100.txt", "exe=/gibt/es/nicht\n");
            Task("2_st1_100.txt", "exe=/bin/sh\nohne Gleichheitszeichen\n");
            Task("3_st1_100.txt", "exe=/bin/sh\noutput=" + Path.Combine(root, "out.txt") + "\n"); // ohne timeout

            Verhalten.time_event();

            string log = File.ReadAllText(Path.Combine(root, "log.txt"));
            Assert.Contains("Datei hat nicht das richtige Format.", log);
            Assert.Contains("Datei konnte nicht gelesen werden.", log);
            Assert.DoesNotContain("Process wurde gestartet", log);
            Assert.DoesNotContain("erfolgreich", log);
            Assert.Empty(Directory.GetFiles(exchange));
        }

        [Fact]
        public void Log_aus_mehreren_Threads_zugleich()
        {
            // Exactly 200 lines are expected, so no concurrent write may be lost or merged with
            // another.
            Parallel.For(0, 200, i => Verhalten.log("Zeile " + i));

            Assert.Equal(200, File.ReadAllLines(Path.Combine(root, "log.txt")).Length);
        }
    }
}
