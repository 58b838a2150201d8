// Stand-in for SharpShell: the server base type and the server kinds. Written from the callers.
namespace SharpShell
{
    /// <summary>
    /// A shell extension server; ServerRegistrationManager takes one of these.
    /// </summary>
    public interface ISharpShellServer
    {
    }

    public abstract class SharpShellServer : ISharpShellServer
    {
    }

    public enum ServerType
    {
        ShellIconHandler
    }
}
