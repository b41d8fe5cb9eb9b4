/*
 * On start, the service reads ExampleSettings through k_Configuration from the element named
 * Example in the given file, which is the only reader of the source, then starts a web server on
 * WebPrefix with one controller. On stop, it waits for the server to stop and then disposes it.
 */
using System.Net;

using Dralevio.Configuration;
using Dralevio.Configuration.ReaderWriter;
using SiteRemoteNG.Framework.Communication.Net;
using SiteRemoteNG.Framework.Communication.Net.WebServer;
using SiteRemoteNG.Framework.Diagnostic;

namespace Example
{
    /// <summary>
    /// Settings read from Example.xml beside the program.
    /// </summary>
    [ConfigurationElement]
    public class ExampleSettings
    {
        [ConfigurationProperty("WebPrefix")] public string WebPrefix { get; set; }

        [ConfigurationProperty("LonginusHost")] public string LonginusHost { get; set; }

        [ConfigurationProperty("LonginusPort")] public int LonginusPort { get; set; }

        [ConfigurationProperty("SigningKeyFile")] public string SigningKeyFile { get; set; }
    }

    /// <summary>
    /// Answers GET /status with a short text.
    /// </summary>
    public class StatusController : IController
    {
        public void RegisterRoutes(IRouter router)
        {
            // The handler passes RespondAsync's task back to the router, and the body is always
            // the text "running" with status 200.
            router.AddHandler("GET", "/status", context => context.RespondAsync(HttpStatusCode.OK, "running"));
        }
    }

    /// <summary>
    /// Reads its settings and runs a web server while started.
    /// </summary>
    public class ExampleService : SiteRemoteNG.Framework.Service.Service
    {
        private readonly string settingsFile;
        private WebServer webServer;

        public ExampleService(string settingsFile)
            : base(LoggerFactory.Default.Create("Example"), ReadFromAppConfig("ServiceName", "Example"))
        {
            this.settingsFile = settingsFile;
        }

        public ExampleSettings Settings { get; private set; }

        protected override void ExecuteStart(string[] args)
        {
            var source = new k_ConfigurationSource();
            source.AddReader(new k_XmlElementReader(settingsFile), true, 0);
            // Settings is replaced on every start, and the web server below uses its WebPrefix.
            Settings = new k_Configuration { Source = source }.GetElement<ExampleSettings>("Example");

            webServer = new WebServer(Settings.WebPrefix);
            webServer.AddController(new StatusController());
            webServer.Start();
        }

        protected override void ExecuteStop()
        {
            // ExecuteStart must have run first, since webServer stays null until then; the
            // blocking Wait makes sure the server is fully stopped before Dispose.
            webServer.StopAsync().Wait();
            webServer.Dispose();
        }
    }
}
