using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Xfa.Runtime;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    /// <summary>
    /// The wrapper supplies the default XAML presentation namespace, so template bodies can use
    /// bare element names.
    /// </summary>
    private const string TemplateOpen = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">";
    private const string TemplateClose = "</DataTemplate>";

    /// <summary>
    /// This parses the string on every call. Each access to a template property below yields a new
    /// DataTemplate.
    /// </summary>
    private static DataTemplate LoadTemplate(string body) => (DataTemplate)XamlReader.Load(TemplateOpen + body + TemplateClose);

    /// <summary>One search result: the page label over the matched snippet.</summary>
    private static DataTemplate SearchHitTemplate => LoadTemplate(
        "<StackPanel>" +
        "<TextBlock Text=\"{Binding PageLabel, Mode=OneTime}\"/>" +
        "<TextBlock Text=\"{Binding Snippet, Mode=OneTime}\"/>" +
        "</StackPanel>");

    /// <summary>One outline entry: its title, its open state and its child entries.</summary>
    private static DataTemplate BookmarkTemplate => LoadTemplate(
        "<TreeViewItem ItemsSource=\"{Binding Children, Mode=OneTime}\" " +
        "IsExpanded=\"{Binding IsOpen, Mode=OneTime}\" " +
        "Content=\"{Binding Title, Mode=OneTime}\"/>");

    /// <summary>One page thumbnail: a sized frame holding the rendered image, which fills in when it arrives, over the page label.</summary>
    private static DataTemplate ThumbTemplate => LoadTemplate(
        "<StackPanel>" +
        "<Border Width=\"{Binding Width, Mode=OneTime}\" Height=\"{Binding Height, Mode=OneTime}\">" +
        "<Image Source=\"{Binding Source}\"/>" +
        "</Border>" +
        "<TextBlock Text=\"{Binding Label, Mode=OneTime}\"/>" +
        "</StackPanel>");

    /// <summary>Certificate choice in the signing dialog: a picked .pfx/.p12 file and the optional timestamp server.</summary>
    private sealed class CertificateChoice
    {
        public string? ChosenPath;
        /// <summary>
        /// The null! fields are assigned by whoever builds the dialog, and must be set before any
        /// handler here runs.
        /// </summary>
        public TextBlock PfxPath = null!;
        public StackPanel PfxPanel = null!;
        public ComboBox Combo = null!;
        public TextBox StampUrl = null!;
        public CheckBox Stamp = null!;

        /// <summary>
        /// async void lets this be wired as a Click handler. If the picker is cancelled, the
        /// earlier choice and its label stay as they were.
        /// </summary>
        public async void BrowsePfx(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            // In a desktop WinUI app a picker needs an owner window handle. Without this call,
            // showing it fails.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            picker.FileTypeFilter.Add(".pfx");
            picker.FileTypeFilter.Add(".p12");
            StorageFile? file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                ChosenPath = file.Path;
                PfxPath.Text = file.Path;
            }
        }

        /// <summary>The file row shows only when the last entry (a certificate file) is selected.</summary>
        public void SourceChanged(object sender, SelectionChangedEventArgs e) =>
            PfxPanel.Visibility = Combo.SelectedIndex == Combo.Items.Count - 1 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// An indeterminate (null) checkbox state counts as unchecked.
        /// </summary>
        public void StampToggled(object sender, RoutedEventArgs e) => StampUrl.IsEnabled = Stamp.IsChecked.GetValueOrDefault();
    }

    /// <summary>Watermark dialog state: the chosen picture, the text box it replaces, and the stamp applied to the chosen pages.</summary>
    private sealed class WatermarkChoice
    {
        public byte[]? Image;
        public TextBlock Picture = null!;
        public TextBox Text = null!;
        public Button ClearPicture = null!;
        public DocumentView View = null!;
        public Watermark Mark = null!;
        public List<int> Pages = null!;

        public void ClearPictureClicked(object sender, RoutedEventArgs e)
        {
            // Clearing the picture re-enables the text box, so text becomes the watermark source
            // again.
            Image = null;
            Picture.Text = "No picture chosen";
            Text.IsEnabled = true;
            ClearPicture.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The stamp goes only to the pages listed in Pages.
        /// </summary>
        public int Apply() => Stamper.Apply(View._doc, Mark, Pages);

        public string AddedMessage(int count) => $"Watermark added to {View.Described(count)}.";
    }
}
