using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;

using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Service
{
	[System.ComponentModel.RunInstaller(true)]
	public class ServiceInstaller : ServiceInstallerBase
	{
		#region Private members

		private readonly string name;
		private readonly string displayName;
		private readonly string description;
		#endregion

		public ServiceInstaller(string name, string displayName, string description, params string[] arguments) : base(arguments)
		{
			Microsoft.Requires.NotNullOrEmpty(name, "name");
			Microsoft.Requires.NotNullOrEmpty(displayName, "displayName");
			Microsoft.Requires.NotNullOrEmpty(description, "description");

			this.name = name;
			this.displayName = displayName;
			this.description = description;
		}

		protected override string ServiceName => name;

		protected override string ServiceDisplayName => displayName;

		protected override string ServiceDescription => description;

		/// <summary>
		/// Parses command line parameters and configures the instance
		/// </summary>
		/// <param name="savedState"></param>
		protected override void OnBeforeInstall(IDictionary savedState)
		{
			string deps = null;

			// Either key sets the dependencies. If both appear, the last one enumerated wins.
			foreach (DictionaryEntry it in Context.Parameters)
			{
				string key = (string)it.Key;

				if (key == @"depends" || key == @"dependencies")
				{
					deps = (string)it.Value;
				}
			}

			// set dependency from command line args
			if (!string.IsNullOrEmpty(deps))
			{
				// A comma-separated list. Whitespace around the names is not trimmed.
				ServiceInstallerEx.ServicesDependedOn = deps.Split(',');
			}

			// Set on every install, before the base installer runs.
			ServiceInstallerEx.StartOnInstall = true;

			base.OnBeforeInstall(savedState);
		}
	}

	/// <summary>
	/// Service installer base class.
	/// </summary>
	public abstract class ServiceInstallerBase : System.Configuration.Install.Installer, IServiceInstaller
	{
		#region Log

		protected static readonly ILogger Log = LoggerFactory.Default.Create("ServiceInstaller");

		#endregion

		/// <summary>
		/// Name of a service specified by inheritor.
		/// </summary>
		protected abstract string ServiceName { get; }

		/// <summary>
		/// Display name of a service specified by inheritor.
		/// </summary>
		protected abstract string ServiceDisplayName { get; }

		/// <summary>
		/// Description of a service specified by inheritor.
		/// </summary>
		protected abstract string ServiceDescription { get; }
		/// <summary>
		/// Creates a new instance of the ServiceInstaller class.
		/// </summary>
		protected ServiceInstallerBase(string[] arguments)
		{
			var context = new System.Configuration.Install.InstallContext();

			// The entry assembly is registered as the service binary, so installing must run from
			// the service executable itself.
			var location = System.Reflection.Assembly.GetEntryAssembly().Location;
			context.Parameters.Add("assemblypath", location);

			// Starts at index 1, so arguments[0] is skipped. Each "-key=value" or "/key=value"
			// becomes a lowercase key. A bare flag gets an empty value, and a value may hold '='.
			// Parameters.Add throws on a repeated key.
			for (int i = 1; i < arguments.Length; i++)
			{
				var bits = arguments[i].TrimStart('-', '/').Split(new[] { '=' }, 2);
				// param, value
				var param = bits[0].ToLower();
				var val = bits.Length > 1 ? bits[1] : string.Empty;
				context.Parameters.Add(param, val);
			}

			Context = context;

			// The default account is LocalSystem. OnBeforeInstall switches to a user account when
			// a user parameter is given.
			var serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller
			{
				Account = System.ServiceProcess.ServiceAccount.LocalSystem,
				Username = null,
				Password = null
			};
			// Installer order matters: the ServiceProcessInstaller and ServiceInstallerEx
			// properties read index 0 and index 1.
			Installers.Add(serviceProcessInstaller);
		}

		protected ServiceInstallerEx CreateServerInstallerEx()
		{
			return new ServiceInstallerEx
			{
				ServiceName = ServiceName,
				DisplayName = ServiceDisplayName,
				Description = ServiceDescription,

				StartType = ServiceStartMode.Automatic,
				FailCountResetTimeS = 24 * 60 * 60,

				FailureActions =
				{
					// Restart the service after a two minute delay on first failure
					new FailureAction(RecoverAction.Restart, 120000),

					// Restart the service after a two minute delay on the second failure
					new FailureAction(RecoverAction.Restart, 120000),

					// Take no action on third and subsequent failures
					new FailureAction(RecoverAction.None, 10000),
				}
			};
		}

		/// <summary>
		/// Service installer of right type.
		/// </summary>
		protected System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller => (System.ServiceProcess.ServiceProcessInstaller)Installers[0];

		/// <summary>
		/// Service installer of right type.
		/// </summary>
		protected ServiceInstallerEx ServiceInstallerEx
		{
			get
			{
				// Added on first use (OnBeforeInstall, OnBeforeUninstall), not in the constructor,
				// where a subclass has not yet set the names CreateServerInstallerEx reads.
				if (Installers.Count < 2)
				{
					Installers.Add(CreateServerInstallerEx());
				}

				return (ServiceInstallerEx)Installers[1];
			}
		}

		/// <summary>
		/// Service user.
		/// </summary>
		protected System.Security.Principal.SecurityIdentifier ServiceUser
		{
			get
			{
				switch (ServiceProcessInstaller.Account)
				{
					case System.ServiceProcess.ServiceAccount.LocalService:
						return new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalServiceSid, null);

					case System.ServiceProcess.ServiceAccount.NetworkService:
						return new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null);

					case System.ServiceProcess.ServiceAccount.User:
						// Translate throws if the account name cannot be resolved.
						return (System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(ServiceProcessInstaller.Username)
							.Translate(typeof(System.Security.Principal.SecurityIdentifier));

					default:
						return new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
				}
			}
		}

		/// <summary>
		/// Parses command line first.
		/// </summary>
		/// <param name="savedState">Installation parameters.</param>
		protected override void OnBeforeInstall(IDictionary savedState)
		{
			string user = null;
			string password = null;

			foreach (DictionaryEntry it in Context.Parameters)
			{
				string key = (string)it.Key;

				switch (key)
				{
					case @"u":
					case @"user":
					case @"username":
						user = (string)it.Value;
						break;
					case @"p":
					case @"pwd":
					case @"pass":
					case @"password":
						password = (string)it.Value;
						break;
				}
			}

			if (user != null)
			{
				// Giving a password without a user is ignored. A user with no password leaves the
				// Password property null.
				ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.User;
				ServiceProcessInstaller.Username = user;
				ServiceProcessInstaller.Password = password;
			}

			// perform the installation
			base.OnBeforeInstall(savedState);
		}

		/// <summary>
		/// Stops service. 60 seconds timeout placed on service stopping.
		/// </summary>
		/// <param name="savedState"></param>
		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			// stop service if it is running
			using (var ctrl = new System.ServiceProcess.ServiceController(ServiceInstallerEx.ServiceName))
			{
				if (ctrl.Status != ServiceControllerStatus.Stopped)
				{
					ctrl.Stop();
					ctrl.Refresh();

					if (ctrl.Status == ServiceControllerStatus.Running
						|| ctrl.Status == ServiceControllerStatus.StopPending)
					{
						// Waits at most 60 seconds. A timeout throws and stops the uninstall
						// before the base uninstall runs.
						ctrl.WaitForStatus(ServiceControllerStatus.Stopped, System.TimeSpan.FromSeconds(60));
					}
				}
			}

			base.OnBeforeUninstall(savedState);
		}

		/// <summary>
		/// Mono's Installer.Install returns at once, so there the hooks and the nested installers run here in
		/// .NET Framework's order; on Mono the nested installers throw, as it has no service control manager.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			if (System.Type.GetType("Mono.Runtime") == null)
			{
				base.Install(stateSaver);
				return;
			}

			OnBeforeInstall(stateSaver);
			foreach (System.Configuration.Install.Installer installer in Installers)
			{
				installer.Install(stateSaver);
			}
			OnAfterInstall(stateSaver);
		}

		/// <summary>
		/// Mono's Installer.Uninstall returns at once as well; see <see cref="Install"/>.
		/// </summary>
		public override void Uninstall(IDictionary savedState)
		{
			if (System.Type.GetType("Mono.Runtime") == null)
			{
				base.Uninstall(savedState);
				return;
			}

			OnBeforeUninstall(savedState);
			for (int i = Installers.Count - 1; i >= 0; i--)
			{
				Installers[i].Uninstall(savedState);
			}
			OnAfterUninstall(savedState);
		}

		/// <summary>
		/// Uninstalls service.
		/// </summary>
		/// <returns>Zero if uninstall is OK, -1 if fail.</returns>
		public int UninstallService()
		{
			try
			{
				Uninstall(null);
				return 0;
			}
			catch (System.Exception ex)
			{
				Log.Fatal(ex, "Failed to uninstall service. Exception: {0}", ex.Message);
				return -1;
			}

		}

		/// <summary>
		/// Installs service.
		/// </summary>
		/// <returns></returns>
		public int InstallService()
		{
			try
			{
				var savedState = new Hashtable();

				Install(savedState);
				// Commit runs only after Install succeeds. Any failure is logged and returned as
				// -1 instead of being thrown.
				Commit(savedState);
				return 0;
			}
			catch (System.Exception ex)
			{
				Log.Fatal(ex, ex.Message);
				return -1;
			}
		}
	}
}
