using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JalnoVia
{
    /*
     * Nutzt Process und Stopwatch, um ein timeout
     */
    class PipingProcess
    {
        static Thread thread;
        static Stopwatch sw = new Stopwatch();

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

                    int timeout = int.Parse(attris["timeout"]);

                    while (!p.StandardOutput.EndOfStream)
                    {
                        if (sw.ElapsedMilliseconds > timeout)
                        {
                            Verhalten.log("          Piping-Fehler: timeout bei " + attris["exe"]);
                            try { p.Kill(); } catch (Exception) { }
                            using (var writer = new StreamWriter(attris["output"], true)) { writer.WriteLine(">>> killed by NormeFen-Starter-Service at timeout: " + timeout + " ms"); }
                            break;
                        }
                        using (var writer = new StreamWriter(attris["output"], true))
                            writer.WriteLine(p.StandardOutput.ReadLine());
                    }

                } catch (Exception e) { Verhalten.log("          Piping-Fehler: " + e.ToString()); }

            });
            thread.Start();
        }

    }
}
