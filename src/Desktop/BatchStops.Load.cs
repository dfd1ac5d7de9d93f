using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop
{
    public static partial class BatchStops
    {
        private static Dictionary<string, Entry> Load() => throw new NotImplementedException();
    }
}
