/*
 * Entry-point logic for a program that runs as a Windows service, as a console process, or as a
 * one-shot installer or uninstaller, chosen by the first command-line argument. Subclasses supply
 * the Service instance and an installer factory. Run picks a mode from the argument and returns
 * the exit code: 0 for service and console runs, or the installer's result. Console mode drives
 * the same Service object through IService Start and Stop and passes any other input line to
 * ProcessCmdLine.
 */
using NLog;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;

using SiteRemoteNG.Framework.Diagnostic;
using LogManager = NLog.LogManager;

namespace SiteRemoteNG.Framework.Service
{
    public abstract class ServiceProgramBase
    {
        /// <summary>
        /// A single static logger with a fixed name, shared by all subclasses.
        /// </summary>
        protected static readonly Logger Log = LogManager.GetLogger("ServiceProgramBase");

        protected abstract Service Service { get; }

        protected abstract IServiceInstaller CreateServiceInstaller(string[] arguments);

        protected static void SetUnhandledExceptionHandler()
        {
            // Each call adds the handler again, so calling this twice logs every unhandled
            // exception twice.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }

        /// <summary>
        /// Console mode starts the service in-process, then reads commands from standard input
        /// until "exit", "quit" or the end of the input stops it and returns 0.
        /// </summary>
        protected int ConsoleMain(LogLevel logLevel)
        {
            // These settings are applied before Start so that they are already in place while the
            // service starts.
            Service.ConsoleLogging = true;
            Service.ConsoleLogLevel = logLevel;
            ((IService)Service).Start();

            while (true)
            {
                string line = Console.ReadLine();

                switch (line)
                {
                    // A null line means standard input has ended, for example through a closed
                    // pipe, and is handled like exit.
                    case null:
                    case "exit":
                    case "quit":
                        ((IService)Service).Stop();
                        return 0;

                    // stop and start keep the loop running, so the service can be stopped and
                    // restarted within the same process.
                    case "stop":
                        ((IService)Service).Stop();
                        break;

                    case "start":
                        ((IService)Service).Start();
                        break;

                    default:

#pragma warning disable 4014
                        // Other lines run on the thread pool without being awaited, so reading
                        // continues at once. Several commands can run at the same time, and an
                        // exception from ProcessCmdLine is not seen here.
                        Task.Run(async () =>
                        {
                            await ProcessCmdLine(line);
                        });
#pragma warning restore 4014

                        break;
                }
            }
        }

        /// <summary>
        /// By default every console command is ignored; a subclass overrides this to handle them.
        /// </summary>
        protected virtual Task ProcessCmdLine(string cmd)
        {
            return Task.CompletedTask;
        }

        protected int Run(LogLevel level, string[] arguments)
        {
            int result;

            if (arguments.Length > 0)
            {
                // Only the first argument is matched, after lower-casing, so /INSTALL and -Install
                // both install; any further arguments reach only CreateServiceInstaller.
                switch (arguments[0].ToLower())
                {
                    case "/install":
                    case "-install":
                        ConfigureConsoleLogging(level);

                        // The installer is disposed when installation finishes, even if
                        // InstallService throws.
                        using (var installer = CreateServiceInstaller(arguments))
                        {
                            result = installer.InstallService();
                        }

                        break;

                    case "/uninstall":
                    case "-uninstall":
                        ConfigureConsoleLogging(level);

                        using (var installer = CreateServiceInstaller(arguments))
                        {
                            result = installer.UninstallService();
                        }

                        break;

                    case "/console":
                    case "-console":
                        return ConsoleMain(level);

                    default:
                        // Any unrecognised first argument, like having no argument at all, runs
                        // the service under the service control manager; ServiceBase.Run blocks
                        // until the service stops.
                        ServiceBase.Run(new ServiceBase[]
                        {
                            this.Service
                        });
                        return 0;
                }
            }
            else
            {
                ServiceBase.Run(new ServiceBase[]
                {
                    this.Service
                });
                return 0;
            }

            return result;
        }

        private static void ConfigureConsoleLogging(LogLevel level)
        {
            NLogHelper.ConfigureConsoleLogging(level);
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the exception object's string form at Fatal level; for an Exception this
            // includes its type, message and stack trace.
            Log.Fatal("Unhandled exception: " + e.ExceptionObject);
        }
    }
}
