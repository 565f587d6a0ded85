/*
 * Runs as a Windows service that watches another Windows service and restarts it when it looks
 * unhealthy. OnStart starts a background thread in Run, which reads settings from a fixed config
 * file and then loops forever. Each cycle, Run finds the watched service by display name and
 * requests a URL from it. It calls KillAndRestart when the service is stopped, the request fails
 * or returns nothing, the response size differs from the first one (when size testing is on), or
 * the daily restart hour arrives. KillAndRestart ends the process, then stops and starts the
 * service with bounded polling. Every step appends text to currentMgStatus, which Run clears each
 * cycle and writes to the log with a timestamp.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace MGS
{
    public class MGSService : ServiceBase
    {
        /// <summary>
        /// Holds the status lines of one check cycle. Run clears it at the start of each cycle and
        /// appends it to the log file, and KillAndRestart and PsKillMG add to it.
        /// </summary>
        private string currentMgStatus = "";
        private string logFilePath = "";
        /// <summary>
        /// This and the two fields below are in milliseconds, because ReadConfig multiplies the
        /// configured seconds by 1000 (30 becomes 30000). The 100000 starting values are replaced
        /// when Run calls ReadConfig.
        /// </summary>
        private int maxReqTime;
        private int queryTime = 100000;
        private int startTime = 100000;
        private string url = "";
        private string psKillPath = "";
        private string mgDisplayName = "";
        private string mgProcessName = "";
        /// <summary>
        /// Hour of the day, compared with DateTime.Now.Hour (0 to 23), at which Run forces one
        /// restart per day.
        /// </summary>
        private int dailyRestart;
        private Thread thread;
        private bool testSize;
        private bool usePsKill;
        private System.ComponentModel.IContainer components;
        public MGSService()
        {
            InitializeComponent();
        }
        public void StartDebug()
        {
            // Goes through the same start path as the service manager; OnStart ignores its args,
            // so null is accepted.
            this.OnStart(null);
        }
        //This is the worst function i've ever written, but it gets the job done
        private void KillAndRestart()
        {
            ServiceController mgService = null;
            int stopRetryCount = 0;    //This is to keep track of the number of times that it's retried to stop the service
            int startRetryCount = 0;    //This is to keep track of the number of times that it's polled for the service to start
            string mgS = "";    


			currentMgStatus = currentMgStatus + "\r\nKilling " + this.mgProcessName + " and restarting!";
            // Ends the process first, either with the external tool or by killing every process
            // with the configured name. Only then is the service controller used.
            if (this.usePsKill)
            {
               PsKillMG();
               Thread.Sleep(1000);
            }
            else
            {
                foreach (Process Proc in Process.GetProcessesByName(this.mgProcessName))
                {
                    if (!Proc.HasExited)
                    {
                        Proc.Kill();
                        Proc.WaitForExit(1000);
                    }
                }
            }
            // The status is kept as its enum name, so the branches below compare strings such as
            // "Running" and "Stopped".
            mgService = GetMapGuideService();
            mgS = mgService.Status.ToString();
            if (mgS == "Running")
            {
                mgService.Stop();
                // Polls once a second for at most 10 tries, fetching a fresh controller each time
                // and logging every status seen.
                do
                {
                    Thread.Sleep(1000);
                    mgService = GetMapGuideService();
                    mgS = mgService.Status.ToString();
                    currentMgStatus = currentMgStatus + "\r\n" + mgS;
                    stopRetryCount++;
                } while (mgS != "Stopped" && stopRetryCount != 10);
                // The process is killed a second time only when 10 polls passed without seeing
                // Stopped. mgS is not refreshed after this kill, so the start below runs only if
                // the last poll saw Stopped.
                if (stopRetryCount == 10)
                {
                    if (this.usePsKill)
                    {
                       PsKillMG();
                       Thread.Sleep(1000);
                    }
                    else
                    {
                        foreach (Process Proc in Process.GetProcessesByName(this.mgProcessName))
                        {
                            if (!Proc.HasExited)
                            {
                                Proc.Kill();
                                Proc.WaitForExit(1000);
                            }
                        }
                    }
                }

            }
            // This branch is also reached directly when the service was already stopped on entry,
            // as in Run's Stopped check.
            if (mgS == "Stopped")
            {
                mgService.Start();
                // Polls until "Running", at most 10 times, so a service that stays stopped is
                // started again on the next check.
                do
                {
                    Thread.Sleep(1000);
                    mgService = GetMapGuideService();
                    mgS = mgService.Status.ToString();
                    currentMgStatus = currentMgStatus + "\r\n" + mgS; 
                    startRetryCount++;
                } while (mgS != "Running" && startRetryCount != 10);
                currentMgStatus = currentMgStatus + "\r\nWaiting for MapGuide to warm up";
                // Blocks the monitor thread for startTime ms, so the next query does not reach a
                // service that is still starting.
                System.Threading.Thread.Sleep(this.startTime);
                currentMgStatus = currentMgStatus + "\r\nMapGuide should be running";
            }
        }
        //Queries the Mapagent and records the size of the response
        private StringBuilder QueryMapagent(StringBuilder sb, ref long reqsize)
        {
            // Reads the body in 8 KB chunks, decoding each chunk on its own as UTF-8 and appending
            // it to sb.
            byte[] buf = new byte[8192];
            HttpWebRequest reqMap = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                reqMap.Timeout = this.maxReqTime;
                HttpWebResponse respMap = (HttpWebResponse)reqMap.GetResponse();
                Stream stream = respMap.GetResponseStream();
                // reqsize comes from the Content-Length header, not from the bytes read. A
                // response without that header reports -1, which Run treats as no response.
                reqsize = respMap.ContentLength;
                int count = 0;
                do
                {
                    count = stream.Read(buf, 0, buf.Length);
                    if (count != 0)
                    {

                        sb.Append(Encoding.UTF8.GetString(buf, 0, count));
                    }
                }
                while (count > 0);
                respMap.Close();
            }
            catch (Exception)
            {
                sb.Append("Error");
            }
            return sb;
        }
        /// <summary>
        /// Scans all installed services for an exact display name match. It returns the last match
        /// if there are several, or null if there is none.
        /// </summary>
        private ServiceController GetMapGuideService()
        {
            ServiceController[] services;
            services = ServiceController.GetServices();
            ServiceController mgService = null;
            foreach (ServiceController Service in services)
            {
                if (Service.DisplayName == this.mgDisplayName)
                {
                    mgService = Service;
                }
            }
            return mgService;
        }
        private void ReadConfig()
        {
            // Only the values at odd indices 1 through 21 are read, and the even lines are
            // ignored. A short file or a non-numeric value throws here, on the monitor thread.
            string[] configFile = File.ReadAllLines("c:\\mgstatus\\config.ini");
            logFilePath = configFile[1];
            queryTime = int.Parse(configFile[3]) * 1000;
            startTime = int.Parse(configFile[5]) * 1000;
            url = configFile[7];
            maxReqTime = int.Parse(configFile[9]) * 1000;
            // Only the exact lowercase text "true" turns the flag on; anything else turns it off.
            if (configFile[11] == "true")
            {
                testSize = true;
            }
            else
            {
                testSize = false;
            }
            dailyRestart = int.Parse(configFile[13]);
            if (configFile[15] == "true")
            {
                this.usePsKill = true;
                // The tool path is read only when the tool is enabled.
                this.psKillPath = configFile[17];
            }
            else
            {
                this.usePsKill = false;
            }
            this.mgDisplayName = configFile[19];
            this.mgProcessName = configFile[21];
        }
        protected override void OnStart(string[] args)
        {
            // All monitoring runs on this thread so OnStart returns at once. As a background
            // thread, it does not keep the process alive by itself.
            thread = new Thread(Run);			//Start the run thread
            thread.Name = "MgStatus";
            thread.IsBackground = true;
			// The argument arrives as Run's data parameter, which Run does not use.
			thread.Start(this);
        }
        private void PsKillMG()
        {
            this.currentMgStatus = this.currentMgStatus + "\r\nUsing pskill on MapGuide!";
            // Runs the configured executable with the process name as its only argument. It then
            // waits for that executable to exit, with no timeout.
            Process Proc = new Process();
            Proc.StartInfo.FileName = this.psKillPath;
            Proc.StartInfo.UseShellExecute = false;
            Proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Proc.StartInfo.CreateNoWindow = true;
            Proc.StartInfo.Arguments = this.mgProcessName;
            Proc.Start();
            Proc.WaitForExit();
            Proc.Close();
        }
        //Sends the mapagent a request, tests the response, restarts MapGuide if errors were found
        private void Run(object data)
        {
            ServiceController mgService = null;
            mgService = GetMapGuideService();

            bool firstReq = true;   //This is used to check the size of the first response
            long baseVal = 0;       //This is the size of the first response
            long reqsize = 0;       //Size of the current response
            string logText = "";    //This is the time element that will get written to the log text
            // Days of the month run from 1 to 31, so lastDay starting at 0 lets the first cycle in
            // the restart hour restart the service. After that, there is at most one restart per
            // day.
            int curDay = 0;
            int lastDay = 0;
            this.ReadConfig();
            // Creates an empty log file so the later appends have a file to write to.
            if (!File.Exists(logFilePath))
            {
                File.WriteAllText(logFilePath, "");
            }
            while (true)
            {
                mgService = GetMapGuideService();
                currentMgStatus = "";

				//Generate the logging timestamp
                logText = "\r\n***" + System.DateTime.Now.Year.ToString() + "-" + System.DateTime.Now.Month.ToString() + "-" + System.DateTime.Now.Day.ToString() + " " + System.DateTime.Now.Hour.ToString() +
                ":" + System.DateTime.Now.Minute.ToString() + ":" + System.DateTime.Now.Second.ToString() + "***\r\n";

                // When the service is not found, nothing is restarted; the cycle only logs and
                // sleeps.
                if (mgService == null)
                {
                    currentMgStatus = currentMgStatus + "\r\nThe MapGuide Service was not found";
                }
                else
                {
                    currentMgStatus = currentMgStatus + "\r\nMapGuide Service found";
                    currentMgStatus = currentMgStatus + "\r\n" + mgService.Status.ToString();
                    //This section is in charge of checking to see if it is time to do the daily MapGuide restart
                    if (System.DateTime.Now.Hour == this.dailyRestart)
                    {
                        curDay = System.DateTime.Now.Day;
                        if (curDay != lastDay)
                        {
                            currentMgStatus = currentMgStatus + "\r\nInitiating MapGuide's daily restart";
                            KillAndRestart();
                            File.AppendAllText(logFilePath, logText + currentMgStatus);
                            lastDay = curDay;
                            // Each restart path logs and then skips the queryTime sleep. The next
                            // check therefore starts right after KillAndRestart, which has already
                            // waited startTime.
                            continue;
                        }
                    }
                    //This stuff checks the report status and sends the response to the log
                    if (mgService.Status.ToString() == "Stopped")
                    {
                        KillAndRestart();
                        File.AppendAllText(logFilePath, logText + currentMgStatus);
                        continue;
                    }
                    StringBuilder sb = new StringBuilder();
                    sb = QueryMapagent(sb, ref reqsize);
                    if (reqsize > 0)
                    {
                        if (sb.ToString() == "Error")
                        {
                            currentMgStatus = currentMgStatus + "\r\nSomething was wrong while querying MapGuide!";
                            KillAndRestart();
                            File.AppendAllText(logFilePath, logText + currentMgStatus);
                            continue;
                        }
                        else
                        {
                            currentMgStatus = currentMgStatus + "\r\nI got something";
                            // baseVal is set from the first successful response whether or not
                            // testSize is on.
                            if (firstReq)
                            {
                                firstReq = false;
                                baseVal = reqsize;
                            }
                            if (this.testSize)
                            {
                                // The sizes must match exactly: with baseVal 5120, a later 5119
                                // triggers a restart. baseVal is never reset, so every later
                                // response is compared with that first size.
                                if (reqsize == baseVal)
                                {
                                    currentMgStatus = currentMgStatus + "\r\nIt was the correct size:" + reqsize;
                                }
                                else
                                {
                                    currentMgStatus = currentMgStatus + "\r\nIt wasn't the correct size! " + reqsize + " , i'll try again!";
                                    KillAndRestart();
                                    File.AppendAllText(logFilePath, logText + currentMgStatus);
                                    continue;
                                }
                            }

                        }
                    }
                    else
                    {
                        currentMgStatus = currentMgStatus + "\r\nI got nothing";
                        KillAndRestart();
                        File.AppendAllText(logFilePath, logText + currentMgStatus);
                        continue;
                    }
                }

                File.AppendAllText(logFilePath, logText + currentMgStatus);
                // Sleeps only after a cycle that did not restart.
                System.Threading.Thread.Sleep(queryTime);  //adds delay
            }
        }
        protected override void OnStop()
        {
            // Kills every still-running process returned for the name "MGS.exe", waiting up to 1 s
            // for each to exit.
            foreach (Process Proc in Process.GetProcessesByName("MGS.exe"))
            {
                if (!Proc.HasExited)
                {
                    Proc.Kill();
                    Proc.WaitForExit(1000);
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "MGSService";
        }
    }
}
