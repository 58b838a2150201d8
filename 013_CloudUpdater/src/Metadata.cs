/// <summary>
/// Each version appears both as text and as integers; these must always be changed together so that
/// file, assembly and product versions agree.
/// </summary>
static class Metadata {
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "Ixrevex";
    public const string DESCRIPTION = "";
    public const string TITLE = "Ixrevex";
    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2020";
    public const string FILE_VERSION = "2.1.148.0";
    public const string ASSEMBLY_VERSION = "2.1.148.0";
    public const string ASSEMBLY_INFO_VERSION = "2.1.148.0 Custom";
    public const string ASSEMBLY_DESCRIPTION = " (Custom)";
    public const string BUILD_YEAR = "2020";
    public const string PRODUCT_VERSION_MAJOR = "2";
    public const string PRODUCT_VERSION_MINOR = "1";
    public const string PRODUCT_VERSION_BUILD = "148";
    public const string PRODUCT_VERSION_REVISION = "0";
    public const int  VERSION_MAJOR = 2;
    public const int  VERSION_MINOR = 1;
    public const int  VERSION_BUILD = 148;
    public const int  VERSION_REVISION = 0;
    public const string BUILD_INFO = "Custom";
}
