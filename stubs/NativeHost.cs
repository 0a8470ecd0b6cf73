// Stand-in for the Windows DLLs off Windows: the DllImports of src/ that name user32, gdi32, kernel32,
// dwmapi, d3d11 and winmm load the native stand-in of the Win32 desktop (stubs/winhost.c), built next
// to the program. What it does not export stays missing, as src/ calls those inside try/catch.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PririRio.Capture;

static class NativeHost
{
    static readonly string[] Libraries = { "user32.dll", "gdi32.dll", "kernel32.dll", "dwmapi.dll", "d3d11.dll", "winmm.dll" };

    [ModuleInitializer]
    internal static void Register() => NativeLibrary.SetDllImportResolver(typeof(NativeHost).Assembly, (name, assembly, path) =>
        Array.IndexOf(Libraries, name) < 0 ? 0
            : NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "libwinhost.so")));
}
