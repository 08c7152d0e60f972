using System;
using System.ServiceProcess;

namespace JalnoVia
{
    static class Program
    {
        public const int version = 1; // immer 1, bisher keine interessanten Versionungsfälle
        public const int majorRevNumber = 0; // 0, falls noch grundlegend Dinge verändert werden.
        public const int minorRevNumber = 5; // normale versionierung

        public const int debugNumber = 0;

        /// <summary>
        /// With the constants below this gives "1.0.05". The minor number is always padded to two
        /// digits.
        /// </summary>
        public static string Version { get { return string.Format("{0}.{1}.{2:00}", version, majorRevNumber, minorRevNumber); } }

        /// <summary>
        /// In console mode, Main returns after init. The loop thread is a foreground thread and
        /// keeps the process alive.
        /// </summary>
        public static bool real_service = true; // falls falsch, wird der Dienst im Modus als Konsoleanwendung gestartet. ändert sich selten.
        public static bool clean_exchange = true; // löscht den Austausch nach start
        /// <summary>
        /// When false, the first task is started but its file is not deleted, and the loop stops.
        /// </summary>
        public static bool proceed = true; // falls falsch, wird der gesamte Dienst heruntergefahren, wenn ein start-job ausgeführt wird. dient zum testen

        /* hauptmethode.
         * unterscheidet, ob der Dienst Real gestartet werden soll, oder im Debug-Modus mit der Konsole
         * */
        static void Main()
        {
            if (real_service)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new Service1() 
                };
                ServiceBase.Run(ServicesToRun);
            }

            else
                Verhalten.init();
        }

    }
}
