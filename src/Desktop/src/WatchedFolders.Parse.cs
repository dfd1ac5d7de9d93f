using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public static partial class WatchedFolders
{
    public static List<WatchedFolder> Parse(string? json) => throw new NotImplementedException();
}
