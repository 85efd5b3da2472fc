/*
 * Runs a single help window that lists help topics, filters them from a search box, and draws the
 * selected topic as XAML elements built in code. Show reuses one static instance, brings it
 * forward and selects a topic. The Closed handler clears that instance so the next Show builds a
 * fresh window. Fill swaps the list's items while a flag tells the selection handler to ignore
 * changes caused by the swap, so rendering only follows a real selection. Render turns each body
 * block into text, a note, a list or a key table through Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalraTor.Help;

namespace DalraTor.Views;

public sealed partial class HelpWindow : Window
{
    /// <summary>
    /// The window currently open, or null before the first Show and after that window closes.
    /// </summary>
    private static HelpWindow _open;

    public HelpWindow()
    {
        InitializeComponent();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1040, 760));

        // The instance check keeps a closing window from clearing a newer one that has already
        // replaced it.
        Closed += (s, e) => { if (ReferenceEquals(_open, this)) _open = null; };
        Fill(HelpBook.Topics);
    }

    public static void Show(string topicId = "start")
    {
        // A window is built only when none is open, so repeated calls bring the same window
        // forward and just change the topic.
        _open ??= new HelpWindow();
        _open.Activate();
        _open.Go(topicId);
    }

    private void Go(string topicId)
    {
        // An unknown id falls back to the first topic, which assumes the book has at least one
        // topic.
        var topic = HelpBook.ById(topicId) ?? HelpBook.Topics[0];
        if (!TopicList.Items.Contains(topic))
            Fill(HelpBook.Topics);                       // a search is on — show everything, then select

        // Setting the selection raises SelectionChanged outside Fill, so the handler renders the
        // topic.
        TopicList.SelectedItem = topic;
        TopicList.ScrollIntoView(topic);
    }

    private void Fill(IEnumerable<HelpTopic> topics)
    {
        // Replacing ItemsSource can raise SelectionChanged while the list is half-updated, and the
        // flag makes the handler skip those events.
        _filling = true;
        TopicList.ItemsSource = topics.ToList();
        _filling = false;
    }

    private bool _filling;

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hits = HelpBook.Search(SearchBox.Text).ToList();
        Fill(hits);

        // Selecting the first hit renders it. With no hits the list is empty, so the article shows
        // a message instead.
        if (hits.Count > 0) TopicList.SelectedIndex = 0;
        else ShowNothingFound(SearchBox.Text);
    }

    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by Fill swapping the items.
        if (_filling) return;
        if (TopicList.SelectedItem is HelpTopic topic) Render(topic);
    }

    // ---- rendering -------------------------------------------------------

    private void Render(HelpTopic topic)
    {
        Article.Children.Clear();

        Article.Children.Add(new TextBlock
        {
            Text = topic.Title,
            FontSize = 26,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });

        foreach (var block in topic.Body)
            Article.Children.Add(Build(block));

        // Scrolls back to the top without animation, so a new topic does not open at the previous
        // topic's scroll position.
        Reader.ChangeView(null, 0, null, disableAnimation: true);
    }

    private void ShowNothingFound(string query)
    {
        Article.Children.Clear();
        Article.Children.Add(new TextBlock
        {
            Text = $"Nothing in the help mentions “{query}”.",
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
        });
        Article.Children.Add(Body("If it is something the application should do and you cannot find it, " +
                                  "write to support@helpdesk.example — a question that lands here is usually " +
                                  "a page we have not written."));
    }

    /// <summary>
    /// Block types with no case here become an empty TextBlock instead of throwing.
    /// </summary>
    private static UIElement Build(HelpBlock block) => block switch
    {
        Heading h => new TextBlock
        {
            Text = h.Text,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        },

        Para p => Body(p.Text),

        Note n => Aside(n.Text),

        Steps s => List(s.Items, numbered: true),
        Bullets b => List(b.Items, numbered: false),

        KeyTable t => Keys(t.Rows),

        _ => new TextBlock(),
    };

    private static TextBlock Body(string text) => new()
    {
        Text = text,
        FontSize = 14.5,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 22,
    };

    private static UIElement Aside(string text) => new Border
    {
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 247, 224)),
        BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 216, 168)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12, 10, 12, 10),
        Child = Body(text),
    };

    private static UIElement List(string[] items, bool numbered)
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(4, 2, 0, 2) };

        for (int i = 0; i < items.Length; i++)
        {
            var gutter = new Grid { ColumnSpacing = 8 };
            // The number column is 22 wide and the bullet column is 14, so a two-digit mark such
            // as "10." fits.
            gutter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(numbered ? 22 : 14) });
            gutter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var mark = new TextBlock
            {
                Text = numbered ? $"{i + 1}." : "•",
                FontSize = 14.5,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x66, 0x66, 0x66)),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var text = Body(items[i]);
            Grid.SetColumn(text, 1);

            gutter.Children.Add(mark);
            gutter.Children.Add(text);
            panel.Children.Add(gutter);
        }
        return panel;
    }

    private static UIElement Keys(string[] rows)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6, Margin = new Thickness(4, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < rows.Length; i++)
        {
            // A count of 2 keeps any later '|' in the meaning. For example, "Ctrl+F | Find | all"
            // gives the key "Ctrl+F" and the meaning "Find | all".
            var cells = rows[i].Split('|', 2);
            // Each entry gets its own Auto-height row, so row i exists before SetRow(i) places its
            // cells.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var key = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 242, 242, 242)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 221, 221, 221)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = cells[0].Trim(),
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                },
            };

            // A row without '|' shows its whole text as the key with an empty meaning.
            var meaning = Body(cells.Length > 1 ? cells[1].Trim() : "");

            Grid.SetRow(key, i);
            Grid.SetRow(meaning, i);
            Grid.SetColumn(meaning, 1);

            grid.Children.Add(key);
            grid.Children.Add(meaning);
        }
        return grid;
    }
}
