using System;
using System.IO;
using System.Reflection;

namespace Foundation
{
    /// <summary>
    /// Lets the process load the file-system driver's assemblies from their folder: once
    /// initialised, an assembly the runtime cannot find is looked for there by file name.
    /// </summary>
    public class CbfsLoaderHelper
    {
        private readonly object _sync = new object();
        private string _dllPath;

        public static CbfsLoaderHelper Instance { get; } = new CbfsLoaderHelper();

        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public string GetDefaultDllPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Safe to call more than once; the last folder given is used.
        /// </summary>
        public void InitializeCbfsLoader(string dllPath)
        {
            lock (_sync)
            {
                if (_dllPath == null)
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveFromDllPath;

                _dllPath = dllPath;
            }
        }

        private Assembly ResolveFromDllPath(object sender, ResolveEventArgs args)
        {
            var file = Path.Combine(_dllPath, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
    }
}
