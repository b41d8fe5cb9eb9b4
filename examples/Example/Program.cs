using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

using Dralevio.Common;
using Dralevio.Longinus.Client.Net.Tcp;
using Dralevio.Longinus.Client.Net.Tcp.Commands;
using SiteRemoteNG.Framework.Service;

namespace Example
{
    /// <summary>
    /// Runs <see cref="ExampleService"/> as a service, in console mode (-console) or installs it (-install, -uninstall).
    /// In console mode "login user password" logs in to the Longinus server named in the settings.
    /// </summary>
    public class Program : ServiceProgramBase
    {
        private readonly ExampleService service;

        public Program(string settingsFile)
        {
            service = new ExampleService(settingsFile);
        }

        protected override Service Service => service;

        public static int Main(string[] args)
        {
            return new Program(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.xml")).Run(LogLevel.Info, args);
        }

        protected override IServiceInstaller CreateServiceInstaller(string[] arguments)
        {
            return new ServiceInstaller(service.ServiceName, "Example service", "Example of a service program", arguments);
        }

        protected override Task ProcessCmdLine(string cmd)
        {
            // The console loop ends at the end of the input, so null comes only from another caller.
            var words = cmd?.Split(' ');
            if (words == null)
            {
                return Task.CompletedTask;
            }

            if (words.Length != 3 || words[0] != "login")
            {
                Console.WriteLine("commands: login <user> <password>, stop, start, exit");
                return Task.CompletedTask;
            }

            var settings = service.Settings;
            try
            {
                using (var connection = new k_ClientConnection(settings.LonginusHost, settings.LonginusPort, null))
                {
                    connection.Open();
                    connection.InitializeEncryption(connection.RequestServerPublicKey(File.ReadAllBytes(settings.SigningKeyFile)));
                    connection.SendCommand(new k_AuthorizeClientCommand(words[1], words[2]));
                    Console.WriteLine("login succeeded: {0}", words[1]);
                }
            }
            catch (k_ServerCommandException ex)
            {
                Console.WriteLine("login refused: {0} {1}", ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("login failed: {0}", ex.Message);
            }

            return Task.CompletedTask;
        }
    }
}
