/*
 * Windows service wrapper whose OnStart sets up event and verbose logging, then runs Program.Run
 * on its own thread so OnStart can return while the server keeps running. OnStop hands shutdown to
 * Program.Shutdown.
 */
using System.ServiceProcess;
namespace MyMediaEchoService
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            // initialise the log
            Logger.InitialiseEventLogger();

            Logger.Log(5000, "My Media for Alexa is starting - logging to " + ConfigurationStatic.UserSpecificDirectory);

            Logger.InitialiseVerboseLogger();

            Logger.Log("Service OnStart START");

            // The thread is not kept, so stopping goes through Program.Shutdown rather than
            // joining this thread.
            System.Threading.Thread serverThread = new System.Threading.Thread(() => { Program.Run(); });
            serverThread.Start();


            Logger.Log("Service OnStart END");

            Logger.Log(5000, "My Media for Alexa has started");
        }

        protected override void OnStop()
        {
            Program.Shutdown(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
