using System;

namespace Fenvaza.Desktop;

/// <summary>
/// يوجّه الاستثناءات غير المعالَجة في نوافذ WinForms إلى دالة تسجيل بدل حوار WinForms الافتراضي.
/// </summary>
public static class WinFormsErrors
{
    static Action<Exception> _report;

    /// <param name="threadScope">true: يُطبَّق الوضع على الخيط الحالي فقط؛ false: على التطبيق كله.</param>
    public static void Install(Action<Exception> report, bool threadScope = false)
    {
        // A later Install replaces the earlier reporter.
        _report = report;
        // Call before any window is created; WinForms throws otherwise.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException, threadScope);
        // Unsubscribing first keeps repeated Install calls from attaching the handler twice, which
        // would report each exception twice.
        System.Windows.Forms.Application.ThreadException -= OnThreadException;
        System.Windows.Forms.Application.ThreadException += OnThreadException;
    }

    static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
    {
        // إن فشل التسجيل نفسه يُكتم خطؤه، إلا نفاد الذاكرة.
        try { _report?.Invoke(e.Exception); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
