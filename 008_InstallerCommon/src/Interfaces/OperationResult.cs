/*
 * Outcome of an install or uninstall step: Ok, or RestartRequired.
 */
namespace Installer.Common.Interfaces {
    public enum OperationResult {
        Ok,
        RestartRequired
    }
}
