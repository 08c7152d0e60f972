/*
 * Watches an exchange directory for task files and starts the programs they describe. init reads
 * the directory from the registry, optionally empties it, then starts a loop that calls time_event
 * every 500 ms until _continue is false. Each pass takes the matching task files in index then pid
 * order, parses their key=value lines, starts the exe either detached or through PipingProcess
 * with piped output and a timeout, and deletes the task file. log writes to log.txt in the parent
 * of the exchange directory, so it needs exchange_singular set; init logs only after the directory
 * is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace JalnoVia
{
    public class Verhalten
    {
        static Thread thread;

        public static string exchange_singular;
        /// <summary>
        /// Set to false by Service1.OnStop and by time_event when Program.proceed is false; the
        /// loop checks it every 500 ms, so a running pass finishes first.
        /// </summary>
        public static bool _continue = true;
        static object log_lock = new object(); // Kreislauf und Piping-Threads schreiben in dasselbe log

        /*Initialisiert das Programm, sucht das Austauschverzeichnis; Beim Studioweg suchen, dann beim Real-Weg, wenn kein Studio vorhanden. 
         * Messages werden tiefer geloggt
         * */
        public static void init()
        {
            // The key under Wow6432Node is tried first, the plain Software key only if that value
            // is absent.
            exchange_singular = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Normefen\NormeFen-Starter-Service\CurrentVersion", "ExchangeDirectorySingular", null);

            if(exchange_singular == null)
                exchange_singular = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Normefen\NormeFen-Starter-Service\CurrentVersion", "ExchangeDirectorySingular", null);

            // Without a value or an existing directory the service returns silently, with nothing
            // logged and no loop started.
            if(exchange_singular == null)
                return;

            if (!Directory.Exists(exchange_singular))
                return;

            log("Starte Service, Version: " + Program.Version + "   Austauschverzeichnis: " + exchange_singular);

            if (Program.clean_exchange) 
            {
                var directory = new DirectoryInfo(exchange_singular);
                // Task files left from before the start are discarded, not run. log.txt sits in
                // the parent directory and is not touched.
                foreach (FileInfo file in directory.GetFiles()) file.Delete(); foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);            
            }

            thread = new Thread(() =>
            {
                while (_continue)
                {
                    Thread.Sleep(500);
                    time_event();
                }
                log("Kreislauf beendet");
            });
            log("Starte Kreislauf.");
            thread.Start();
        }

        /* in einer Schleife wird die Zeitmethode unregelmäßig gestartet.
         * Diese durchsucht den Austausch-Ordner und Startet sachen, oder löscht diese, falls falsch formatiert.
         * */
        public static void time_event()
        {
            try
            {
                bool erfolgreich;
                string unformatted;
                Dictionary<string, string> attris;

                // tasks() returns bare file names sorted by index, then pid.
                foreach (var task in tasks())
                {
                    erfolgreich = true;
                    log("Verarbeite Datei: " + task);

                    // null means the file could not be read or parsed, for example a line without
                    // '=' or a key given twice.
                    attris = zerleg(task, out unformatted);
                    if (attris == null)
                    {
                        log("Datei konnte nicht gelesen werden.");
                        erfolgreich = false;
                    }
                    else
                    {
                        log("Datei hat folgenden Inhalt:" + Environment.NewLine + Environment.NewLine + unformatted);

                        // exe must name a file that exists; a command found only through PATH is
                        // rejected.
                        if (!(attris.ContainsKey("exe")) || !File.Exists(attris["exe"]))
                        {
                            log("Datei hat nicht das richtige Format.");
                            erfolgreich = false;
                        }
                        else if (attris.ContainsKey("output"))
                        {
                            try
                            {
                                // Parsed here so a missing or non-numeric timeout fails before the
                                // output file is truncated and before anything starts.
                                int timeout = int.Parse(attris["timeout"]);

                                // Truncates or creates the output file; PipingProcess then only
                                // appends to it.
                                File.Create(attris["output"]).Close(); //erstelle nach möglichkeit sicher die Datei neu (überschreiben)
                                // The constructor starts its own thread, so this pass does not
                                // wait for the program.
                                new PipingProcess(attris);
                                log("Process wurde gestartet (piping).");
                            }
                            catch (Exception e) { log("Fehler beim Start des Prozesses (piping): " + e.ToString()); erfolgreich = false; }
                        }
                        else
                        {
                            try
                            {
                                ProcessStartInfo process_info = new ProcessStartInfo();
                                process_info.FileName = attris["exe"];
                                if (attris.ContainsKey("param")) process_info.Arguments = attris["param"];
                                if (attris.ContainsKey("workdir") && Directory.Exists(attris["workdir"])) process_info.WorkingDirectory = attris["workdir"];
                                process_info.CreateNoWindow = false;
                                process_info.WindowStyle = ProcessWindowStyle.Normal;
                                Process myprocess = new Process();
                                myprocess.StartInfo = process_info;
                                myprocess.Start();
                                log("Process wurde gestartet (fire and forget).");
                            }
                            catch (Exception e) { log("Fehler beim Start des Prozesses (fire and forget): " + e.ToString()); erfolgreich = false; }
                        }
                    }
                    // With proceed false the pass stops after the first task, before deleting it,
                    // and the loop ends.
                    if (!Program.proceed)
                    {
                        _continue = false;
                        return;
                    }
                    try
                    {
                        // The task file is deleted whether or not the start worked, so a bad file
                        // is not retried every 500 ms.
                        File.Delete(Path.Combine(exchange_singular, task));
                    }
                    catch (Exception e) { log("Fehler beim Löschen: " + e.ToString()); erfolgreich = false; }

                    if (erfolgreich)
                        log("...erfolgreich abgeschlossen.");
                    else
                        log("...es gab probleme bei der Verarbeitung.");

                }
            }
            catch (Exception e) { log("Unbekannter Fehler: " + e.ToString()); }
        }

        /* Sucht nach der gebildeten Map in einer Tasks.txt
         * */
        public static Dictionary<string, string> zerleg(string path, out string inhalt)
        {
            Dictionary<string, string> data = new Dictionary<string,string>();
            inhalt = "";

            try
            {
                using (StreamReader sr = new StreamReader(Path.Combine(exchange_singular, path)))
                {
                    String line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Keeps the raw text, indented, only for the log entry.
                        inhalt += "                  " + line + Environment.NewLine;

                        string[] split = line.Split(new char[] { '=' }, 2);
                        // Split with limit 2 keeps further '=' in the value: "param=a=b" gives key
                        // "param", value "a=b".
                        data.Add(split[0], split[1]);
                    }          
                }
            }

            catch (Exception e) { log("Fehler beim Lesen: " + e.ToString()); return null; }

            return data;
        }

        public static string[] tasks()
        {
            string[] ordnerFiles = Directory.GetFiles(exchange_singular);

            List<string> gefiltered = new List<string>();
            // At most 18 digits keep index and pid within long, so long.Parse in the sort cannot
            // overflow. The station part may be empty: "1__2.txt" matches.
            Regex r = new Regex(@"^[0-9]{1,18}_[a-zA-Z0-9]*_[0-9]{1,18}\.txt$"); // verarbeitet nur Files, die das Format "index_station_pid.txt" haben.

            foreach (var file in ordnerFiles)
            {
                // Files of any name are test-opened first; only files no other handle holds are
                // considered.
                if (IsFileLocked(file)) continue; //überspringt Files, die noch in Bearbeitung sind.

                string fname = Path.GetFileName(file);
                if (r.IsMatch(fname)) gefiltered.Add(fname);
            }

            ordnerFiles = gefiltered.ToArray();

            /* BubbleSort; So lange alle Elemente nicht in korrekter Reihenfolge sind, gehe alle so oft aboeinander entlang 
             * piviziert die Indexe der Dateien der zu verarbeitenden Files, und sortiert sie von klein nach groß. 
             * Dies stellt sicher, dass die Prozesse in der korrekten Reihenfolge aktiviert werden und die Indexes beachtet werden
             * */
            for (int i = 0; i < ordnerFiles.Length; i++)
            {
                // Compares numerically, not as strings, and ignores the station: "10_a_5.txt",
                // "2_b_9.txt", "2_a_3.txt" become "2_a_3.txt", "2_b_9.txt", "10_a_5.txt".
                // Substring drops the four characters of ".txt".
                for (int j = 0; j < ordnerFiles.Length - 1; j++)
                {
                    string[] partsFirst = ordnerFiles[j].Substring(0, ordnerFiles[j].Length - 4).Split('_');
                    string[] partsSecond = ordnerFiles[j + 1].Substring(0, ordnerFiles[j + 1].Length - 4).Split('_');

                    long indexFirst = long.Parse(partsFirst[0]);
                    long pidFirst = long.Parse(partsFirst[2]);
                    long indexSecond = long.Parse(partsSecond[0]);
                    long pidSecond = long.Parse(partsSecond[2]);

                    if (indexFirst > indexSecond || indexFirst == indexSecond && pidFirst > pidSecond)
                    {
                        string buffer = ordnerFiles[j];
                        ordnerFiles[j] = ordnerFiles[j + 1];
                        ordnerFiles[j + 1] = buffer;
                    }
                }
            }
            return ordnerFiles;
        }



        public static bool IsFileLocked(string path) // technisch nicht nötig, die Exceptions fangen dies auch ab, aber vermeidet unnötig schlechten Code
        {
            FileInfo file = new FileInfo(path);
            FileStream stream = null;

            try
            {
                // Opening with FileShare.None fails with IOException while any other handle is
                // open. Only IOException counts as locked; other exceptions go to the caller.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                   stream.Close();
            }

            return false;
        }

        public static void log(string txt)
        {
            // The timestamp uses the current culture's default date and time format.
            txt = DateTime.Now.ToString() + "    " + txt;

            Console.WriteLine("log: " + txt);
            string par = Directory.GetParent(exchange_singular).ToString();

            // The lock is shared by the loop thread and all PipingProcess threads, so lines from
            // several writers do not collide in log.txt.
            lock (log_lock)
                using (StreamWriter sw = new StreamWriter(par+"/log.txt", true)) { sw.WriteLine(txt); }
        }

    }
}
