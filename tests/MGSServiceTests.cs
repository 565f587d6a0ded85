using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MGS.Tests
{
    /// <summary>
    /// Runs the built MGS.exe under mono-service against lighttpd, in a folder of its own laid out
    /// from the shipped settings and stand-ins. One class, so the tests never overlap: MGS kills
    /// every lighttpd by name.
    /// </summary>
    public class MGSServiceTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a fresh folder
        /// name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mgs-" + Guid.NewGuid().ToString("N"));
        private readonly string replyFile;
        private Process mgs;

        public MGSServiceTests()
        {
            replyFile = Path.Combine(folder, "mapguide", "mapagent", "mapagent.fcgi");
        }

        private string LogPath => Path.Combine(folder, "c:", "mgstatus", "mgstatus.log");

        /// <summary>
        /// A log that does not exist yet reads as empty, so WaitFor keeps polling instead of
        /// throwing before the first line is written.
        /// </summary>
        private string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        private void Setup(string testSize = "true", int dailyRestart = -1, string usePsKill = "false", string displayName = "MapGuide Server", string queryTime = "1")
        {
            string shipped = AppDomain.CurrentDomain.BaseDirectory;
            // Binding to port 0 lets the OS choose a free port. The listener is stopped so
            // lighttpd can take that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(folder, "c:", "mgstatus"));
            Directory.CreateDirectory(Path.GetDirectoryName(replyFile));
            string[] config = File.ReadAllLines(Path.Combine(shipped, "config.ini"));
            config[3] = queryTime;
            config[5] = "0";
            // This swaps only the port, so "…:8008…" becomes "…:41235…" when 41235 was chosen.
            config[7] = config[7].Replace(":8008", ":" + port);
            config[9] = "2";
            config[11] = testSize;
            config[13] = dailyRestart.ToString();
            config[15] = usePsKill;
            config[19] = displayName;
            File.WriteAllLines(Path.Combine(folder, "c:", "mgstatus", "config.ini"), config);
            File.Copy(Path.Combine(shipped, "services.txt"), Path.Combine(folder, "services.txt"));
            // lighttpd gets the same port, so its address matches the one in config.ini.
            File.WriteAllText(Path.Combine(folder, "lighttpd.conf"), File.ReadAllText(Path.Combine(shipped, "mapguide", "lighttpd.conf")).Replace("8008", port));
            // Tests later grow, empty or delete this copy to change what lighttpd serves.
            File.Copy(Path.Combine(shipped, "mapguide", "mapguide", "mapagent", "mapagent.fcgi"), replyFile);
        }

        private void StartMgs()
        {
            // --no-daemon keeps mono-service in the foreground, so mgs.Id is the process that kill
            // -TERM reaches. -d makes the folder the working directory, where services.txt is read
            // and the pid files go.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + folder + "/MGS.lock\" -d:\"" + folder + "\" \"" + typeof(MGSService).Assembly.Location + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            mgs = Process.Start(info);
        }

        private static void Run(string fileName, string arguments)
        {
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }).WaitForExit();
        }

        private void WaitFor(Func<string, bool> seen)
        {
            // Polls every 200 ms for up to 30 s, and fails with the whole log when time runs out.
            DateTime limit = DateTime.Now.AddSeconds(30);
            while (!seen(Log))
            {
                Assert.True(DateTime.Now < limit, "Not seen in the log:\n" + Log);
                Thread.Sleep(200);
            }
        }

        private static int Count(string log, string text)
        {
            // Escaping makes the text match literally. Matches are counted without overlap.
            return Regex.Matches(log, Regex.Escape(text)).Count;
        }

        public void Dispose()
        {
            if (mgs != null)
            {
                Run("kill", "-TERM " + mgs.Id);
                if (!mgs.WaitForExit(5000))
                {
                    mgs.Kill();
                }
                Run("start-stop-daemon", "--stop --pidfile \"" + folder + "/MapGuide Server.pid\" --exec /usr/sbin/lighttpd");
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StopRequestEndsTheService()
        {
            Setup();
            StartMgs();
            WaitFor(log => log.Contains("It was the correct size"));
            Run("kill", "-TERM " + mgs.Id);
            Assert.True(mgs.WaitForExit(5000), "MGS still runs after the stop request");
            string logAtStop = Log;
            // An unchanged log two seconds after the stop shows that nothing ran after exit.
            Thread.Sleep(2000);
            Assert.Equal(logAtStop, Log);
        }

        [Fact]
        public void StoppedServerIsStartedThenChecksPass()
        {
            Setup();
            StartMgs();
            // Three good checks of the 97-byte reply. The first pass found the server stopped, so
            // Killing appears exactly once.
            WaitFor(log => Count(log, "I got something\r\nIt was the correct size:97") == 3);
            Assert.Contains("Stopped\r\nKilling lighttpd and restarting!\r\nRunning\r\nWaiting for MapGuide to warm up\r\nMapGuide should be running", Log);
            Assert.Equal(1, Count(Log, "Killing"));
        }

        [Fact]
        public void ServerThatStaysStoppedIsStartedAgainAtTheNextCheck()
        {
            Setup();
            // Without its config lighttpd cannot run, so every check should find it stopped and
            // restart again.
            File.Delete(Path.Combine(folder, "lighttpd.conf"));
            StartMgs();
            WaitFor(log => Count(log, "Killing lighttpd and restarting!\r\nStopped\r\n") == 2);
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void ReplyOfAnotherSizeRestartsOnlyWithTheSizeTest(string testSize)
        {
            Setup(testSize);
            StartMgs();
            WaitFor(log => log.Contains("I got something"));
            // This appends 15 bytes, so 97 + 15 = 112, the size in the expected log line.
            File.AppendAllText(replyFile, "<!-- grown -->\n");
            int checks = Count(Log, "I got something");
            // Waiting two more checks ensures that at least one check saw the grown reply.
            WaitFor(log => Count(log, "I got something") >= checks + 2);
            if (testSize == "true")
            {
                Assert.Contains("It wasn't the correct size! 112 , i'll try again!\r\nKilling lighttpd and restarting!\r\nRunning", Log);
            }
            else
            {
                // With the size test off, only the first start's Killing is expected.
                Assert.Equal(1, Count(Log, "Killing"));
            }
        }

        [Fact]
        public void FailedRequestAfterAGoodOneRestarts()
        {
            Setup();
            StartMgs();
            WaitFor(log => log.Contains("It was the correct size"));
            File.Delete(replyFile);
            WaitFor(log => log.Contains("Something was wrong while querying MapGuide!\r\nKilling lighttpd and restarting!\r\nRunning"));
        }

        [Theory]
        [InlineData("false", "")]
        [InlineData("true", "Using pskill on MapGuide!\r\n")]
        public void EmptyReplyKillsTheRunningServerAndRestarts(string usePsKill, string psKillLine)
        {
            Setup(usePsKill: usePsKill);
            File.WriteAllText(replyFile, "");
            StartMgs();
            WaitFor(log => log.Contains("I got nothing\r\nKilling lighttpd and restarting!\r\n" + psKillLine + "Running"));
        }

        [Fact]
        public void DailyRestartRunsOnceInItsHour()
        {
            Setup(dailyRestart: DateTime.Now.Hour);
            StartMgs();
            WaitFor(log => Count(log, "It was the correct size") == 3);
            // Three checks all fall in the configured hour, yet the daily restart happens once and
            // is the only Killing.
            Assert.Equal(1, Count(Log, "Initiating MapGuide's daily restart\r\nKilling lighttpd and restarting!"));
            Assert.Equal(1, Count(Log, "Killing"));
        }

        [Fact]
        public void UnknownDisplayNameRestartsNothingWithoutAServiceHost()
        {
            Setup(displayName: "No Such Service", queryTime: "600");
            // StartDebug runs in this process, so relative paths must resolve to the folder. mgs
            // stays null, so Dispose only deletes the folder.
            Directory.SetCurrentDirectory(folder);
            new MGSService().StartDebug();
            WaitFor(log => log.Contains("The MapGuide Service was not found"));
            Assert.DoesNotContain("Killing", Log);
        }
    }
}
