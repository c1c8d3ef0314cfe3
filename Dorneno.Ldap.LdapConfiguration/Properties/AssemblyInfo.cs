using System.Reflection;
using System.Runtime.InteropServices;

using Dorneno;

[assembly: AssemblyVersion("20.1.363.0")]
[assembly: AssemblyFileVersion("20.1.363.0")]

[assembly: AssemblyCompany(CompanyDefaults.CompanyName)]
[assembly: AssemblyCopyright(CompanyDefaults.CopyrightNotice)]
[assembly: AssemblyTrademark(CompanyDefaults.TrademarkNotice)]
[assembly: AssemblyProduct(CompanyDefaults.ProductName)]

[assembly: AssemblyTitle("Ldap Configuration")]
[assembly: AssemblyDescription("Dorneno Ldap Configuration")]
[assembly: AssemblyConfiguration("")]
[assembly: ComVisible(false)]
#if DEBUG
[assembly: AssemblyFlags(AssemblyNameFlags.Retargetable)]
#else
[assembly: AssemblyFlags(AssemblyNameFlags.PublicKey | AssemblyNameFlags.Retargetable)]
[assembly: System.Reflection.AssemblyKeyFile(@"CommonKeyFile.snk")]
#endif
