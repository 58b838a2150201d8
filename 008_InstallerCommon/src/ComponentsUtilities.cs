/*
 * Flag test: true only when every bit of other is set in component.
 */
namespace Installer.Common
{
    public static class ComponentsUtilities
    {
        public static bool HasComponent(this ApplicationComponents component, ApplicationComponents other)
        {
            return other == (component & other);
        }
    }
}
