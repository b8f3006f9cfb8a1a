using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The title names the app's data folder, registry key and crash reports.
[assembly: AssemblyTitle("Puffin")]
[assembly: AssemblyProduct("Puffin")]
[assembly: ComVisible(false)]

// The single-instance mutex is named after this Guid.
[assembly: Guid("6f0c3a52-2d4e-4b8a-9b7e-1c5d8e2f4a90")]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

[assembly: InternalsVisibleTo("Puffin.Tests")]
