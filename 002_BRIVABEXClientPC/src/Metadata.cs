internal static class Metadata
{
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "IxreVex";
    public const string DESCRIPTION = "IxreVex";
    public const string TITLE = "IxreVex";

    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2024";

    public const string FILE_VERSION = "0.5.1.302";
    public const string ASSEMBLY_VERSION = "0.5.1.302";
    /// <summary>
    /// The informational version holds the file version followed by the build info, keeping both
    /// strings in sync.
    /// </summary>
    public const string ASSEMBLY_INFO_VERSION = "0.5.1.302 Custom;2.5.3.302";
    public const string ASSEMBLY_DESCRIPTION = "IxreVex (Custom;2.5.3.302)";
    public const string BUILD_YEAR = "2024";

    /// <summary>
    /// The string and integer version parts must be kept equal to FILE_VERSION by hand.
    /// </summary>
    public const string PRODUCT_VERSION_MAJOR = "0";
    public const string PRODUCT_VERSION_MINOR = "5";
    public const string PRODUCT_VERSION_BUILD = "1";
    public const string PRODUCT_VERSION_REVISION = "302";

    public const int VERSION_MAJOR = 0;
    public const int VERSION_MINOR = 5;
    public const int VERSION_BUILD = 1;
    public const int VERSION_REVISION = 302;

    public const string BUILD_INFO = "Custom;2.5.3.302";
}
