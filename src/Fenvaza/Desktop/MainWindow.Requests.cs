using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

namespace Fenvaza.Desktop;

public partial class MainWindow
{
    private void OnEditorProcessFailed(CoreWebView2ProcessFailedEventArgs e) => throw new NotImplementedException();

    private object HistorySettingsRequest(Dictionary<string, object?> message) => throw new NotImplementedException();
}
