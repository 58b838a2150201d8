// Stand-in for SharpShell: the attributes a server class carries. Written from the callers.
using System;

namespace SharpShell.Attributes
{
    public enum AssociationType
    {
        AllFiles
    }

    /// <summary>
    /// The file classes the server is associated with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType, params string[] associations)
        {
            AssociationType = associationType;
            Associations = associations;
        }

        public AssociationType AssociationType { get; }
        public string[] Associations { get; }
    }

    /// <summary>
    /// The server's name as shown to the user and written as its class description.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServerTypeAttribute : Attribute
    {
        public ServerTypeAttribute(ServerType serverType)
        {
            ServerType = serverType;
        }

        public ServerType ServerType { get; }
    }
}
