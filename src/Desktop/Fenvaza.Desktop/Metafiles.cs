using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public static class Metafiles
{
    public static object Reply(Dictionary<string, object?> message, Func<byte[], byte[]> toPng) => throw new NotImplementedException();
}

public static class MetafileSandbox
{
    public static byte[] ToPng(byte[] metafile) => throw new NotImplementedException();
}
