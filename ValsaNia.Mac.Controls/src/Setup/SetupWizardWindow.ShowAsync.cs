/*
 * Runs the wizard as a modal dialog and hooks flow events only while it is open: completion closes
 * with true, page changes reset scrolling, and a busy flow blocks closing.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ValsaNia.Presentation.Setup;

namespace ValsaNia.Mac.Controls.Setup;

/// <summary>
/// セットアップウィザードのウィンドウ。<see cref="SetupWizardFlow"/> に従ってページを進める。
/// </summary>
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// ウィザードを開き、完了 (true) / キャンセルで閉じられたら (false) 返す。
    /// </summary>
    public async Task<bool> ShowAsync(SetupWizardFlow flow, Window? owner)
    {
        void OnCompleted() => Close(true);
        // Scrolls back to the top so each new page starts at its beginning.
        void OnPageChanged() => PageScroll.Offset = default;
        void OnClosing(object? sender, WindowClosingEventArgs args)
        {
            // 処理中はウィンドウを閉じさせない。
            if (flow.Busy)
            {
                // The close request is dropped, not deferred, so the user must close again later.
                args.Cancel = true;
            }
        }

        flow.Completed += OnCompleted;
        flow.PageChanged += OnPageChanged;
        Closing += OnClosing;

        try
        {
            // A close that does not pass a result, such as the title bar button, yields false.
            return await ShowDialog<bool>(owner);
        }
        finally
        {
            // Unsubscribing keeps the flow from calling into this window after the dialog ends.
            flow.Completed -= OnCompleted;
            flow.PageChanged -= OnPageChanged;
            Closing -= OnClosing;
        }
    }
}
