/*
 * Runs as a Windows service that reads text records from a serial-attached scale, cuts weight and
 * motion fields out of each record at column positions fetched over HTTP, and forwards changed
 * readings over HTTP while also keeping a rolling text file. OnStart needs scaleentity and
 * scalelist to be assigned first. It opens the port from scaleentity and calls RunData, which
 * starts the format fetch in the background and then re-arms an asynchronous read after every
 * record. The "[global]" entry of scalelist is shared by every path: it holds the folder for logs
 * and data, the host, and the column layout that GetDelimiterFormat writes into it.
 */
using ScaleSerialService.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ScaleSerialService
{
    /// <summary>
    /// Each instance serves one port, described by scaleentity; both public fields are read in
    /// OnStart, so they must be set before the service starts.
    /// </summary>
    public class ScaleSerialReader : ServiceBase
    {
        /// <summary>
        /// Per-port settings: port parameters, data file name, ShowDateTime, device id and device
        /// type.
        /// </summary>
        public ScaleEntity scaleentity;
        /// <summary>
        /// Must contain an entry whose ServiceName is "[global]". Logging, file output, the host
        /// and the parsed column layout all come from that entry.
        /// </summary>
        public List<ScaleEntity> scalelist;
        protected SerialPort SerialPort;
        /// <summary>
        /// Data file name, copied from scaleentity in OnStart and joined to the global FilePath by
        /// WriteToTextFile.
        /// </summary>
        String filename = "";
        private IContainer components = null;
        public ScaleSerialReader(string[] args)
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // If there is no "[global]" entry, FirstOrDefault yields null and ScaleLog swallows
            // the resulting error, so nothing is logged.
            ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Service Started : " + DateTime.Now);
            try
            {

                // The Enum.Parse calls ignore case, and .Value throws on a missing baud rate or
                // data bit. Any of these errors falls to the catch below, which restarts the
                // service. The 500 ms ReadTimeout also limits each ReadChar in the read loop.
                SerialPort = new SerialPort
                {
                    PortName = scaleentity.PortName,
                    BaudRate = scaleentity.BaudRate.Value,
                    Handshake = (Handshake)Enum.Parse(typeof(Handshake), scaleentity.HandShake, true),
                    Parity = (Parity)Enum.Parse(typeof(Parity), scaleentity.Parity, true),
                    DataBits = scaleentity.DataBit.Value,
                    StopBits = (StopBits)Enum.Parse(typeof(StopBits), scaleentity.StopBit, true),
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                };
                // Stored in a field because WriteToTextFile receives the global entity, not
                // scaleentity.
                filename = scaleentity.FileName;
                if (SerialPort != null && SerialPort.IsOpen)
                {
                    SerialPort.Close();
                    SerialPort.Dispose();
                }
                // RunData needs an open port: its read lambda does nothing if IsOpen is false.
                SerialPort.Open();
                RunData();
                SerialPort.ErrorReceived += SerialPortOnErrorReceived;
                if (!SerialPort.IsOpen)
                {
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Cannot open serial port");
                    // Passes 5 as milliseconds, which RestartService uses both as the stop timeout
                    // and as the start timeout.
                    RestartService(ServiceName, 5);
                }
                else
                {
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Serial Port open : " + DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error : " + ex.Message + " " + DateTime.Now);
                // Inner messages are logged only when they are non-empty, as a second log line.
                if (ex.InnerException != null && ex.InnerException.Message != "")
                {
                    ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + ex.InnerException.Message + " " + DateTime.Now);
                }
                RestartService(ServiceName, 5);
            }

        }
        protected override void OnStop()
        {
            // Disposes only an open port; a port that never opened is left alone.
            if (!SerialPort.IsOpen) return;
            SerialPort.Dispose();
        }
        /// <summary>
        /// Stops and then starts the named service through the Service Control Manager. Any
        /// failure, including a wait that times out, is only logged.
        /// </summary>
        private void RestartService(String serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // The start wait gets whatever is left of the budget. For example, with 5 ms total
                // and a stop that took 3 ms, the start wait is 2 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception exception)
            {
                ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), exception.Message + " " + DateTime.Now);
            }
        }
        private void SerialPortOnErrorReceived(Object sender,
           SerialErrorReceivedEventArgs e)
        {
        }
        /// <summary>
        /// Reads one record per cycle. An asynchronous read fills the buffer, single characters are
        /// read until a carriage return arrives, and the line is cleaned, split into fields,
        /// compared with the last values and then written and sent. The callback calls kickoffRead
        /// again at its end, so reading continues until the port closes.
        /// </summary>
        private void RunData()
        {
            var globalentity = scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault();

            // The column layout is fetched without waiting, and reading starts at once. The
            // globalentity column fields read below are the ones that GetDelimiterFormat assigns
            // when its response arrives.
            Task task = Task.Run(async () =>
            {
                await GetDelimiterFormat(scaleentity, globalentity);
            });
            task.ConfigureAwait(false);
            // These locals are captured by the callback and persist across records. hasChanges
            // stays true until a send clears it.
            bool hasChanges = false;
            var buffer = new byte[2000];
            Action kickoffRead = null;
            string prevdata = "";
            string prevMotion = "";
            kickoffRead = () =>
            {
                if (SerialPort.IsOpen)
                {
                    SerialPort.BaseStream.BeginRead(buffer, 0, buffer.Length, delegate (IAsyncResult ar)
                    {
                        try
                        {
                            if (SerialPort.IsOpen)
                            {
                                int read = SerialPort.BaseStream.EndRead(ar);
                                int lastChar = 0;

                                string writeData = SerialPort.Encoding.GetString(buffer, 0, read);
                                // A record ends at a carriage return (13). If the bulk read did
                                // not contain one, bytes are pulled one at a time. A ReadChar
                                // timeout is logged and the loop tries again while the port stays
                                // open.
                                while (lastChar != 13 && !writeData.Contains("\r") && SerialPort.IsOpen)
                                {
                                    try
                                    {
                                        lastChar = SerialPort.ReadChar();
                                        writeData += Convert.ToChar(lastChar);

                                    }
                                    catch (Exception exce)
                                    {
                                        ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + exce.Message + " " + DateTime.Now);
                                    }
                                }
                                writeData = writeData.Replace(Convert.ToChar(13), '\0');
                                writeData = writeData.Replace(Convert.ToChar(10), '\0');
                                writeData = writeData.Replace("\0", string.Empty);
                                writeData = writeData.Replace("\u0002", string.Empty);
                                writeData.TrimEnd();
                                // Shorter lines are skipped entirely: they are not written to the
                                // file and not sent.
                                if (writeData.Length >= globalentity.TextLength)
                                {
                                    // Fields are cut by fixed column offsets. For example, with a
                                    // motion start of 0 and length 1, the motion string of the
                                    // line "M  12.50" is "M", and with a weight start of 1 and
                                    // length 7 the weight is "  12.50". The weight is not trimmed,
                                    // so a change in padding counts as a change.
                                    string motion = writeData.Substring(globalentity.motionStartingColumn, globalentity.motionFieldLength).Trim();
                                    string weight = writeData.Substring(globalentity.weightStartingColumn, globalentity.weightFieldLength);
                                        // Without motion tracking, only a new weight value marks a
                                        // change.
                                        if (!globalentity.hasMotion)
                                        {
                                            if (prevdata != weight)
                                            {
                                                prevdata = weight;
                                                hasChanges = true;
                                            }
                                        }
                                        else
                                        {
                                            if (prevdata != weight)
                                            {
                                                prevdata = weight;
                                                // prevMotion is updated on a weight change only when
                                                // the motion string equals the configured validation
                                                // value. With a validation value of "M", a weight
                                                // change under "M" records "M" as prevMotion, and a
                                                // weight change under " " keeps the old prevMotion.
                                                if (motion == globalentity.motionStringValidation)
                                                {
                                                    prevMotion = motion;
                                                }
                                                hasChanges = true;
                                            }
                                            else if (motion != prevMotion && prevdata == weight)
                                            {
                                                prevMotion = motion;
                                                hasChanges = true;
                                            }
                                        }
                                        // The timestamp is appended after change detection, so it
                                        // never makes two identical readings look different.
                                        if (scaleentity.ShowDateTime)
                                        {
                                            writeData += string.Format(" DT={0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        }
                                        // Every accepted record is written to the file, whether or
                                        // not it changed.
                                        if (globalentity.FilePath != null && globalentity.FilePath != "")
                                        {
                                            WriteToTextFile(globalentity, writeData);
                                        }
                                        if (globalentity.i21Host != null && globalentity.i21Host != "")
                                        {
                                            // Only changed records are posted. The send runs in
                                            // the background and is not awaited, so an exception
                                            // it throws after logging is not seen here.
                                            if (hasChanges)
                                            {
                                                hasChanges = false;
                                                Task sendTask = Task.Run(async () =>
                                                {
                                                    await SendToUser(scaleentity, globalentity, writeData);
                                                });
                                                sendTask.ConfigureAwait(false);
                                            }
                                        }
                                }

                            }
                        }
                        catch (Exception xe1)
                        {
                            ScaleLog(scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "Error InnerException : " + (xe1.InnerException != null ? xe1.InnerException.Message : xe1.Message) + " " + DateTime.Now);
                        }
                        // Re-arms the read even after an exception, so one bad record does not
                        // stop the loop.
                        kickoffRead();

                    }, null);
                }
            };
            kickoffRead();
        }

        /// <summary>
        /// Keeps the data file as a rolling window of about entity.Line lines. When the file
        /// already holds more than Line non-empty lines, it is rewritten with the last Line lines
        /// plus the new record. Otherwise the record is appended. Any I/O error is silently
        /// ignored.
        /// </summary>
        private void WriteToTextFile(ScaleEntity entity, string str)
        {
            try
            {
                string FilePath = Path.Combine(entity.FilePath, filename);
                if (!Directory.Exists(entity.FilePath))
                {
                    Directory.CreateDirectory(entity.FilePath);
                }
                if (!File.Exists(FilePath))
                {
                    FileStream fs = File.Create(FilePath);
                    fs.Close();
                }
                StringBuilder ss = new StringBuilder();
                StreamReader sr = new StreamReader(FilePath);
                // Splitting with RemoveEmptyEntries means blank lines are not counted toward the
                // limit.
                string[] sLine = sr.ReadToEnd().Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if (sLine.Count() > entity.Line)
                {
                    sr.Dispose();
                    ss = deleteScaleText(entity.Line, sLine);
                }
                sr.Dispose();
                // If Line is 0, deleteScaleText returns an empty builder, so this branch falls
                // through to a plain append.
                if (ss.Length > 0)
                {
                    ss.Append(str);
                    using (StreamWriter sw = new StreamWriter(FilePath))
                    {
                        sw.WriteLine(ss);
                        sw.Dispose();
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(FilePath))
                    {
                        sw.WriteLine(str);
                        sw.Dispose();
                    }
                }

            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Keeps the last counter entries, each followed by a newline. For example, with 5 lines
        /// and counter 3, indices 2, 3 and 4 pass the test i &gt;= 5 - 3.
        /// </summary>
        private StringBuilder deleteScaleText(int counter, string[] fileContent)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < fileContent.Length; i++)
            {
                if (i >= fileContent.Length - counter)
                {
                    s.Append(fileContent[i] + Environment.NewLine);
                }
            }
            return s;
        }
        /// <summary>
        /// Appends a line to a log named after ServiceName, with the text "braneTra" removed, plus
        /// "Log.txt", in the entity's FilePath. Every failure, including a null entity, is
        /// swallowed, so logging never throws into its callers.
        /// </summary>
        private void ScaleLog(ScaleEntity entity, string str)
        {
            try
            {
                string FilePath = Path.Combine(entity.FilePath, ServiceName.Replace("braneTra", string.Empty) + "Log.txt");
                if (!Directory.Exists(entity.FilePath))
                {
                    Directory.CreateDirectory(entity.FilePath);
                }
                if (!File.Exists(FilePath))
                {
                    FileStream fs = File.Create(FilePath);
                    fs.Close();
                }
                using (StreamWriter sw = File.AppendText(FilePath))
                {
                    sw.WriteLine(str);
                    sw.Dispose();
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Posts one record as JSON with the device id, the data and a ReturnValue of 0. The
        /// endpoint is chosen by intDeviceType: 1 goes to sendscaleweight, and any other value goes
        /// to sendgradereading. A non-success status is only logged. Exceptions are logged and then
        /// rethrown.
        /// </summary>
        async Task SendToUser(ScaleEntity entity, ScaleEntity globalentity, Object strDeviceData = null)
        {
            string sAPIProtocol = "http";
            string url = globalentity.i21Host;
            // The Basic credentials are the Base64 of a colon-joined string that includes the
            // global CompanyName.
            string plainText = "weighingScale:scale:" + globalentity.CompanyName + ":1:" + 0;
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            string encodedCredentials = System.Convert.ToBase64String(plainTextBytes);
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = new Uri(sAPIProtocol + "://" + url);
                    // Drops everything from the last "/" of the host's path. For example, the host
                    // "srv/app/x" has the path "/app/x", which gives "/app", and a bare "srv" has
                    // the path "/", which gives "". The API path is then appended to that prefix.
                    string requestPath = client.BaseAddress.AbsolutePath.Remove(client.BaseAddress.AbsolutePath.LastIndexOf("/"));
                    // HTTP POST
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

                    var expando = new ExpandoObject();
                    var d = expando as IDictionary<string, Object>;
                    d["intScaleDeviceId"] = entity.ScaleDevice;
                    d["strDeviceData"] = strDeviceData;
                    d["ReturnValue"] = 0;
                    if (entity.intDeviceType == 1)
                    {
                        HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/grain/api/scaledeviceinterfaceFile/sendscaleweight", requestPath), expando).ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            ScaleLog(globalentity, response.ReasonPhrase + " " + DateTime.Now);
                        }
                    }
                    else
                    {
                        HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/grain/api/scaledeviceinterfaceFile/sendgradereading", requestPath), expando).ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            ScaleLog(globalentity, "Response " + response.ReasonPhrase + " " + DateTime.Now);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ScaleLog(globalentity, "Error : " + ex.Message + " " + DateTime.Now);
                    throw;
                }
            }
        }

        /// <summary>
        /// Asks the server for the device's record layout and stores it in globalentity, where the
        /// read loop in RunData picks it up. The body is parsed before the status is checked, so a
        /// failed response that still has matching pairs is applied.
        /// </summary>
        async Task GetDelimiterFormat(ScaleEntity entity, ScaleEntity globalentity)
        {
            string sAPIProtocol = "http";
            string url = globalentity.i21Host;
            string plainText = "weighingScale:scale:" + globalentity.CompanyName + ":1:" + 0;
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            string encodedCredentials = System.Convert.ToBase64String(plainTextBytes);
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = new Uri(sAPIProtocol + "://" + url);
                    string requestPath = client.BaseAddress.AbsolutePath.Remove(client.BaseAddress.AbsolutePath.LastIndexOf("/"));
                    // HTTP POST
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
                    var expando = new ExpandoObject();
                    var d = expando as IDictionary<string, Object>;
                    d["intScaleDeviceId"] = entity.ScaleDevice;
                    HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("{0}/grain/api/scaledeviceinterfaceFile/getdelimiterformat", requestPath), expando).ConfigureAwait(false);
                    var str = await response.Content.ReadAsStringAsync();
                    List<string> values = new List<string>();
                    // Matches each "key":value pair in flat JSON, with the value optionally quoted
                    // and ending before a quote, comma or closing brace. Only the values are kept,
                    // in order of appearance.
                    string sPattern = "\\\"(?<key>[^\\\"]+)\\\"\\:\\\"?(?<value>[^\\\",}]+)\\\"?\\,?";

                    foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(str, sPattern))
                    {
                        if (match.Success)
                        {
                            values.Add(match.Groups["value"].Value);
                        }
                    }
                    string[] vals = values.ToArray();
                    // Fields are taken by position: value 0 is skipped, and values 1 to 6 are the
                    // weight start and length, the motion flag, the motion start and length, and
                    // the motion validation string. Fewer than seven values throws, which is
                    // logged and rethrown.
                    globalentity.weightStartingColumn = Convert.ToInt32(vals[1]);
                    globalentity.weightFieldLength = Convert.ToInt32(vals[2]);
                    globalentity.hasMotion = Convert.ToBoolean(vals[3]);
                    globalentity.motionStartingColumn = Convert.ToInt32(vals[4]);
                    globalentity.motionFieldLength = Convert.ToInt32(vals[5]);
                    globalentity.motionStringValidation = vals[6];

                    if (!response.IsSuccessStatusCode)
                    {
                        ScaleLog(globalentity, response.ReasonPhrase + " " + DateTime.Now);
                    }
                }
                catch (Exception ex)
                {
                    ScaleLog(globalentity, "Error : " + ex.Message + " " + DateTime.Now);
                    throw;
                }
            }
        }
        /// <summary>
        /// Runs the service in-process. It starts it, then once a second posts a fixed sample
        /// record through SendToUser, and stops after the loop ends.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            for (int i = 0; i <= 500000;)
            {
                Thread.Sleep(1000);
                Task task = Task.Run(async () =>
                {
                    await SendToUser(scaleentity, scalelist.Where(w => w.ServiceName == "[global]").FirstOrDefault(), "," + DateTime.Now.ToString("MM/dd/yyyy") + "," + DateTime.Now.ToString("HH:mm:ss") + ",17.76,56.5,54.0,,,Corn,1215067,,,,,140418,NTEP");
                });
                task.ConfigureAwait(false);
                // The counter advances only when the background send has already finished by this
                // check, so the loop runs until 500001 such checks succeed.
                if (task.IsCompleted)
                {
                    i++;
                }

            }
            this.OnStop();
        }
        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when it exists; the serial port is handled in
            // OnStop.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
