/*
 * Process abstraction exposing start, timed or untimed waiting, and the exit code.
 */
namespace Installer.Common.InterProcess {
    internal interface IProcess {
        bool WaitForExit(int millisectonds);
        void WaitForExit();
        bool Start();
        int ExitCode { get; }
    }
}
