/*
 * Turns an ApplicationComponents flag set, the source and destination directories, and a log into
 * component objects. The second method returns components that can also install and uninstall.
 */
using System.Collections.Generic;

namespace Installer.Common.Interfaces {
    public interface IComponentFactory {
        IEnumerable<IInstallerComponent> GetComponents(
            ApplicationComponents components, string sourceDirectory, string destinationDirectory, IInstallerLog log);
        IEnumerable<IElevatedComponentInstaller> GetInstallableComponents(
            ApplicationComponents components, string sourceDirectory, string destinationDirectory, IInstallerLog log);
    }
}
