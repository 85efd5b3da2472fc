/*
 * Fills and handles the attachments pane of the document view. The toggle passes the pane name
 * "attachments" to ShowPane when checked, and an empty name when not. RefreshAttachments rebuilds
 * the shared _attachments collection from Attachments.List on the open document, and the pane's
 * ItemsSource is bound to that collection. A click on an entry starts saving that attachment.
 * FormatSize, Preview and Row are helpers for the text and layout shown about attachments.
 */
using DalraTor.Services;
using Garrobex.Pdf.Document;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    private const int PreviewLength = 4000;

    private void AttachmentsToggle_Click(object sender, RoutedEventArgs e)
        => ShowPane(AttachmentsToggle.IsChecked == true ? "attachments" : "");

    private void AttachmentPane_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The save is started but not awaited, so the click handler returns at once; clicks on
        // anything that is not an AttachmentItem do nothing.
        if (e.ClickedItem is AttachmentItem item) _ = SaveAttachmentAsync(item);
    }

    /// <summary>Lists the files the document carries in the attachments pane.</summary>
    private void RefreshAttachments()
    {
        // Cleared before the null check, so with no document open the pane lists nothing.
        _attachments.Clear();
        if (_doc is not null)
        {
            // A failure part-way is only logged; entries added before it stay listed.
            try
            {
                foreach (var attachment in Attachments.List(_doc))
                {
                    // Any detail can be null; the Where below drops null and blank ones, so an
                    // attachment with only a size reads "12 KB" with no separators.
                    var details = new[]
                    {
                        attachment.Size is long size ? FormatSize(size) : null,
                        attachment.Modified?.LocalDateTime.ToString("d MMM yyyy"),
                        attachment.Description,
                    };
                    _attachments.Add(new AttachmentItem
                    {
                        Name = attachment.Name,
                        Details = string.Join(" · ", details.Where(d => !string.IsNullOrWhiteSpace(d))),
                        Source = attachment,
                    });
                }
            }
            catch (Exception ex) { Log.Warn("Attachments unreadable: " + ex.Message); }
        }
        // Bound only once, so later refreshes update the same collection rather than rebinding it.
        if (!ReferenceEquals(AttachmentPane.ItemsSource, _attachments)) AttachmentPane.ItemsSource = _attachments;
        // Shown only when there is something to list and the toggle is on; otherwise visibility is
        // left as ShowPane set it.
        if (_attachments.Count > 0 && AttachmentsToggle.IsChecked == true)
        {
            AttachmentPane.Visibility = Visibility.Visible;
            PaneEmpty.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>A size as people say it: "640 bytes", "12 KB", "3.4 MB".</summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        1 => "1 byte",
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / (1024.0 * 1024):0.#} MB",
    };

    /// <summary>The start of a long text, enough to see what it is.</summary>
    private static string Preview(string text)
        => text.Length <= PreviewLength ? text : text[..PreviewLength] + $"\n… and {text.Length - PreviewLength:N0} more characters";

    /// <summary>A label and its value side by side, for a list of details.</summary>
    private static Grid Row(string label, string value)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        // The label column is a fixed 90 pixels and the value takes the rest, wrapping and
        // selectable.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var name = new TextBlock { Text = label, FontSize = 13, Foreground = Grey };
        var text = new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(text, 1);
        grid.Children.Add(name);
        grid.Children.Add(text);
        return grid;
    }
}
