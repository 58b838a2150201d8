/*
 * Runs the installer with the given options in a working directory and returns its result.
 */
namespace Installer.Common.InterProcess {
    public interface IInstallerProcess {
        InstallerResult Run(InstallerOptions options, string workingDirectory);
    }
}
