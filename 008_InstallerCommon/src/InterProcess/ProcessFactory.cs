/*
 * Singleton factory that wraps System.Diagnostics.Process behind IProcess, so InstallerProcess can
 * start and wait on a process through an interface that another factory can implement.
 */
using System.Diagnostics;

namespace Installer.Common.InterProcess
{
    internal class ProcessFactory : IProcessFactory
    {
        public static IProcessFactory Instance
        {
            get { return instance; }
        }

        private static readonly ProcessFactory instance = new ProcessFactory();

        private ProcessFactory()
        {
        }
        public IProcess CreateProcess(ProcessStartInfo info)
        {
            return new ProcessWrapper(info);
        }

        private class ProcessWrapper : IProcess
        {
            private readonly Process m_process;

            public ProcessWrapper(ProcessStartInfo startInfo)
            {
                // The start info is only stored; nothing runs until Start.
                m_process = new Process { StartInfo = startInfo };
            }

            public bool Start()
            {
                return m_process.Start();
            }

            public void WaitForExit()
            {
                m_process.WaitForExit();
            }

            public bool WaitForExit(int millisectonds)
            {
                return m_process.WaitForExit(millisectonds);
            }

            /// <summary>
            /// Process.ExitCode throws InvalidOperationException if read before the process has
            /// exited, so callers wait first.
            /// </summary>
            public int ExitCode => m_process.ExitCode;
        }
    }
}
