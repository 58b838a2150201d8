/*
 * Adds Install and Uninstall, each returning Ok or RestartRequired, to the component contract.
 */
namespace Installer.Common.Interfaces {
    public interface IElevatedComponentInstaller : IInstallerComponent {
        OperationResult Install();
        OperationResult Uninstall();
    }
}
