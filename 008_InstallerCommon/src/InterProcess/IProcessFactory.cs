/*
 * Produces IProcess instances from a ProcessStartInfo, so callers need not construct processes
 * themselves.
 */
using System.Diagnostics;

namespace Installer.Common.InterProcess {
    internal interface IProcessFactory {
        IProcess CreateProcess(ProcessStartInfo info);
    }
}
