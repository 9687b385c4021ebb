using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace AppScanAdapterService
{
    /// <summary>
    /// Launches the AppScan Tester Edition HPQC adapter as a windows service
    /// </summary>
    public class AdapterService : ServiceBase
    {
        /// <summary>
        /// Used both for the stop command's wait and for the adapter's own wait, so a stop can take
        /// up to about 60 seconds before the adapter is killed.
        /// </summary>
        private static int WAIT_TIMEOUT = 30000;    //30 seconds

        /// <summary>
        /// Object sempaphore used to restrict access to the java process
        /// </summary>
        private Object processLock = new Object();

        /// <summary>
        /// Handle to the running Java adapter process
        /// </summary>
        private Process javaProcess;

        /// <summary>
        /// Thread used for monitoring the java process for errors
        /// </summary>
        private Thread monitorThread;

        /// <summary>
        /// Directory containing the adapter jar files
        /// </summary>
        private String adapterDirectory;

        private System.ComponentModel.IContainer components;

        public AdapterService()
        {
            InitializeComponent();
        }

        protected void ResetAdapter()
        {
            lock (processLock)
            {
                javaProcess = null;
            }
        }

        /// <summary>
        /// Determines the path to the bundled java executable
        /// </summary>
        protected String GetJREPath()
        {
            // Find the path to the executable running this service
            string executablePath = Process.GetCurrentProcess().MainModule.FileName;
            // Also sets adapterDirectory as a side effect; GetAdapterArgs and both launches read
            // it, so this must run before them.
            adapterDirectory = executablePath.Substring(0, executablePath.LastIndexOf("\\"));

            // Jump up two folders from the adapter home
            string adapterParent = adapterDirectory.Substring(0, adapterDirectory.LastIndexOf("\\"));
            // Assumes the service executable sits at least three folders deep; a shallower path
            // makes LastIndexOf return -1 and Substring throw.
            string installDirectory = adapterParent.Substring(0, adapterParent.LastIndexOf("\\"));

            // Build the path to the bundled JRE
            String jrePath = installDirectory + "\\server\\win32\\ibm-java2-i386-50\\jre\\bin\\java.exe";
            EventLog.WriteEntry(this.ServiceName, "Using JRE located at " + jrePath, EventLogEntryType.Information);

            return jrePath;
        }

        /// <summary>
        /// Retrieves the command line args required to launch the AppScan adpater java process
        /// </summary>
        /// <returns>Command line args to launch the AppScan adapter java process</returns>
        protected StringBuilder GetAdapterArgs()
        {
            // Read the adapter classpath from the jars.txt file
            String[] classpath = File.ReadAllLines(Path.Combine(adapterDirectory, "jars.txt"));

            StringBuilder arguments = new StringBuilder();
            // Relative to the working directory, which is set to adapterDirectory before each
            // launch.
            arguments.Append(" -Dlog4j.configuration=file:.\\log4j.properties");
            arguments.Append(" -classpath \"");

            foreach (String file in classpath)
            {
                // Entries in jars.txt are taken as paths relative to adapterDirectory; each gets a
                // trailing semicolon, so "a.jar" and "b.jar" give ".\a.jar;.\b.jar;".
                arguments.Append(".\\");
                arguments.Append(file);
                arguments.Append(";");
            }

            // The quote closes the classpath, so any jar names with spaces stay in one argument;
            // the main class name must follow it.
            arguments.Append("\" com.ibm.rqm.adapter.appscan.ase.QMASEAdapter");
            return arguments;
        }

        /// <summary>
        /// Launched the Adapter as a java process and starts a monitor thread
        /// </summary>
        protected void LaunchAdapter()
        {
            String javaPath = this.GetJREPath();

            StringBuilder arguments = GetAdapterArgs();
            // Appended after the main class, so it reaches the adapter as a program argument
            // rather than as a JVM option.
            arguments.Append(" -useConnectionFile");

            EventLog.WriteEntry(this.ServiceName,
                            "Launching Adapter with params: " + arguments.ToString(),
                            EventLogEntryType.Information);

            ProcessStartInfo processInfo = new ProcessStartInfo(javaPath, arguments.ToString());
            processInfo.WorkingDirectory = adapterDirectory;

            //Make sure this does not conflict with the StopAdapter thread
            lock (processLock)
            {
                // Process.Start can return null for some start settings; this code then throws on
                // Id and OnStart only logs the message.
                javaProcess = Process.Start(processInfo);
                EventLog.WriteEntry(this.ServiceName, "Launched Adapter Process: "
                    + javaProcess.Id, EventLogEntryType.Information);

                // Monitoring thread runs while the Java adapter is executing
                monitorThread = new Thread(new ThreadStart(MonitorJavaProcess));
                // Started inside the lock, so the monitor cannot reach javaProcess before it is
                // assigned.
                monitorThread.Start();
            }
        }

        /// <summary>
        /// Monitors the java process, logging an error if it ends abnormally
        /// </summary>
        public void MonitorJavaProcess()
        {
            try
            {
                bool exited = false;
                while (!exited)
                {
                    // Pause 10 seconds
                    Thread.Sleep(10000);

                    //Make sure this does not conflict with the StopAdapter thread
                    lock (processLock)
                    {
                        // Throws if StopAdapter has already set javaProcess to null; the exception
                        // is logged and the thread ends.
                        if (javaProcess.HasExited)
                        {
                            // Log error indicating premature termination of the
                            // adapter service
                            EventLog.WriteEntry(this.ServiceName,
                                "Adapter has terminated abnormally.  Check "
                                + "the AppScanAdapter.log file for details.  " 
                                + "Exit Code=" + javaProcess.ExitCode,
                            EventLogEntryType.Error);
                            // One error entry per exit; the adapter is not restarted.
                            exited = true;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Ignore as thread will be aborted when service is stopped
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(this.ServiceName, e.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Stops the adapter and terminates the java process if necessary
        /// </summary>
        protected void StopAdapter()
        {
            // Reads javaProcess outside the lock and before the null check below, so it throws if
            // the launch failed; OnStop then logs it and skips the stop steps.
            EventLog.WriteEntry(this.ServiceName, "Stopping Adapter Process: "
                + javaProcess.Id, EventLogEntryType.Information);
       
            //Make sure does not conflict with the MonitorJavaProcess thread
            lock (processLock)
            {
                // Abort the monitor thread while we shut down
                monitorThread.Abort();

                // Rebuilds the same classpath so the stop command runs the same adapter class in a
                // second JVM.
                String javaPath = this.GetJREPath();
                StringBuilder arguments = GetAdapterArgs();

                arguments.Append(" -stop");

                // Run a second instance of the adapter java process with the -stop param.
                EventLog.WriteEntry(this.ServiceName,
                                "Launching Adapter with params: " + arguments.ToString(),
                                EventLogEntryType.Information);

                ProcessStartInfo processInfo = new ProcessStartInfo(javaPath, arguments.ToString());
                processInfo.WorkingDirectory = adapterDirectory;
                // The wait below is only bounded; if the stop process hangs it is left running.
                Process stopProcess = Process.Start(processInfo);

                // Wait for stop process to terminate
                stopProcess.WaitForExit(WAIT_TIMEOUT);

                // If the java process did not terminate gracefully, kill it and move on.
                if (javaProcess != null)
                {
                    // Gives the adapter its own timeout after the stop command, because the stop
                    // command returning does not mean the adapter has exited.
                    if (!javaProcess.HasExited)
                    {
                        javaProcess.WaitForExit(WAIT_TIMEOUT);
                    }
                    if (!javaProcess.HasExited)
                    {
                        // Last resort; the adapter gets no chance to clean up.
                        javaProcess.Kill();
                    }
                }

                // Clean up
                this.ResetAdapter();
            }
        }

        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry(this.ServiceName, 
                "IBM Rational AppScan Tester Edition Adapter started.", 
                EventLogEntryType.Information);

            // Failures are logged, not thrown, so the service still reports as started even when
            // the adapter is not running.
            try
            {
                // Launch the adapter
                this.LaunchAdapter();
            }
            catch (Exception ex)
            {
                // Log error
                EventLog.WriteEntry(this.ServiceName, ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry(this.ServiceName,
                "IBM Rational AppScan Tester Edition Adapter stopped.",
                EventLogEntryType.Information);

            // Failures are logged rather than thrown so the service still stops.
            try
            {
                // Stop the adapter
                this.StopAdapter();
            }
            catch (Exception ex)
            {
                // Log error
                EventLog.WriteEntry(this.ServiceName, ex.Message, EventLogEntryType.Error);
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "IBM Rational AppScan Tester Edition RQM Adapter";
        }
    }
}
