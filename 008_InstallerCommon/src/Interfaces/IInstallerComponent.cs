/*
 * Component contract: a display name, an installed check, and adding its own flag to a set.
 */
namespace Installer.Common.Interfaces {
	public interface IInstallerComponent {
		string Name { get; }
		bool CheckInstalled();
		void AppendTo(ref ApplicationComponents components);
	}
}
