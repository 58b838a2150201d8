using System;

internal static class Metadata
{
    public const String COMPANY = "IxreVex A/S";
    public const String PRODUCT = "Ixrevex";
    public const String DESCRIPTION = "";
    public const String TITLE = "Ixrevex";
    
    public const String COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2020";

	public const String FILE_VERSION = "2.1.148.0";
	public const String ASSEMBLY_VERSION = "2.1.148.0";
	public const String ASSEMBLY_INFO_VERSION = "2.1.148.0 Custom";
	public const String ASSEMBLY_DESCRIPTION = " (Custom)";
	public const String BUILD_YEAR = "2020";
	
	public const String PRODUCT_VERSION_MAJOR = "2";
	public const String PRODUCT_VERSION_MINOR = "1";
	public const String PRODUCT_VERSION_BUILD = "148";
	public const String PRODUCT_VERSION_REVISION = "0";

	/// <summary>
	/// These integers repeat the string parts above, so change both sets together to keep them
	/// matching.
	/// </summary>
	public const int VERSION_MAJOR = 2;
	public const int VERSION_MINOR = 1;
	public const int VERSION_BUILD = 148;
	public const int VERSION_REVISION = 0;
    public const String BUILD_INFO = "Custom";
}
