using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace SiteRemoteNG.Framework.Service
{
    /// <summary>
    /// Service installer that also sets the recovery actions of the service and can start it once
    /// it is installed.
    /// </summary>
    public class ServiceInstallerEx : System.ServiceProcess.ServiceInstaller
    {
        /// <summary>
        /// Names sc.exe uses for each RecoverAction, in the enum's order.
        /// </summary>
        private static readonly string[] ActionNames = { "", "restart", "reboot", "run" };

        /// <summary>
        /// Actions for the first, second and later failures.
        /// </summary>
        public List<FailureAction> FailureActions { get; } = new List<FailureAction>();

        /// <summary>
        /// Seconds without a failure after which the failure count starts again from zero.
        /// </summary>
        public int FailCountResetTimeS { get; set; }

        public bool StartOnInstall { get; set; }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            var actions = string.Join("/", FailureActions.Select(it => ActionNames[(int)it.Type] + "/" + it.DelayMs));
            var startInfo = new ProcessStartInfo("sc.exe", $"failure \"{ServiceName}\" reset= {FailCountResetTimeS} actions= {actions}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var sc = Process.Start(startInfo))
            {
                sc.WaitForExit();
            }

            if (StartOnInstall)
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    controller.Start();
                }
            }
        }
    }
}
