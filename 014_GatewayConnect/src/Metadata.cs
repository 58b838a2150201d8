using System.Diagnostics.CodeAnalysis;
using System.Reflection;

// Common Version Task: General Build Information

[assembly: AssemblyCompany(Metadata.COMPANY)]
[assembly: AssemblyProduct(Metadata.PRODUCT)]
[assembly: AssemblyDescription(Metadata.ASSEMBLY_DESCRIPTION)]
[assembly: AssemblyTitle(Metadata.TITLE)]
[assembly: AssemblyCopyright(Metadata.COPYRIGHT_NOTICE)]

[assembly: AssemblyVersion(Metadata.ASSEMBLY_VERSION)]
[assembly: AssemblyFileVersion(Metadata.FILE_VERSION)]
[assembly: AssemblyInformationalVersion(Metadata.ASSEMBLY_INFO_VERSION)]

// WARNING!! Anything below will change every time you build!!!
// This keeps the output files consistent with the assembly information

/// <summary> Build metadata constants. </summary>
[SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Generated consts on the next line")]
internal static class Metadata {

  /// <summary> Company Name </summary>
  public const string COMPANY = "IxreVex A/S";

  /// <summary> Product Name </summary>
  public const string PRODUCT = "Ixrevex";

  /// <summary> Description </summary>
  public const string DESCRIPTION = "";

  /// <summary> Version Name to be used as Client Agent Description, etc. </summary>
  public const string TITLE = "Ixrevex";

  /// <summary> Copyright notice </summary>
  public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2024";

  /// <summary> File Version used in metadata </summary>
  public const string FILE_VERSION = "2.5.0.302";

  /// <summary> Assembly Version </summary>
  public const string ASSEMBLY_VERSION = "2.5.0.302";

  /// <summary> Assembly Information Version </summary>
  public const string ASSEMBLY_INFO_VERSION = "2.5.0.302 Custom;2.5.3.302";
  /// <summary>
  /// Matches the suffix of ASSEMBLY_INFO_VERSION. AssemblyDescription uses this rather than
  /// DESCRIPTION.
  /// </summary>
  public const string ASSEMBLY_DESCRIPTION = " (Custom;2.5.3.302)";
  public const string BUILD_YEAR = "2024";
  public const string PRODUCT_VERSION_MAJOR = "2";
  public const string PRODUCT_VERSION_MINOR = "5";
  public const string PRODUCT_VERSION_BUILD = "0";
  public const string PRODUCT_VERSION_REVISION = "302";
  /// <summary>
  /// These are numeric twins of the string parts above, and both should be kept equal to
  /// FILE_VERSION.
  /// </summary>
  public const int VERSION_MAJOR = 2;
  public const int VERSION_MINOR = 5;
  public const int VERSION_BUILD = 0;
  public const int VERSION_REVISION = 302;
  /// <summary>
  /// The build tag here differs from the numeric version; it is the same text that appears after
  /// the space in ASSEMBLY_INFO_VERSION.
  /// </summary>
  public const string BUILD_INFO = "Custom;2.5.3.302";
}
