/*
 * Runs the example service program end to end against an in-process server and a local web prefix.
 * Its console loop is driven with scripted input, and its installer path is checked in a separate
 * process and in separate application domains. The constructor writes a settings file naming a
 * free HTTP port, the server's port and the key file. ScriptReader feeds the console loop one line
 * at a time and runs a check before each line, so HTTP answers and log output are tested while the
 * program runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using LonginusServer;
using NLog;
using Xunit;

namespace Dralevio.Tests.Service
{
    // The console loop swaps Console.In/Out and adds console targets to NLog's global configuration.
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection
    {
    }

    [Collection("Console")]
    public class ExampleProgramTests : IDisposable
    {
        private readonly string settingsFile = Path.GetTempFileName();
        private readonly string keyFile = Path.GetTempFileName();
        private readonly k_Server server;
        private readonly string prefix;

        public ExampleProgramTests()
        {
            server = new k_Server(0, keyFile, new[] { "alice:secret" });
            server.Start();
            // Finds a free port by starting a listener on port 0 and stopping it again, leaving
            // that port for the program's web prefix.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // The settings point the program's web prefix and server connection at this test's own
            // instances.
            File.WriteAllText(settingsFile, $"<Configuration><Example WebPrefix='{prefix}' LonginusHost='127.0.0.1' LonginusPort='{server.Port}' SigningKeyFile='{keyFile}'/></Configuration>");
        }

        public void Dispose()
        {
            server.Stop();
            File.Delete(settingsFile);
            File.Delete(keyFile);
        }

        private class TestProgram : Program
        {
            public TestProgram(string settingsFile) : base(settingsFile)
            {
            }

            /// <summary>
            /// Holds the installer the program created. Being dynamic, it lets tests read its
            /// Installers list without referencing the installer types.
            /// </summary>
            public dynamic Installer;

            /// <summary>
            /// Calls the protected Run at Info level with the given arguments.
            /// </summary>
            public int Start(params string[] arguments) => Run(LogLevel.Info, arguments);

            protected override SiteRemoteNG.Framework.Service.IServiceInstaller CreateServiceInstaller(string[] arguments) => Installer = base.CreateServiceInstaller(arguments);
        }

        /// <summary>
        /// Hands the console loop each line only after the checks before it have passed.
        /// </summary>
        private class ScriptReader : TextReader
        {
            private readonly Queue<KeyValuePair<Action, string>> steps = new Queue<KeyValuePair<Action, string>>();

            public ScriptReader Then(Action check, string line)
            {
                steps.Enqueue(new KeyValuePair<Action, string>(check, line));
                return this;
            }

            /// <summary>
            /// Each read runs the pending check first, so a failing assertion stops the script at
            /// that step. A read past the last step throws from Queue.Dequeue.
            /// </summary>
            public override string ReadLine()
            {
                var step = steps.Dequeue();
                step.Key();
                return step.Value;
            }
        }

        private string Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(prefix + path);
            // No proxy and no kept-alive connection, so each request opens a fresh connection to
            // the program's listener.
            request.Proxy = null;
            request.KeepAlive = false;
            // GetResponse throws WebException for error statuses and when nothing is listening.
            // The tests use this for the 404 case and for the stopped service.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static void WaitFor(StringWriter output, string text)
        {
            // Polls up to 100 times at 50 ms, about 5 s, for log text written on other threads. It
            // then asserts, so a miss fails with the output shown.
            for (int i = 0; i < 100 && !Text(output).Contains(text); i++)
            {
                Thread.Sleep(50);
            }

            Assert.Contains(text, Text(output));
        }

        private static string Text(StringWriter output)
        {
            // Console.SetOut installs a synchronized wrapper that locks on itself, so locking
            // Console.Out keeps this read from overlapping a write.
            lock (Console.Out)
            {
                return output.ToString();
            }
        }

        [Theory]
        [InlineData("exit")]
        [InlineData(null)] // the end of the input
        public void ConsoleLoopServesLogsInStopsStartsAndExits(string last)
        {
            var output = new StringWriter();
            var oldIn = Console.In;
            var oldOut = Console.Out;
            Console.SetOut(output);
            // The steps are: the service answers "running"; a wrong password is refused with 401;
            // the right one succeeds; stop takes the web endpoint down; start brings it back and
            // an unknown path gives 404. The last line then ends the loop, either by exit or by
            // end of input.
            Console.SetIn(new ScriptReader()
                .Then(() => Assert.Equal("running", Get("status")), "login alice wrong")
                .Then(() => WaitFor(output, "login refused: 401 login refused"), "login alice secret")
                .Then(() => WaitFor(output, "login succeeded: alice"), "stop")
                .Then(() => Assert.Throws<WebException>(() => Get("status")), "start")
                .Then(() => Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Assert.Throws<WebException>(() => Get("nope")).Response).StatusCode), last));
            try
            {
                // Run returns 0 once the loop ends, and the service has logged its stop.
                Assert.Equal(0, new TestProgram(settingsFile).Start("-console"));
                Assert.Contains("Service stopped", Text(output));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
        }

        [Theory]
        [InlineData("-install")]
        [InlineData("-uninstall")]
        public void InstallerPathLogsFailureAndReturnsMinusOne(string argument)
        {
            // A process of its own, as the installer registers the entry assembly. Mono has no service control
            // manager: its service installer and controller throw NotImplementedException. -1 is exit status 255.
            var start = new ProcessStartInfo("mono", "Example.exe " + argument)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                // The output is read to the end before waiting, so a full output pipe cannot keep
                // the child from exiting.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(255, process.ExitCode);
                Assert.Contains("NotImplementedException", output);
            }
        }

        /// <summary>
        /// Runs inside the other domain and is static so DoCallBack can call it there.
        /// Installers[0] holds the account and Installers[1] the service name. The result crosses
        /// back as one string in the domain's data.
        /// </summary>
        private static void InstallAsBob()
        {
            var program = new TestProgram("unused");
            // The password argument contains '=', and the expected value keeps it whole.
            program.Start("-install", "-user=bob", "-password=a=b");
            dynamic installers = program.Installer.Installers;
            AppDomain.CurrentDomain.SetData("service", $"{installers[1].ServiceName} {installers[0].Username} {installers[0].Password}");
        }

        [Fact]
        public void InstallerGivesTheServiceItsNameUserAndPassword()
        {
            // The installer registers the entry assembly, which a domain has once it has run Example.exe.
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("Installer", null, new AppDomainSetup { ApplicationBase = directory });
            try
            {
                // This first run fails with -1 but leaves the domain with Example.exe as its entry
                // assembly.
                Assert.Equal(-1, domain.ExecuteAssembly(Path.Combine(directory, "Example.exe"), new[] { "-install" }));
                domain.DoCallBack(InstallAsBob);
                // Expected: service name, user and password, separated by spaces.
                Assert.Equal("Example bob a=b", domain.GetData("service"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        // ServiceName is ServiceBase's, whose assembly the test project does not reference.
        private static object ServiceName() => typeof(ExampleService).GetProperty("ServiceName").GetValue(new ExampleService("unused"));

        [Fact]
        public void ServiceNameIsReadFromTheExampleAppConfig()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // The new domain reads Example.exe.config, which sets the service name checked below.
            var setup = new AppDomainSetup { ApplicationBase = directory, ConfigurationFile = Path.Combine(directory, "Example.exe.config") };
            var domain = AppDomain.CreateDomain("Example", null, setup);
            try
            {
                // Runs in the new domain, and the name comes back through the domain's data.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("name", ServiceName()));
                Assert.Equal("ExampleService", domain.GetData("name"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            // The test host's own configuration has no such setting: the default is used.
            Assert.Equal("Example", ServiceName());
        }
    }
}
