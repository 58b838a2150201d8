/*
 * Singleton that turns a set of component flags into installer objects, in a fixed order: CBFS
 * driver, context menu, icon overlay.
 */
using Foundation.OS;
using Installer.Common.Components;
using Installer.Common.Interfaces;
using System.Collections.Generic;

namespace Installer.Common
{
    public class ComponentsFactory : IComponentFactory
    {
        public static IComponentFactory Instance => instance;

        private static readonly ComponentsFactory instance = new ComponentsFactory();
        
        private ComponentsFactory()
        {
        }

        /// <summary>
        /// Returns the same lazy sequence, seen through IEnumerable covariance as
        /// IInstallerComponent.
        /// </summary>
        public IEnumerable<IInstallerComponent> GetComponents(ApplicationComponents components, string sourceDirectory,
            string destinationDirectory, IInstallerLog log)
        {
            return GetInstallableComponents(components, sourceDirectory, destinationDirectory, log);
        }

        /// <summary>
        /// This is an iterator, so nothing is created until the sequence is enumerated, not even
        /// the registry wrapper. Each enumeration builds new objects, and directory validation
        /// errors from the component constructors surface during enumeration rather than at the
        /// call.
        /// </summary>
        public IEnumerable<IElevatedComponentInstaller> GetInstallableComponents(ApplicationComponents components, string sourceDirectory,
            string destinationDirectory, IInstallerLog log)
        {
            var wrapper = Factory.Instance.GetRegistry();
            if (components.HasComponent(ApplicationComponents.Cbfs)) 
                yield return new CbfsComponent(sourceDirectory, destinationDirectory, log);
            if (components.HasComponent(ApplicationComponents.ShellContextMenu)) 
                yield return new ContextMenu(sourceDirectory, destinationDirectory, log, wrapper);
            if (components.HasComponent(ApplicationComponents.ShellIconOverlay)) 
                yield return new IconOverlay(log);
        }
    }
}
