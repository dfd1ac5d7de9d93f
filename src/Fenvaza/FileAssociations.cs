using System;

namespace Fenvaza.Desktop;

public static class FileAssociations
{
    public static void Register(string? exe = null) => throw new NotImplementedException();
    public static void Unregister() => throw new NotImplementedException();
    public static bool OpensWith(string exe) => throw new NotImplementedException();
}
