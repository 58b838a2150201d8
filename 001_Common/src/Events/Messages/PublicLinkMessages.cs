namespace Common.Events.Messages
{
    /// <summary>
    /// Asks for a public link to VirtualFile; the core fills Status and UserDomain, and
    /// ShowDialog false means no dialog is to be shown (the link cannot be made).
    /// </summary>
    public class CreatePublicLinkMessage
    {
        public bool ShowDialog { get; set; }
        public bool Email { get; set; }
        public PublicLinkCreationStatus Status { get; set; }
        public UserDomain UserDomain { get; set; }
        public VirtualFile VirtualFile { get; set; }
    }

    public class PublicLinkCreationResult
    {
        public string FullLink { get; set; }
        public string FileName { get; set; }
        public PublicLinkCreationStatus Status { get; set; }
    }

    public enum PublicLinkCreationStatus
    {
        Ok,
        Failed,
        Disconnected,
        Forbidden,
        ConnectusNotAllowed
    }
}
