/// <summary>
/// Compile-time constants for assembly attributes. FILE_VERSION and ASSEMBLY_VERSION join the four
/// string parts in major.minor.build.revision form, and ASSEMBLY_INFO_VERSION appends a build tag
/// to that; as consts, they are concatenated at compile time, so declaration order does not matter.
/// The integer VERSION_ fields repeat the same parts but are not derived from the strings, so
/// nothing keeps the two sets in step.
/// </summary>
internal static class Metadata
{
        public const string COMPANY   = "IxreVex A/S";
        public const string PRODUCT   = "Ixrevex";
        public const string DESCRIPTION = ""; 
        public const string TITLE     = "Ixrevex";

        public  const string COPYRIGHT_NOTICE = "Copyright ©" +" "+ COMPANY+" "+ BUILD_YEAR;
        
        public  const string FILE_VERSION     = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION;
        public  const string ASSEMBLY_VERSION = PRODUCT_VERSION_MAJOR + "." + PRODUCT_VERSION_MINOR + "." + PRODUCT_VERSION_BUILD + "." + PRODUCT_VERSION_REVISION;
        public const string ASSEMBLY_INFO_VERSION = ASSEMBLY_VERSION + " Custom;2.5.2.262";
        public const string ASSEMBLY_DESCRIPTION = " (Custom;2.5.2.262)";

        public const string BUILD_YEAR = "2022";

        public const string PRODUCT_VERSION_MAJOR = "2";
        public const string PRODUCT_VERSION_MINOR = "5";
        public const string PRODUCT_VERSION_BUILD = "0";
        public const string PRODUCT_VERSION_REVISION = "262";

        public const int VERSION_MAJOR = 2;
        public const int VERSION_MINOR = 5;
        public const int VERSION_BUILD = 0;
        public const int VERSION_REVISION = 262;

        public const string BUILD_INFO = "Custom;2.5.2.262";
}
