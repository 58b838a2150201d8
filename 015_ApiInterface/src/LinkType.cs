namespace ApiInterface
{
    /// <summary>
    /// Values are numbered by position, so reordering or inserting members changes stored or sent
    /// numbers.
    /// </summary>
    public enum LinkType
    {
        RegisterUser,
        ResetPassword,
        ShareAShare,
        /// <summary>
        /// Link directo para un Archivo
        /// </summary>
        ShareFile,
        /// <summary>
        /// Link directo para un Folder
        /// </summary>
        ShareFolder
    }
}
