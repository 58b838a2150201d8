/// <summary>
/// Build constants for assembly attributes. The numeric VERSION_* fields mirror the
/// PRODUCT_VERSION_* strings and must be kept in step with them.
/// </summary>
internal static class Metadata {
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "Ixrevex";
    public const string DESCRIPTION = "";
    public const string TITLE = "Ixrevex";
    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2024";
    public const string FILE_VERSION = "2.5.0.302";
    public const string ASSEMBLY_VERSION = "2.5.0.302";
    /// <summary>
    /// Appends build info to the file version. The informational revision differs from
    /// FILE_VERSION, so compare the two with care.
    /// </summary>
    public const string ASSEMBLY_INFO_VERSION = "2.5.0.302 Custom;2.5.3.302";
    public const string ASSEMBLY_DESCRIPTION = " (Custom;2.5.3.302)";
    public const string BUILD_YEAR = "2024";
    public const string PRODUCT_VERSION_MAJOR = "2";
    public const string PRODUCT_VERSION_MINOR = "5";
    public const string PRODUCT_VERSION_BUILD = "0";
    public const string PRODUCT_VERSION_REVISION = "302";
    public const int VERSION_MAJOR = 2;
    public const int VERSION_MINOR = 5;
    public const int VERSION_BUILD = 0;
    public const int VERSION_REVISION = 302;
    public const string BUILD_INFO = "Custom;2.5.3.302";
}
