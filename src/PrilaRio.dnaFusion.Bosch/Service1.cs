/*
 * Runs as a Windows service that builds a BoschManager and starts it when the service starts, then
 * stops and drops it when the service stops. It also has static helpers that start, stop or
 * restart a named service through ServiceController and wait for the target status.
 * ProjectInstaller is picked up through RunInstaller and registers the service under the same
 * DefaultServiceName with automatic start. Its account choice depends on Service1.UseUserAccount,
 * which has to be set before the installer runs.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PrilaRio.dnaFusion.Bosch
{
    public class Service1 : ServiceBase
    {
        public const string DefaultServiceName = "PrilaRio.dnaFusion.Bosch2";
        private BoschManager _manager;

        public Service1()
        {
            ServiceName = DefaultServiceName;
        }

        /// <summary>
        /// Set by the install verb when a user account is given; read by the installer
        /// </summary>
        public static bool UseUserAccount { get; set; }

        protected override void OnStart(string[] args)
        {
            _manager = new BoschManager();
            _manager.Start();
        }

        protected override void OnStop()
        {
            // OnStop can run after an OnStart that threw before _manager was assigned, so the null
            // check avoids a NullReferenceException; clearing the field makes the next OnStart
            // build a fresh manager.
            _manager?.Stop();
            _manager = null;
        }

        public static void StartService(string name, int timeout)
        {
            using (var service = new ServiceController(name))
            {
                service.Start();
                // The timeout is in milliseconds, so 30000 waits up to 30 seconds; if the status
                // is not reached in time, WaitForStatus throws
                // System.ServiceProcess.TimeoutException.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeout));
            }
        }

        public static void StopService(string name, int timeout)
        {
            using (var service = new ServiceController(name))
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeout));
            }
        }

        public static void RestartService(string name, int timeout)
        {
            // This controller only reads Status and is disposed before StartService opens its own,
            // so a service that is already stopped is just started.
            using (var service = new ServiceController(name))
                if (service.Status != ServiceControllerStatus.Stopped)
                    StopService(name, timeout);
            StartService(name, timeout);
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller _processInstaller = new ServiceProcessInstaller();

        public ProjectInstaller()
        {
            Installers.Add(_processInstaller);
            Installers.Add(new System.ServiceProcess.ServiceInstaller
            {
                ServiceName = Service1.DefaultServiceName,
                DisplayName = "DNA Fusion Bosch Driver",
                StartType = ServiceStartMode.Automatic
            });
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            if (Service1.UseUserAccount)
            {
                _processInstaller.Account = ServiceAccount.User;
                // A key missing from the install parameters gives null here.
                _processInstaller.Username = Context.Parameters["username"];
                _processInstaller.Password = Context.Parameters["password"];
            }
            else
            {
                _processInstaller.Account = ServiceAccount.LocalSystem;
            }

            // The account is set before the base call, so the process installer registers the
            // service with it.
            base.OnBeforeInstall(savedState);
        }
    }
}
