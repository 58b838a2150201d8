namespace Common
{
    /// <summary>
    /// Pair read from or saved to the Credential Manager.
    /// </summary>
    public class CredentialsDto
    {
        public string UserName { get; set; }
        /// <summary>
        /// Null when the stored credential carries no password blob.
        /// </summary>
        public string Password { get; set; }
    }
}
