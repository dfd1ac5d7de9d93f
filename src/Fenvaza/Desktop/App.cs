using System;

namespace Fenvaza.Desktop;

public partial class App
{
    public static bool RestartForUpdate { get; set; }
    public static bool SessionEnded { get; set; }

    [STAThread]
    public static int Main(string[] args) => throw new NotImplementedException();
}
