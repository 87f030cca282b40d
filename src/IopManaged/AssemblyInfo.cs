using System.Reflection;
using Autodesk.InventorBuilder;

[assembly: AssemblyVersion(VersionInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(VersionInfo.AssemblyVersion)]
[assembly: AssemblyCopyright(VersionInfo.CopyRightFrom2024)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("IopManaged.Tests")]
