using System.Text.RegularExpressions;
using DalraTor.Services;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Xfa;
using Garrobex.Pdf.Xfa.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalraTor.Views;

/// <summary>
/// The live XFA form: its events run off the UI thread, one at a time, with this view as the host the
/// form's scripts talk to; the pages are drawn again when the form changed them.
/// </summary>
public sealed partial class DocumentView
{
    private bool _xfaSubmitAnswered;

    /// <summary>True when the document carries a live XFA form (the Check, Send, Export and Import items).</summary>
    public bool HasLiveForm => Xfa is not null;

    /// <summary>True when the live form has a send button of its own.</summary>
    public bool FormHasSubmit => Xfa?.HasSubmit == true;

    /// <summary>Runs one form event and redraws what it changed.</summary>
    private Task RunXfaAsync(Func<XfaSession, XfaChangeKind> work)
        => XfaAsync(work, change => change != XfaChangeKind.None);

    /// <summary>
    /// Runs <paramref name="work"/> on the form off the UI thread, under the form's gate, then rebuilds the
    /// view when the page count changed, or redraws it when <paramref name="changed"/> says so.
    /// </summary>
    private async Task<T?> XfaAsync<T>(Func<XfaSession, T> work, Func<T, bool> changed)
    {
        if (Xfa is not { } xfa || _doc is not { } doc) return default;
        await _xfaGate.WaitAsync();
        int pages = doc.PageCount;
        T? result = default;
        bool ran = false;
        _xfaBusy = true;
        try
        {
            xfa.Host = this;
            result = await Task.Run(() => work(xfa));
            ran = true;
        }
        catch (Exception ex)
        {
            Log.Warn("XFA event failed: " + ex.Message);
            ShowStatus("The form's own script failed: " + ex.Message, 8);
        }
        finally
        {
            _xfaBusy = false;
            _xfaGate.Release();
        }
        if (!ReferenceEquals(doc, _doc)) return result;     // another document was opened meanwhile
        if (doc.PageCount != pages) ReloadStructure();
        else if (ran && changed(result!))
        {
            LoadForm();
            _worker?.Reset();
            _blockCache.Clear();
            AfterFieldEdit(_currentPage);
        }
        FocusXfaRequest();
        return result;
    }

    /// <summary>A click on a widget the XFA form owns runs the form's click event; false for any other widget.</summary>
    private bool XfaClick(FormWidget widget)
    {
        if (Xfa is not { } xfa || !xfa.Widgets.ContainsKey(widget.Dictionary)) return false;
        _ = RunXfaAsync(s => s.Click(widget.Dictionary));
        return true;
    }

    /// <summary>Builds pages, thumbnails and the form again after the form added or removed pages.</summary>
    private void ReloadStructure() => RefreshAfterEdit(_currentPage);

    /// <summary>Sends the form to where its own send button says, after asking.</summary>
    public async Task SubmitFormAsync()
    {
        CommitPendingEdits();
        _xfaSubmitAnswered = false;
        var result = await XfaAsync(s => s.SubmitForm(), _ => true);
        if (result is null)
        {
            if (HasLiveForm && !FormHasSubmit)
                await Message("Nothing to send", "This form does not say where to send its data.");
            return;
        }
        // What the sending itself said has been shown already; a form that stopped before it has not.
        if (!_xfaSubmitAnswered && result.Error is { } error) await Message("Not sent", error);
    }

    /// <summary>Saves the form's data, as XDP, to a file the reader picks.</summary>
    public async Task ExportFormDataAsync()
    {
        CommitPendingEdits();
        var text = await XfaAsync(s => s.ExportFormData("xdp"), _ => false);
        if (text is not null) ShowStatus("The form's data was saved.", 5);
    }

    /// <summary>Reads form data from an XDP or XML file the reader picks into the form.</summary>
    public async Task ImportFormDataAsync()
    {
        CommitPendingEdits();
        Remember("import form data");
        bool imported = await XfaAsync(s => s.ImportFormData(), done => done);
        if (imported) ShowStatus("The data was read into the form. Save to keep it.", 6);
    }

