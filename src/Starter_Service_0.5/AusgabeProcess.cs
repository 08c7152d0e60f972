/*
 * Runs one external program on a thread of its own with standard output redirected, appending each
 * printed line to the output file and killing the program once the timeout from the task map has
 * passed. The constructor takes the map parsed from a task file (exe, optional param and workdir,
 * timeout, output), starts the thread and returns at once. The Stopwatch is restarted right after
 * the process starts, and each wait for the next line is cut to the time still left. Errors on the
 * thread are only logged through Verhalten.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoVia
{
    /*
     * Nutzt Process und Stopwatch, um ein timeout einzuhalten
     */
    class PipingProcess
    {
        static Thread thread;
        Stopwatch sw = new Stopwatch(); // je Prozess, sonst setzt der nächste Start das timeout der laufenden zurück

        public PipingProcess(Dictionary<string,string> attris)
        {
            thread = new Thread(() => {

                try
                {
                
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = attris["exe"];
                    if (attris.ContainsKey("param")) info.Arguments = attris["param"];
                    
                    if (attris.ContainsKey("workdir") && Directory.Exists(attris["workdir"])) info.WorkingDirectory = attris["workdir"];
                    
                    info.RedirectStandardOutput = true;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;

                    Process p = new Process();
                    p.StartInfo = info;
                    p.Start();
                    sw.Restart();

                    // A missing or non-numeric timeout throws here, after the process is already
                    // running; the catch below only logs it.
                    int timeout = int.Parse(attris["timeout"]);
                    Task<string> zeile = p.StandardOutput.ReadLineAsync(); // wartet höchstens bis zum timeout, auch wenn das Programm nichts ausgibt

                    // The loop ends when the output ends (null line). Wait gets only the time
                    // still left, clamped at 0: with timeout 5000 and 3200 ms elapsed it waits at
                    // most 1800 ms.
                    while (!zeile.Wait((int)Math.Max(0, timeout - sw.ElapsedMilliseconds)) || zeile.Result != null)
                    {
                        // Either the wait ran out, or a line came in after the deadline; both end
                        // the run.
                        if (!zeile.IsCompleted || sw.ElapsedMilliseconds > timeout)
                        {
                            Verhalten.log("          Piping-Fehler: timeout bei " + attris["exe"]);
                            try { p.Kill(); } catch (Exception) { }
                            // Appends a marker line so readers of the output file can see the run
                            // was cut off.
                            using (var writer = new StreamWriter(attris["output"], true)) { writer.WriteLine(">>> killed by NormeFen-Starter-Service at timeout: " + timeout + " ms"); }
                            break;
                        }
                        using (var writer = new StreamWriter(attris["output"], true))
                            writer.WriteLine(zeile.Result);
                        zeile = p.StandardOutput.ReadLineAsync();
                    }

                } catch (Exception e) { Verhalten.log("          Piping-Fehler: " + e.ToString()); }

            });
            thread.Start();
        }

    }
}
