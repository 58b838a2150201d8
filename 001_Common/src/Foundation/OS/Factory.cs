namespace Foundation.OS
{
    /// <summary>
    /// Hands out the file-system and registry helpers.
    /// </summary>
    public class Factory
    {
        public static Factory Instance { get; } = new Factory();

        public IFileSystemHelper FileSystemHelper { get; } = new FileSystemHelper();

        public IRegistry GetRegistry()
        {
            return new RegistryWrapper();
        }
    }
}
