/// <summary>
/// Version and product strings assembled at compile time from the string constants below.
/// </summary>
static class Metadata
{
    // Stuff change not very often goes here:
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "Ixrevex";
    public const string DESCRIPTION = "";
    public const string TITLE = "Ixrevex";
    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S " + BUILD_YEAR;

    // The following is the version number that human readers will see:
    public const string FILE_VERSION = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION;

    public const string ASSEMBLY_VERSION = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION;

    public const string ASSEMBLY_INFO_VERSION = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION + " " + BUILD_INFO;

    public const string ASSEMBLY_DESCRIPTION = " (" + BUILD_INFO + ")";

    // Stuff that actually carries info goes here:
    public const int VERSION_MAJOR = 2;
    public const int VERSION_MINOR = 5;
    public const int VERSION_BUILD = 0;
    public const int VERSION_REVISION = 302;
    /// <summary>
    /// This text is set independently of the numeric fields, so it can differ from them.
    /// </summary>
    public const string BUILD_INFO = "Custom;2.5.3.302";

    // Stuff that can be infered from other stuff goes here:
    public const string BUILD_YEAR = "2024";
    public const string PRODUCT_VERSION_MAJOR = "2";
    public const string PRODUCT_VERSION_MINOR = "5";
    public const string PRODUCT_VERSION_BUILD = "0";
    public const string PRODUCT_VERSION_REVISION = "302";
}
