/*
 * Shows a window for editing story titles, each with a two-digit number, and returns the edited
 * list when saved. The constructor that takes titles fills the list, Save closes with the trimmed
 * titles in their original order, Cancel closes with null, and dragging the header moves the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalneTro.Views;

public partial class StoryTitlesWindow : Window
{
    private sealed class TitleEntry
    {
        public TitleEntry(string number, string title)
        {
            Number = number;
            Title = title;
        }

        public string Number { get; }
        public string Title { get; set; }
    }

    private readonly ObservableCollection<TitleEntry> _entries = new();

    public StoryTitlesWindow()
    {
        InitializeComponent();
    }

    public StoryTitlesWindow(IReadOnlyList<string> titles) : this()
    {
        for (int i = 0; i < titles.Count; i++)
            _entries.Add(new TitleEntry((i + 1).ToString("00"), titles[i]));
        TitlesList.ItemsSource = _entries;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Null titles become empty strings, so the result keeps one entry for each input title.
        Close(_entries.Select(item => item.Title?.Trim() ?? string.Empty).ToList());
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
