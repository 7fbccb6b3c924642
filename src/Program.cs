/*
 * Reads scale settings from scale.txt and creates one ScaleSerialReader for each entry except the
 * [dbcon] and [global] sections. When run interactively, each reader is started and stopped in
 * turn through TestStartupAndStop, receiving its entry's settings as string arguments. Otherwise
 * all readers are passed together to the service control manager. If the file is missing, the
 * process returns without doing anything.
 */
using ScaleSerialService;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ScaleSerialService
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Registered before the settings file is read, so exceptions thrown while loading the
            // settings also reach the exit handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // The settings file is found next to the executing assembly, not in the current
            // working directory.
            var txtpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "scale.txt");
            if (!File.Exists(txtpath))
                return;

            var scalelist = ScaleSerialService.Functions.ScaleSerialController.GetScaleEntity(txtpath);
            if (Environment.UserInteractive)
            {
                // Only the two shared sections are skipped. For example, an entry named "[ Scale1
                // ]" becomes the name "Scale1", the service "braneTra Scale1" and the log
                // "Scale1Application".
                foreach (var servicename in scalelist.Where(w => w.ServiceName != "[dbcon]" && w.ServiceName != "[global]").Select(s => s.ServiceName))
                {
                    var name = servicename.Replace("[", "").Replace("]", "").Trim();
                    // scaleentity is the first entry whose raw section name matches exactly. The
                    // reader also gets the whole list, including the shared sections.
                    var service = new ScaleSerialReader(args)
                    {
                        ServiceName = "braneTra " + name,
                        EventLog =
                        {
                            Log = name + "Application"
                        },
                        CanHandlePowerEvent = true,
                        CanHandleSessionChangeEvent = true,
                        CanPauseAndContinue = true,
                        CanShutdown = true,
                        CanStop = true,
                        scaleentity = scalelist.Where(w => w.ServiceName == servicename).FirstOrDefault(),
                        scalelist = scalelist
                    };
                    // Numeric settings are converted with ToString and placed into the array in
                    // this fixed order.
                    var clParameters = new string[] { service.scaleentity.BaudRate.ToString(), service.scaleentity.DatabaseName, service.scaleentity.DataBit.ToString(), service.scaleentity.FileName, service.scaleentity.FilePath, service.scaleentity.HandShake, service.scaleentity.InterfaceType, service.scaleentity.Parity, service.scaleentity.PassWord, service.scaleentity.PortName, service.scaleentity.ScaleDevice.ToString(), service.scaleentity.Server, service.scaleentity.ServiceName, service.scaleentity.StopBit, service.scaleentity.UserName, service.scaleentity.intDeviceType.ToString()};
                    service.TestStartupAndStop(clParameters);
                }
            }
            else
            {
                var ServicesToRun = new System.Collections.Generic.List<ServiceBase>();
                // Uses the same filter as the interactive branch, so both modes build the same set
                // of readers.
                foreach (var servicename in scalelist.Where(w => w.ServiceName != "[dbcon]" && w.ServiceName != "[global]").Select(s => s.ServiceName))
                {
                    var name = servicename.Replace("[", "").Replace("]", "").Trim();
                    var service = new ScaleSerialReader(args)
                    {
                        ServiceName = "braneTra " + name,
                        EventLog =
                        {
                            Log = name + "Application"
                        },
                        CanHandlePowerEvent = true,
                        CanHandleSessionChangeEvent = true,
                        CanPauseAndContinue = true,
                        CanShutdown = true,
                        CanStop = true,
                        scaleentity = scalelist.Where(w => w.ServiceName == servicename).FirstOrDefault(),
                        scalelist = scalelist
                    };
                    ServicesToRun.Add(service);
                }
                // Every reader is hosted in this one process, and this call blocks until the
                // services stop.
                ServiceBase.Run(ServicesToRun.ToArray());
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            // The exception's HRESULT becomes the process exit code.
            Environment.Exit(System.Runtime.InteropServices.Marshal.GetHRForException(ex));
        }
    }
}
