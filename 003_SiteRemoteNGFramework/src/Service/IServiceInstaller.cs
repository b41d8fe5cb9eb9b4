/*
 * Disposable installer whose install and uninstall calls return an int result.
 */
using System;

namespace SiteRemoteNG.Framework.Service
{
	public interface IServiceInstaller : IDisposable
    {
        int InstallService();

        int UninstallService();
    }
}
