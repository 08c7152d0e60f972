using System;
using System.ServiceProcess;
using Microsoft.Win32;
using System.ComponentModel.Design;
using System.ComponentModel;


namespace JalnoVia
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            // The service name is set here and includes Program.Version.
            InitializeComponent();
        }

        /* Diese Methode wird maschinell ausgeführt, wenn der Dienst gestartet wird
         * */
        protected override void OnStart(string[] args)
        {
            // init only starts the loop thread and returns, so the service control manager does
            // not wait on task processing.
            Verhalten.init();
        }

        /* Diese Methode wird manschinell ausgeführt, wenn der Dienst beendet wird
         * */
        protected override void OnStop()
        {
            // This only clears the flag. The loop ends after its current sleep and pass, and
            // processes already started keep running.
            Verhalten._continue = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Required method for Designer support - do not modify
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "NormeFen-Starter-Service " + Program.Version;
        }
    }
}
