/*
 * Holds assembly and product information as compile-time constants, with each version part given
 * both as a string and as an int. Changing the version means updating both forms and the combined
 * version strings.
 */
#nullable enable
internal static class Metadata
{
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "Ixrevex";
    public const string DESCRIPTION = "";
    public const string TITLE = "Ixrevex";
    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2024";
    public const string FILE_VERSION = "2.5.0.302";
    public const string ASSEMBLY_VERSION = "2.5.0.302";
    /// <summary>
    /// Combines the file version with BUILD_INFO, which ASSEMBLY_DESCRIPTION also repeats in
    /// parentheses.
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