    /// <summary>Moves to the field a script asked for with setFocus, when it is one of the form's fields.</summary>
    private void FocusXfaRequest()
    {
        if (_xfaFocusRequest is not { } som || _form is null) return;
        _xfaFocusRequest = null;
        // Fields of an XFA form are named after their path, with '_' for '.' and for instance numbers.
        string name = Regex.Replace(som.Split('.')[^1], @"\[\d+\]$", "");
        var widget = _form.TerminalFields
            .Where(f => f.Type is FieldType.Text or FieldType.ComboBox or FieldType.ListBox && !f.IsReadOnly)
            .Where(f => Regex.Replace(f.FullName, @"(_\d+)+$", "") is var n && (n == name || n.EndsWith("_" + name, StringComparison.Ordinal)))
            .SelectMany(f => f.Widgets)
            .FirstOrDefault();
        if (widget is null || widget.PageIndex >= _pages.Count) return;
        if (widget.PageIndex != _currentPage) GoToPage(widget.PageIndex);
        ActivateWidget(widget, _pages[widget.PageIndex]);
    }

    // ------------------------------------------------------------------ IXfaHost

    /// <summary>
    /// Runs a dialog on the UI thread for a script running on a worker thread, and waits for its answer.
    /// Asked on the UI thread itself, where waiting would hang the window, it answers <paramref name="fallback"/>.
    /// </summary>
    private T OnUiThread<T>(Func<Task<T>> ask, T fallback)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            Log.Warn("A form asked for an answer on the UI thread; the default was given.");
            return fallback;
        }
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = DispatcherQueue.TryEnqueue(async () =>
        {
            try { answer.TrySetResult(await ask()); }
            catch (Exception ex)
            {
                Log.Warn("Form host call failed: " + ex.Message);
                answer.TrySetResult(fallback);
            }
        });
        return queued ? answer.Task.GetAwaiter().GetResult() : fallback;
    }

    int IXfaHost.MessageBox(string message, string title, int icon, int buttons)
        => OnUiThread(() => FormMessageAsync(message, title, buttons), 1);

    string? IXfaHost.Response(string question, string title, string defaultValue, bool password)
        => OnUiThread(() => AskAsync(question, password, defaultValue ?? "", title ?? ""), null);

    void IXfaHost.SetFocus(string somExpression) => _xfaFocusRequest = somExpression;

    void IXfaHost.LaunchUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
        {
            Log.Warn("A form asked to open " + url + "; only web and mail addresses are opened.");
            return;
        }
        DispatcherQueue.TryEnqueue(() => _ = Windows.System.Launcher.LaunchUriAsync(uri));
    }

    // Explicit, so that a Log method on the view does not hide Services.Log from the rest of the class.
    void IXfaHost.Log(string message) => Log.Info("Form: " + message);

    XfaSubmitResult IXfaHost.Submit(XfaSubmitRequest request)
    {
        _xfaSubmitAnswered = true;
        return OnUiThread(() => SubmitAsync(request), XfaSubmitResult.Declined);
    }

    string? IXfaHost.ExportData(XfaSubmitRequest data)
        => OnUiThread(async () => await SaveSubmitDataAsync(data) is null ? null : data.BodyAsText, null);

    byte[]? IXfaHost.ImportData() => OnUiThread(LoadExternalAsync, null);

    /// <summary>
    /// xfa.host.messageBox: buttons 0 OK, 1 OK/Cancel, 2 Yes/No, 3 Yes/No/Cancel;
    /// the answer is 1 OK, 2 Cancel, 3 No, 4 Yes.
    /// </summary>
    private async Task<int> FormMessageAsync(string message, string title, int buttons)
    {
        var dialog = new ContentDialog
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Form" : title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
            XamlRoot = XamlRoot,
        };
        switch (buttons)
        {
            case 1: dialog.PrimaryButtonText = "OK"; dialog.CloseButtonText = "Cancel"; break;
            case 2: dialog.PrimaryButtonText = "Yes"; dialog.CloseButtonText = "No"; break;
            case 3: dialog.PrimaryButtonText = "Yes"; dialog.SecondaryButtonText = "No"; dialog.CloseButtonText = "Cancel"; break;
            default: dialog.CloseButtonText = "OK"; break;
        }
        dialog.DefaultButton = buttons == 0 ? ContentDialogButton.Close : ContentDialogButton.Primary;
        var pressed = await AppDialogs.ShowQueuedAsync(dialog);
        return (buttons, pressed) switch
        {
            (0, _) => 1,
            (1, ContentDialogResult.Primary) => 1,
            (1, _) => 2,
            (2, ContentDialogResult.Primary) => 4,
            (2, _) => 3,
            (_, ContentDialogResult.Primary) => 4,
            (_, ContentDialogResult.Secondary) => 3,
            _ => 2,
        };
    }
}
