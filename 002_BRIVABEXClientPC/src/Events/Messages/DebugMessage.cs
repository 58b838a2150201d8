namespace BRIVABEX.ClientPC.Events.Messages
{
    /// <summary>
    /// Asks for one of the debug actions offered in debug mode.
    /// </summary>
    public class DebugMessage
    {
        public DebugMessage(DebugMessageType messageType)
        {
            MessageType = messageType;
        }

        public DebugMessageType MessageType { get; }
    }

    public enum DebugMessageType
    {
        Logout,
        ClearCache,
        TestMessageBox,
        CatchupMyFiles,
        DebugEnrollment,
        DebugClassification,
        DebugMandatory,
        DebugUserPresence
    }
}
