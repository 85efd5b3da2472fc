using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using DalraTor.Services;
using DalraTor.Views;
using WinRT.Interop;

namespace DalraTor;

/// <summary>
/// The main window. Hosts the tabbed documents, file open/drag-in, the document toolbar,
/// the find bar, and the account, license and XFA bars.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly DispatcherQueueTimer _findTimer;
    private Windows.Graphics.RectInt32 _normalBounds;
    private bool _updatingChrome;

    public MainWindow()
    {
        InitializeComponent();
        Title = "DalraTor";
        ExtendsContentIntoTitleBar = false;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        PlaceWindow(Settings.Current);
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidPositionChange || args.DidSizeChange) RememberNormalBounds();
        };
        // One-shot timer: each tick searches for whatever the box holds 350 ms after it was
        // started.
        _findTimer = DispatcherQueue.CreateTimer();
        _findTimer.Interval = TimeSpan.FromMilliseconds(350);
        _findTimer.IsRepeating = false;
        _findTimer.Tick += (s, e) => Active?.StartFind(FindBox.Text);
        RegisterAccelerators();
        UpdateChrome();
        StartupChecksAsync();
        Closed += (_, _) =>
        {
            // A failure saving placement must not stop the open documents from closing.
            try { SaveWindowPlacement(); } catch { }
            foreach (var tab in Tabs.TabItems.OfType<TabViewItem>())
                (tab.Tag as DocumentView)?.Close();
        };
    }

    private DocumentView? Active => (Tabs.SelectedItem as TabViewItem)?.Tag as DocumentView;
    private bool _editingAllowed = true;   // cached entitlement flags (default permissive)
    private bool _allowEdit = true, _allowForms = true, _allowSign = true,
                 _allowOrganize = true, _allowOcr = true, _allowAnnotate = true,
                 _allowRedact = true, _allowExport = true;

    /// <summary>Files handed to the app at launch or forwarded from another
    /// instance's launch (single-instance activation) — opened as tabs.</summary>
    public void OpenHandedFiles(IReadOnlyList<string> files)
    {
        // Paths that no longer exist are skipped. With none left, the window is still brought
        // forward.
        foreach (var f in files)
            if (File.Exists(f)) OpenFileAsync(f);
        // Bring the window forward even if it was minimised or behind others.
        if (AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized)
            op.Restore();
        Activate();
        SetForegroundWindow(WindowNative.GetWindowHandle(this));
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>True when a text editor has keyboard focus — keeps standard
    /// editing shortcuts off document-level commands.</summary>
    private bool TextInputHasFocus()
        => Content?.XamlRoot is { } root
        && FocusManager.GetFocusedElement(root) is TextBox or PasswordBox or RichEditBox or AutoSuggestBox;

    private void PlaceWindow(Settings s)
    {
        // Restore the saved frame when its position still lands on a connected
        // display; otherwise (or on first run) clamp a sensible default to the
        // display the window would appear on and centre it there. An off-screen or
        // absurd saved rect therefore can't strand the window.
        RectInt32? saved = (s.WindowX is { } x && s.WindowY is { } y)
            ? new RectInt32(x, y, s.WindowWidth, s.WindowHeight) : null;
        var area = (saved is { } reqRect
                ? DisplayArea.GetFromRect(reqRect, DisplayAreaFallback.Primary)
                : DisplayArea.Primary).WorkArea;

        // Each size is at least 900×600 and at most the work area. On a 1920-wide area, a saved
        // width of 400 becomes 900 and 3000 becomes 1920.
        int width = Math.Min(Math.Max(900, s.WindowWidth), area.Width);
        int height = Math.Min(Math.Max(600, s.WindowHeight), area.Height);
        int left = area.X + (area.Width - width) / 2;
        int top = area.Y + (area.Height - height) / 2;

        if (saved is { } req && Overlaps(req, area))
        {
            // The upper bound is never below the lower one because width is at most area.Width, so
            // Clamp cannot throw. It pulls a partly off-screen saved frame fully into the work
            // area.
            left = Math.Clamp(req.X, area.X, area.X + area.Width - width);
            top = Math.Clamp(req.Y, area.Y, area.Y + area.Height - height);
        }

        // Seeded here so a save before any move or resize event still has the placed frame.
        _normalBounds = new RectInt32(left, top, width, height);
        AppWindow.MoveAndResize(_normalBounds);
        // Maximise only after MoveAndResize, so the normal frame is the one restored later.
        if (s.WindowMaximized && AppWindow.Presenter is OverlappedPresenter op) op.Maximize();
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge, or have zero width or height,
    /// never overlap.
    /// </summary>
    private static bool Overlaps(RectInt32 a, RectInt32 b)
        => a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    // Only the restored bounds are tracked, so a maximised window keeps its
    // last restored size and position for persisting.
    private void RememberNormalBounds()
    {
        // Moves and resizes while maximised or minimised are ignored, so they never replace the
        // restored frame.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
            _normalBounds = new RectInt32(AppWindow.Position.X, AppWindow.Position.Y,
                AppWindow.Size.Width, AppWindow.Size.Height);
    }

    private void SaveWindowPlacement()
    {
        var s = Settings.Current;
        s.WindowX = _normalBounds.X;
        s.WindowY = _normalBounds.Y;
        s.WindowWidth = _normalBounds.Width;
        s.WindowHeight = _normalBounds.Height;
        s.WindowMaximized = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
        Settings.Save();
    }
}
