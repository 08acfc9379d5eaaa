/*
 * Starts the media service in one of three ways, chosen by the last command-line argument that
 * begins with a slash: as a Windows service (no such argument), as a foreground server (/server or
 * /debug), or with a startup form (/ui or /debug). Main sets up logging and the
 * unhandled-exception handler, creates the helper directories, then picks a path. Run performs the
 * server startup in a fixed order: configuration, agent, controllers, IPC server, web listener,
 * network wait, library load, and finally a ready file holding the version. ConfigureWebListener
 * binds the web server to wildcard prefixes and ends the process if none works. Shutdown stops
 * what Run started, using the shared static agent fields.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Util;
using System.IO;
using System.Globalization;

namespace MyMediaEchoService
{
    static class Program
    {
        /// <summary>
        /// Assigned in Run. Shutdown stops it only when it is non-null, so shutting down before Run
        /// has created it is tolerated.
        /// </summary>
        public static IPCServer IPCServer = null;

        /// <summary>
        /// Created unsignaled, so the WaitOne in Main blocks instead of returning at once.
        /// </summary>
        private static System.Threading.ManualResetEvent _keepAliveEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Fills a utsname structure whose first field is the kernel name. Where libc cannot be
        /// loaded, as on Windows, the call throws, and IsRunningOnMac catches that.
        /// </summary>
        [DllImport("libc")]
        static extern int uname(IntPtr buf);

        /// <summary>
        /// Set by Run. Shutdown calls it without a null check, so Shutdown assumes Run has already
        /// executed.
        /// </summary>
        public static ServiceAgent ServiceAgent = null;
        /// <summary>
        /// Replaced on each ConfigureWebListener attempt. RunTest overwrites it and then leaves it
        /// null.
        /// </summary>
        public static MyMediaEchoService.Web.WebServer WebServerAgent = null;

        /// <summary>
        /// Local start time, taken when the class is first touched, which is at the start of Main.
        /// </summary>
        public static DateTime Started = System.DateTime.Now;

        /// <summary>
        /// Returns true only when uname succeeds and the kernel name is exactly "Darwin". Any
        /// failure, exception or other name gives false.
        /// </summary>
        public static bool IsRunningOnMac()
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                // The utsname size differs between platforms, so the buffer only needs to be large
                // enough to hold it. PtrToStringAnsi reads up to the first null byte, which ends
                // the first field, the system name.
                buf = Marshal.AllocHGlobal(8192);
                if (uname(buf) == 0)
                {
                    string os = Marshal.PtrToStringAnsi(buf);
                    if (os == "Darwin")
                        return true;
                }
            }
            catch
            {
            }
            finally
            {
                // Stays IntPtr.Zero if AllocHGlobal threw, so only memory that was really
                // allocated is freed.
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }
            return false;
        }

        static void Main(string[] args)
        {
            // Initialised before anything else so every later step, including failures, can be
            // logged.
            Logger.InitialiseVerboseLogger();

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Console.WriteLine(DateTime.Now.ToString() + " - Initializing My Media for Alexa - Version " + version + "...");

            Logger.Log("Initializing My Media for Alexa - Version " + version + "...");

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Run checks this flag, so the handler is added only once whichever path reaches Run
            // first.
            unhandledExceptionHandlerSet = true;

            Logger.Log("Initializing step 2...");

            Logger.LogHeader();

            Utils.CreateDirectory(System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory));
            Utils.CreateDirectory(System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderLogsDirectory));
            Utils.CreateDirectory(System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LuceneIndex));
            FFmpegTranscoder.RecreateCacheDirectory();

            Logger.Log("Helper directories created.");

            // on with the show

            string arg = "";
            // Only arguments starting with "/" count, and the last one wins. For example, {"/ui",
            // "/server"} gives arg "/server".
            foreach (string a in args)
            {
                if (a.StartsWith("/"))
                    arg = a;
            }
            // Requires both a slash argument and a first argument of /ui or /debug, in any case.
            // With {"/debug"}, Run executes, then the form is shown, then the keep-alive wait
            // follows.
            bool launchUI = (arg != "" && args.Length > 0 && (args[0].ToLower() == "/ui" || args[0].ToLower() == "/debug"));

            Logger.Log("arg = " + (arg == null ? "NULL" : arg));

            // In these modes the whole startup runs synchronously on the main thread before any
            // form is shown.
            if (arg.ToLower() == "/server" || arg.ToLower() == "/debug")
            {
                Run();
            }
            if (launchUI)
            {
                Logger.Log("Initiating user interface...");

                Application.EnableVisualStyles();

                // Blocks until the form closes.
                Application.Run(new WaitToStartForm());
            }
            // Waits on _keepAliveEvent, which nothing in this class ever sets, so the process stays here
            // until it exits some other way, such as Shutdown calling Environment.Exit.
            if (arg.ToLower() == "/server" || arg.ToLower() == "/debug")
            {
                Logger.Log("Waiting for server...");
                _keepAliveEvent.WaitOne();
            }

            // With no slash argument, the process is assumed to be launched by the service control
            // manager. ServiceBase.Run blocks until the service stops.
            if (arg == "")
            {
                Logger.Log("Building service...");

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new Service1()
                };

                Logger.Log("Service Pre-Run");
                ServiceBase.Run(ServicesToRun);
                Logger.Log("Service Post-Run");
            }
        }

        /// <summary>
        /// Only logs the exception. It does not stop the runtime from terminating after an
        /// unhandled exception.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Log("Unhandled exception.");
            Logger.Log("Error: " + e.ExceptionObject.ToString());
        }

        public static void Run()
        {
            Logger.Log("Executing in Background Service mode");

            Logger.Log("Current Locale = " + CultureInfo.CurrentCulture.Name);

            if (!unhandledExceptionHandlerSet)
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                unhandledExceptionHandlerSet = true;
            }

            // Must come before the ServiceAgent is created and before WaitForDebugger is read
            // below.
            DynamicConfigurationManager.Load();

            ServiceAgent = new ServiceAgent();

            // The ready file is deleted here and rewritten at the very end. Its presence, holding
            // the version, therefore marks a finished startup. A failed delete is ignored.
            string readyFile = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServerReadyFile);

            try
            {
                if (File.Exists(readyFile))
                    File.Delete(readyFile);
            }
            catch (Exception)
            {
            }

            HttpEncoder.Current = HttpEncoder.Default; // necessary to avoid having a Web application running on this machine

            Logger.Log("Creating key pair...");
            CredentialStore.CreateKeyPair();
            Logger.Log("Done.");

            Logger.Log("Increasing process priority...");
            try
            {
                // Can fail without sufficient rights. The error is logged and startup continues at
                // normal priority.
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.AboveNormal;
            }
            catch (Exception e)
            {
                Logger.Log("Error: " + e.ToString());
            }
            Logger.Log("Done.");

            Logger.Log("Initializing message controller...");
            MessageController.Init();
            Logger.Log("Done.");

            // Posted after MessageController.Init, which has to run first.
            MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.Dashboard, MyMediaEchoWeb.Models.Message.MessageTypes.Information, "My Media for Alexa starting", "My Media for Alexa is starting up", 10, false));
            PlaylistHistoryController.Init();
            BookmarkController.Init();

            Logger.Log("Reconnecting saved credentials...");
            NetworkShareUtils.ReconnectToSavedCredentials();
            Logger.Log("Done.");

            // Created here but started only after the optional debugger wait.
            IPCServer = new IPCServer();

            // Polls every 100 ms with no timeout, so startup stalls until a debugger attaches.
            if (DynamicConfigurationManager.DynamicConfiguration.WaitForDebugger)
            {
                Logger.Log("Waiting for debugger to attach");
                while (!Debugger.IsAttached)
                {
                    Thread.Sleep(100);
                }
                Logger.Log("Debugger attached");
            }

            Logger.Log("Using HTTPS: " + ConfigurationStatic.UseHTTPS.ToString());

            IPCServer.Start();
            
            // May end the process with exit code 1 if no listener can be bound.
            ConfigureWebListener();

            Logger.Log("Checking if network is up...");
            // On Windows, waits up to 5 minutes for the LanmanServer service so that network shares are
            // reachable before the library loads. Startup goes on even if it times out.
            if (ConfigurationStatic.OS != "win" || ServiceController.WaitForServiceToStart("LanmanServer", new TimeSpan(0, 5, 0)))
            {
                Logger.Log("\tNetwork is running");
            }
            else
            {
                Logger.Log("\tNetwork was not found to be running, timeout expired, carrying on anyway...");
            }

            Logger.LogMemory("Before Library Load");
            // Wait() blocks until the load and init tasks finish. Failures surface as an
            // AggregateException that Run does not catch. RunAsyncEx is not waited on.
            ServiceAgent.LoadState().Wait();
            ServiceAgent.Init().Wait();
            ServiceAgent.RunAsyncEx();
            Logger.LogMemory("After Library Load");

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Written last. StreamWriter overwrites any existing file.
            using (StreamWriter sw = new StreamWriter(readyFile))
            {
                sw.WriteLine(version);
            }
        }

        static string appGuid = "25AD85C5-2590-46E9-8EBD-75D9734066B0";
        private static bool unhandledExceptionHandlerSet = false;

        /// <summary>
        /// Set when a "+" or "*" prefix is attempted. Once it is true, later calls return early and
        /// keep the current server.
        /// </summary>
        private static bool _webListenerBoundToAll = false;
        public static void ConfigureWebListener()
        {
            Logger.Log("IN");

            try
            {
                if (_webListenerBoundToAll)
                {
                    Logger.Log("No need to reconfigure Web Listener as listening on ANY");
                    return;
                }

                string[] listeners = null;
                // Only the main port switches to HTTPS. The stream port is always plain HTTP.
                string httpType = ConfigurationStatic.UseHTTPS ? "https" : "http";

                // The running server is stopped first so that the new listener can claim the same
                // ports.
                if (WebServerAgent != null)
                {
                    WebServerAgent.Stop();
                    WebServerAgent = null;
                }

                bool createdListener = false;
                for (int i = 0; i < 5 && !createdListener; i++)
                {
                    try
                    {
                        Logger.Log("Bind attempt #" + i);
                        switch (i)
                        {
                            case 0:
                                listeners = new string[] { "http://+:" + ConfigurationStatic.WebPortStream +
                                                            "/", httpType + "://+:" + ConfigurationStatic.WebPort + "/" };
                                _webListenerBoundToAll = true;
                                break;
                            case 1:
                                listeners = new string[] { "http://*:" + ConfigurationStatic.WebPortStream + "/", httpType + "://*:" + ConfigurationStatic.WebPort + "/" };
                                _webListenerBoundToAll = true;
                                break;
                            default:
                                listeners = null;
                                _webListenerBoundToAll = false;
                                break;    
                        }

                        if (listeners != null)
                        {
                            WebServerAgent = new MyMediaEchoService.Web.WebServer(listeners);
                            WebServerAgent.Run();
                            createdListener = true;
                            Logger.Log("Success");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt is logged and the loop moves to the next, narrower
                        // prefix form.
                        Logger.Log("Error creating listener with " + (listeners == null ? "NULL" : string.Join(", ", listeners)) + ", trying more granular listener.  The error was: " + ex.ToString());
                    }
                }
                // Reached after all five attempts fail. Without a web listener the service cannot
                // work, so the process exits.
                if (!createdListener)
                {
                    Logger.Log("Can't create listening socket, giving up and aborting.");
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                // Catches unexpected errors so they do not propagate into Run. Startup then
                // continues without a web server.
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                Logger.Log("OUT");
            }
        }

        /// <summary>
        /// Binds each host form (wildcards, localhost, loopback, local IP, machine name) across
        /// several ports, with and without a second port and a sub-path. Each outcome is logged as
        /// PASS or FAIL.
        /// </summary>
        private static void RunTests(string label)
        {
            Logger.Log("******************** Test Round 1 - " + label);
            RunTest("+", 52050, 0);
            RunTest("*", 52050, 0);
            RunTest("localhost", 52050, 0);
            RunTest("127.0.0.1", 52050, 0);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 52050, 0);
            RunTest(Environment.MachineName, 52050, 0);

            Logger.Log("******************** Test Round 2 - " + label);
            RunTest("+", 52051, 0);
            RunTest("*", 52051, 0);
            RunTest("localhost", 52051, 0);
            RunTest("127.0.0.1", 52051, 0);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 52051, 0);
            RunTest(Environment.MachineName, 52051, 0);

            Logger.Log("******************** Test Round 3 - " + label);
            RunTest("+", 53050, 0);
            RunTest("*", 53050, 0);
            RunTest("localhost", 53050, 0);
            RunTest("127.0.0.1", 53050, 0);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 53050, 0);
            RunTest(Environment.MachineName, 53050, 0);

            Logger.Log("******************** Test Round 4 - " + label);
            RunTest("+", 53050, 0, "mypath/");
            RunTest("*", 53050, 0, "mypath/");
            RunTest("localhost", 53050, 0, "mypath/");
            RunTest("127.0.0.1", 53050, 0, "mypath/");
            RunTest(IPAddressHelper.GetLocalIPAddress(), 53050, 0, "mypath/");
            RunTest(Environment.MachineName, 53050, 0, "mypath/");

            Logger.Log("******************** Test Round 1B - " + label);
            RunTest("+", 52050, 52051);
            RunTest("*", 52050, 52051);
            RunTest("localhost", 52050, 52051);
            RunTest("127.0.0.1", 52050, 52051);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 52050, 52051);
            RunTest(Environment.MachineName, 52050, 52051);

            Logger.Log("******************** Test Round 2B - " + label);
            RunTest("+", 52051, 52052);
            RunTest("*", 52051, 52052);
            RunTest("localhost", 52051, 52052);
            RunTest("127.0.0.1", 52051, 52052);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 52051, 52052);
            RunTest(Environment.MachineName, 52051, 52052);

            Logger.Log("******************** Test Round 3B - " + label);
            RunTest("+", 53050, 53051);
            RunTest("*", 53050, 53051);
            RunTest("localhost", 53050, 53051);
            RunTest("127.0.0.1", 53050, 53051);
            RunTest(IPAddressHelper.GetLocalIPAddress(), 53050, 53051);
            RunTest(Environment.MachineName, 53050, 53051);

            Logger.Log("******************** Test Round 4B - " + label);
            RunTest("+", 53050, 53051, "mypath/");
            RunTest("*", 53050, 53051, "mypath/");
            RunTest("localhost", 53050, 53051, "mypath/");
            RunTest("127.0.0.1", 53050, 53051, "mypath/");
            RunTest(IPAddressHelper.GetLocalIPAddress(), 53050, 53051, "mypath/");
            RunTest(Environment.MachineName, 53050, 53051, "mypath/");
            Logger.Log("End of tests");
        }

        private static void RunTest(string listener, int port1, int port2, string ext = "")
        {
            string listener1 = "http://" + listener + ":" + port1 + "/" + ext;
            string listener2 = port2 != 0 ? ("http://" + listener + ":" + port2 + "/" + ext) : "";
            try
            {
                Logger.Log("Connection test, listener = " + listener1 + "; listener2 = " + listener2);
                string[] listeners = null;
                if (port2 != 0)
                {
                    listeners = new string[] { listener1, listener2 };
                }
                else
                {
                    listeners = new string[] { listener1 };
                }
                WebServerAgent = new MyMediaEchoService.Web.WebServer(listeners);
                WebServerAgent.Run();
                // Stopped straight away, because a successful start is all the test checks.
                WebServerAgent.Stop();
                Logger.Log("RESULT " + listener1 + " PASS");
            }
            catch (Exception ex)
            {
                Logger.Log("RESULT " + listener1 + " FAIL - " + ex.ToString());
            }
            finally
            {
                // Runs on both pass and fail, so WebServerAgent is always null afterwards.
                WebServerAgent = null;
            }
        }

        /// <summary>
        /// Always ends the process after stopping the components.
        /// </summary>
        public static void Shutdown()
        {
            Shutdown(true);
        }

        /// <summary>
        /// Stops components in order: agent first, then web server, then IPC. A one-second pause
        /// follows before any exit. Passing false leaves the process running, so the caller decides
        /// what happens next.
        /// </summary>
        public static void Shutdown(bool exitEnvironment)
        {
            Logger.Log("Shutdown ...");
            Logger.Log("\tShutting down watch folders...");
            ServiceAgent.Shutdown();
            Logger.Log("\tShutting down web server...");
            WebServerAgent.Stop();
            if (IPCServer != null)
            {
                Logger.Log("\tShutting down IPC server...");
                IPCServer.Stop();
            }
            Logger.Log("Waiting 1 second...");
            Thread.Sleep(1000);
            Logger.Log("Shutdown complete.");

            Logger.Log("");
            if (exitEnvironment)
            {
                Logger.Log("\tExiting runtime now.");
                Environment.Exit(0);
            }
        }
    }
}
