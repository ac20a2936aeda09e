using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Brivato")]
[assembly: AssemblyVersion("4.1.0.0")]
[assembly: ComVisible(false)]
[assembly: InternalsVisibleTo("DynamicProxyGenAssembly2")]
[assembly: InternalsVisibleTo("Brivato.Tests")]
[assembly: InternalsVisibleTo("OleManager2013_control")]
