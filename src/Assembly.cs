using System.Reflection;

[assembly: AssemblyCompany(TorvoNex.Plugin.Name)]
[assembly: AssemblyDescription("Command a full enemy invasion of Petrichor V as the commander of a growing personal army of heroes.")]
[assembly: AssemblyProduct(TorvoNex.Plugin.Name)]
[assembly: AssemblyTitle(TorvoNex.Plugin.Name)]
#if DEBUG
[assembly: AssemblyConfiguration("Debug")]
#else
[assembly: AssemblyConfiguration("Release")]
#endif
[assembly: AssemblyFileVersion(TorvoNex.Plugin.Version)]
[assembly: AssemblyInformationalVersion(TorvoNex.Plugin.Version + "+" + ThisAssembly.Git.Commit + (ThisAssembly.Git.IsDirty ? ".dirty" : ""))]
