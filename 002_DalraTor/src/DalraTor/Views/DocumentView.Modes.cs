using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>
    /// Makes <paramref name="mode"/> the one tool in use: whichever of commenting, form design, signing,
    /// redaction, Edit Text and Fill &amp; Sign is on and is not that mode is put away, and the strip at
    /// the bottom of the page says so.
    /// </summary>
    private void EnterMode(ToolMode mode, string label)
    {
        if (_switchingModes) return;      // putting a tool away can come back here
        _switchingModes = true;
        // The status text is captured before anything is put away. That way the hint the caller
        // shows afterwards can be told apart from text that was already there.
        string before = EditStatus.Visibility == Visibility.Visible ? EditStatusText.Text : "";
        var putAway = new List<string>();
        try
        {
            if (mode != ToolMode.Comment && _annotTool is not null) { SetAnnotationTool(null); putAway.Add("the comment tool"); }
            if (mode != ToolMode.Form && _prepareMode) { SetPrepareMode(false); putAway.Add("form editing"); }
            if (mode != ToolMode.Sign && _signMode) { SetSignMode(false); putAway.Add("signing with a certificate"); }
            // Marks not yet applied stay: they are work, and leaving the tool is not a decision about them.
            if (mode != ToolMode.Redact && _redactMode) { SetRedactionMode(false, keepMarks: true); putAway.Add("redaction"); }
            if (mode != ToolMode.EditText && _tool == ViewTool.EditText) { SetTool(ViewTool.Select); putAway.Add("Edit Text"); }
            if (mode != ToolMode.FillSign && FillSignActive) { SetFillSignTool(FillSignTool.None); putAway.Add("Fill & Sign"); }
        }
        finally { _switchingModes = false; }
        // If nothing was put away, no message is shown and the status strip is left alone.
        if (putAway.Count == 0) return;

        string joined = string.Join(" and ", putAway);
        // Example: ["redaction", "Edit Text"] gives "Redaction and Edit Text are put away while
        // you use …".
        string message = char.ToUpperInvariant(joined[0]) + joined[1..]
            + (putAway.Count == 1 ? " is" : " are") + $" put away while you use {label}.";
        // After the caller has shown its own hint, if it has one, so the two are read together.
        DispatcherQueue.TryEnqueue(() =>
        {
            string hint = EditStatus.Visibility == Visibility.Visible ? EditStatusText.Text : "";
            // The caller's new hint is appended only if it differs from the text captured before.
            ShowStatus(hint.Length > 0 && hint != before ? message + " " + hint : message, 8);
        });
    }

    /// <summary>Asks for a comment's text in a multi-line box; null when cancelled.</summary>
    private async Task<string?> AskForCommentAsync(string title, string initial, string prompt)
    {
        var box = new TextBox
        {
            Text = initial,
            PlaceholderText = prompt,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 140,
            Width = 400,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, prompt);
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // The caret goes after the initial text, so typing continues it rather than replacing it.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectionStart = box.Text.Length; };
        // Cancel or any other close gives null. An empty box with OK gives "", not null.
        return await AppDialogs.ShowQueuedAsync(dialog) == ContentDialogResult.Primary ? box.Text : null;
    }
}
