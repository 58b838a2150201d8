static class Metadata {
    public const string PRODUCT_VERSION_MAJOR = "0", PRODUCT_VERSION_MINOR = "5", PRODUCT_VERSION_BUILD = "1", PRODUCT_VERSION_REVISION = "302";
    /// <summary>
    /// These numeric values must be kept in step by hand with the string parts above.
    /// </summary>
    public const int VERSION_MAJOR = 0, VERSION_MINOR = 5, VERSION_BUILD = 1, VERSION_REVISION = 302;
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "IxreVex";
    public const string BUILD_YEAR = "2024";
    public const string DESCRIPTION = PRODUCT;
    public const string TITLE = PRODUCT;
    public const string COPYRIGHT_NOTICE = "Copyright © " + COMPANY + " " + BUILD_YEAR;
    public const string FILE_VERSION = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION;
    public const string ASSEMBLY_VERSION = FILE_VERSION;
    public const string BUILD_INFO = "Custom" + ";" + "2.5.3." + PRODUCT_VERSION_REVISION;
    public const string ASSEMBLY_INFO_VERSION = ASSEMBLY_VERSION + " " + BUILD_INFO;
    public const string ASSEMBLY_DESCRIPTION = PRODUCT + " (" + BUILD_INFO + ")";
}
