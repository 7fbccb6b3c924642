/*
 * Registers one Windows service installer per section of scale.txt beside the assembly, skipping
 * the [dbcon] and [global] sections. Each InitializeComponent call builds a fresh process
 * installer and service installer, adds both to Installers and overwrites the two fields, so the
 * fields and projectservicename end up holding the last section. Before install, the last service
 * installer is renamed to that bare section name and the name is written to Service.config; before
 * uninstall it is read back, and after install each service installer starts its own service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using ScaleSerialService.Functions;
using ScaleSerialService.Model;

namespace ScaleSerialService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        string projectservicename = "";
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            string txtpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "scale.txt");
            if (File.Exists(txtpath))
            {
                List<ScaleEntity> scales = ScaleSerialController.GetScaleEntity(txtpath);

                // These compare against the lowercased header line with brackets, so "[DBCON]" is
                // skipped but a header with extra spaces is not.
                foreach (string servicename in scales.Where(w => w.ServiceName != "[dbcon]" && w.ServiceName != "[global]").Select(s => s.ServiceName))
                {
                    string name = servicename.Replace("[", "").Replace("]", "").Trim();
                    projectservicename = name;
                    this.InitializeComponent(name);
                }
            }
        }

        private void AfterInstallEventHandler(object sender, InstallEventArgs e)
        {
            using (ServiceController serviceController = new
            ServiceController(((ServiceInstaller)sender).ServiceName))
            {
                serviceController.Start();
            }
        }

        private void BeforeInstallEventHandler(object sender, InstallEventArgs e)
        {
            // Renames only the installer held in the field, dropping the "braneTra " prefix
            // InitializeComponent gave it.
            this.ScaleSerialServiceInstaller.ServiceName = this.projectservicename;


            this.PersistServiceName(this.ScaleSerialServiceInstaller.ServiceName);

        }

        private void BeforeUninstallEventHandler(object sender, InstallEventArgs e)
        {
            Console.WriteLine("BeforeUninstallEventHandler Called");
            this.ScaleSerialServiceInstaller.ServiceName = this.RetrieveServiceName();
            Console.WriteLine("Code for BeforeUninstallEventHandler");
        }

        private void PersistServiceName(string serviceName)
        {
            // The path is relative, so the file lands in the process's current directory and
            // RetrieveServiceName must run from the same one; it is overwritten with a single
            // line.
            TextWriter tw = new StreamWriter("Service.config", false);
            tw.WriteLine(serviceName);
            tw.Close();
        }

        private string RetrieveServiceName()
        {
            string serviceName;
            // Throws if Service.config is absent from the current directory.
            TextReader tr = new StreamReader("Service.config");
            serviceName = tr.ReadLine();
            tr.Close();
            Console.WriteLine("ServiceName" + serviceName);
            return serviceName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent(String servicename)
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.ScaleSerialServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.ScaleSerialServiceInstaller.Description = "braneTra Serial Port Reader for " + servicename;
            this.ScaleSerialServiceInstaller.DisplayName = "braneTra " + servicename;
            this.ScaleSerialServiceInstaller.ServiceName = "braneTra " + servicename;
            this.ScaleSerialServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            

            // 
            // ProjectInstaller
            //
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.ScaleSerialServiceInstaller});

            this.ScaleSerialServiceInstaller.AfterInstall += new InstallEventHandler(AfterInstallEventHandler);
            this.BeforeInstall += new InstallEventHandler(BeforeInstallEventHandler);
            this.BeforeUninstall += new InstallEventHandler(BeforeUninstallEventHandler);

        }
        #endregion

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller ScaleSerialServiceInstaller;
    }
}
