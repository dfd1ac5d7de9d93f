using System;

namespace Fenvaza.Desktop;

internal static class NativeHardening
{
    public static void AddDirectory(string folder) => throw new NotImplementedException();
}
