using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ScaleSerialService.Tests
{
    // The service as it starts: stubs/run.sh runs mono-service on the built exe for a scale, with the scale and i21 stand-ins.
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own scaledir and log.
        /// </summary>
        readonly string scaledir = Path.Combine(Path.GetTempPath(), "scaleserial-" + Guid.NewGuid().ToString("N"));

        string Settings(string scale)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The layout is global, then the given scale sections, then dbcon. line=2 sets the
            // trimming the first test checks.
            return "[global]\nscaledir=" + scaledir + "\ni21=127.0.0.1:" + port + "/i21/\ncompany=ACME\nline=2\ntextlength=10\n\n" + scale + "\n[dbcon]\nserver=db1\n\n";
        }

        // Types each reading a second apart once the service has asked for its format (or, with no port, has logged),
        // ends the input, and gives back what the i21 stand-in recorded.
        List<string> Run(string settings, string scale, params string[] readings)
        {
            var run = ServiceFolder.Start(ServiceFolder.Make(settings), "bash", Path.Combine(ServiceFolder.RepositoryRoot(), "stubs", "run.sh") + " . " + scale);
            var records = new ConcurrentQueue<string>();
            run.OutputDataReceived += (sender, e) => { if (e.Data != null) records.Enqueue(e.Data); };
            run.BeginOutputReadLine();
            // This waits up to 300 × 100 ms = 30 s for the format request, or for an error in the
            // log when the port cannot open.
            for (int i = 0; i < 300 && !records.Any(r => r.StartsWith("getdelimiterformat")) && !Log().Contains("Error :"); i++)
                Thread.Sleep(100);
            foreach (string reading in readings)
            {
                Thread.Sleep(1000);
                run.StandardInput.WriteLine(reading);
                run.StandardInput.Flush();
            }
            // There is a last pause so the final reading is handled before input ends. run.sh
            // stops the service once input is closed.
            Thread.Sleep(1000);
            run.StandardInput.Close();
            Assert.True(run.WaitForExit(30000), "the service did not end on SIGTERM");
            // WaitForExit with no timeout also waits for redirected output to reach its end, so
            // records holds every line.
            run.WaitForExit();
            return records.ToList();
        }

        string Log()
        {
            // The leading space is part of the log file name looked for.
            string path = Path.Combine(scaledir, " scaleLog.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void ReadingsAreKeptAndSentOnlyWhenWeightOrMotionChanges()
        {
            var records = Run(Settings("[scale]\ndeviceid=1\ncom=" + scaledir + "-com\nbaud=9600\ndatabits=8\nparity=None\nstopbit=One\nhandshake=None\ndatetime=true\ndevicetype=1\n"),
                "scale", "  100.00 ST", "  120.50 ST", "  120.50 ST", "  120.50 MO");

            Assert.Contains("getdelimiterformat|1", records);
            var sent = records.Where(r => r.StartsWith("send")).ToList();
            // Four readings give three sends, because the third repeats the second's weight and
            // motion.
            Assert.Equal(3, sent.Count);
            Assert.Matches(@"^sendscaleweight\|1\|  100\.00 ST DT=\d{14}\|ACME$", sent[0]);
            Assert.Matches(@"^sendscaleweight\|1\|  120\.50 ST DT=\d{14}\|ACME$", sent[1]);
            Assert.Matches(@"^sendscaleweight\|1\|  120\.50 MO DT=\d{14}\|ACME$", sent[2]);
            // The kept readings are in a file named after the scale's section, inside scaledir.
            var kept = File.ReadAllLines(Path.Combine(scaledir, "scale"));
            // trimmed by the line setting (2): the last two readings before it, then the last reading
            Assert.Equal(3, kept.Length);
            Assert.Equal(sent[1].Split('|')[2], kept[0]);
            Assert.Matches(@"^  120\.50 ST DT=\d{14}$", kept[1]);
            Assert.Equal(sent[2].Split('|')[2], kept[2]);
            Assert.Contains("Service Started", Log());
            Assert.Contains("Serial Port open", Log());
        }

        // The second scale of scale.txt, started by its name; a line too short for the format is logged and the reading goes on.
        [Fact]
        public void SecondScaleRunsByItsNameAndItsGraderReadingsGoToSendGradeReading()
        {
            var records = Run(Settings("[scale]\ndeviceid=1\n\n[grader]\ndeviceid=2\ncom=" + scaledir + "-com\nbaud=9600\ndatabits=8\nparity=None\nstopbit=One\nhandshake=None\ndatetime=false\ndevicetype=2\n"),
                "grader", "   12.00 ST", "   13.00 S", "   14.50 ST");

            // datetime=false leaves the DT= suffix off, and "13.00 S" gives no send.
            Assert.Contains("sendgradereading|2|   12.00 ST|ACME", records);
            Assert.Contains("sendgradereading|2|   14.50 ST|ACME", records);
            Assert.DoesNotContain(records, r => r.StartsWith("sendscaleweight"));
        }

        [Fact]
        public void PortThatCannotOpenIsLoggedAndNothingIsSent()
        {
            // The port lies under a folder that does not exist, so opening it fails.
            var records = Run(Settings("[scale]\ndeviceid=1\ncom=" + scaledir + "/none/ttyS9\nbaud=9600\ndatabits=8\nparity=None\nstopbit=One\nhandshake=None\ndevicetype=1\n"), "scale");

            var log = Log().Split('\n');
            int error = Array.FindIndex(log, l => l.StartsWith("Error :"));
            Assert.True(error >= 0, "no error logged");
            // the restart through ServiceController: under Mono its failure is logged
            Assert.StartsWith("The method or operation is not implemented.", log[error + 1]);
            Assert.DoesNotContain(records, r => r.StartsWith("send") || r.StartsWith("getdelimiterformat"));
        }
    }
}
