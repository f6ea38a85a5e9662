/*
 * Builds, entirely in code, the control tree for one project card: a 220-pixel-wide bordered card
 * with a fixed-height thumbnail area on top and a title and metadata area below. Every data-driven
 * property is set with a ReflectionBinding, so values are resolved against the card's DataContext
 * by member name at run time (Cover, DurationText, HasMissingMedia, Title, MediaCountText,
 * ModifiedText). User input is routed to handler methods on the owning MainWindow. The buttons and
 * menu items bind their CommandParameter to the DataContext itself, so each handler can reach the
 * item behind the card it came from.
 */
#pragma warning disable CA2007
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace JalneTro.Views;

public partial class MainWindow : Window
{
    private partial class ProjectCardTemplate
    {
        /// <summary>
        /// Creates a new, independent tree on each call and returns its root Border. The caller has
        /// to supply a DataContext, because none is set here.
        /// </summary>
        public static Control BuildProjectCard(MainWindow owner)
        {
            // Colors are ARGB, so 0xFF means opaque. The right margin of 18 and bottom margin of
            // 20 leave a gap beside and below each card. ClipToBounds keeps the UniformToFill
            // cover from drawing outside the card.
            var card = new Border
            {
                Width = 220,
                Margin = new Thickness(0, 0, 18, 20),
                Background = new ImmutableSolidColorBrush(0xFF111A27),
                BorderBrush = new ImmutableSolidColorBrush(0xFF243246),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(7, 7, 7, 7),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Direct plus Bubble makes the card handler also receive events raised by its
            // descendants as they bubble up, not only events raised on the card itself.
            card.AddHandler(InputElement.PointerReleasedEvent, owner.ProjectCard_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            card.AddHandler(InputElement.DoubleTappedEvent, owner.ProjectCard_DoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Row 0 is fixed at 124 pixels for the thumbnail. Row 1 sizes to the details content.
            var cardGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("124,Auto")
            };
            card.Child = cardGrid;

            // Thumbnail area
            var thumbnail = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF080D14)
            };
            cardGrid.Children.Add(thumbnail);

            // Children of this grid share one cell and are layered in the order they are added.
            // Later children draw on top: cover, placeholder icon, duration badge, missing-media
            // overlay, then the open button.
            var thumbnailGrid = new Grid();
            thumbnail.Child = thumbnailGrid;

            var cover = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            // UniformToFill scales the cover to fill the whole 220×124 area and crops any overflow
            // instead of letterboxing.
            cover.Bind(Image.SourceProperty, new ReflectionBinding("Cover"));
            thumbnailGrid.Children.Add(cover);

            var filmIcon = new PathIcon
            {
                Width = 44,
                Height = 44,
                Opacity = 0.35
            };
            // FindResource returns an object. The as-cast yields null when no "film" resource
            // exists or it is not a Geometry, which leaves the icon empty instead of throwing.
            filmIcon.Data = owner.FindResource("film") as Geometry;
            // IsNull converts the Cover value to a boolean, so this placeholder is shown only
            // while there is no cover image.
            filmIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Cover")
            {
                Converter = ObjectConverters.IsNull
            });
            thumbnailGrid.Children.Add(filmIcon);

            // The badge is pinned to the bottom-right corner with a 7-pixel inset. Its 0xCC alpha
            // makes it partly see-through over the cover.
            var durationBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(7, 7, 7, 7),
                Padding = new Thickness(6, 2, 6, 2),
                Background = new ImmutableSolidColorBrush(0xCC08101A),
                CornerRadius = new CornerRadius(3, 3, 3, 3)
            };
            var durationText = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            };
            durationText.Bind(TextBlock.TextProperty, new ReflectionBinding("DurationText"));
            durationBadge.Child = durationText;
            thumbnailGrid.Children.Add(durationBadge);

            var missingOverlay = new Border
            {
                Background = new ImmutableSolidColorBrush(0xD00B111B)
            };
            // The overlay is nearly opaque (alpha 0xD0) and hides the thumbnail only while
            // HasMissingMedia is true.
            missingOverlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasMissingMedia"));
            var missingPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            missingOverlay.Child = missingPanel;
            missingPanel.Children.Add(new TextBlock
            {
                Text = "Source missing",
                Foreground = new ImmutableSolidColorBrush(0xFFFFB86B),
                FontWeight = FontWeight.SemiBold
            });
            var relinkButton = new Button
            {
                Content = "Relink media",
                FontSize = 10,
                Padding = new Thickness(9, 3, 9, 3),
                CornerRadius = new CornerRadius(4, 4, 4, 4)
            };
            relinkButton.AddHandler(Button.ClickEvent, owner.RelinkProject_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            missingPanel.Children.Add(relinkButton);
            thumbnailGrid.Children.Add(missingOverlay);

            // The fully transparent background (alpha 0x00) with no border makes this content-less
            // button invisible. Because it is added last, it stretches over the whole thumbnail
            // cell.
            var openButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0, 0, 0, 0)
            };
            openButton.AddHandler(Button.ClickEvent, owner.OpenProject_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // A ReflectionBinding with no path binds to the DataContext object itself, not to one
            // of its members.
            openButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            openButton.Cursor = new Cursor(StandardCursorType.Hand);
            thumbnailGrid.Children.Add(openButton);

            // Details area
            var info = new Grid
            {
                Margin = new Thickness(10, 8, 10, 10),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            // Places the details grid in the auto-sized second row of the card.
            Grid.SetRow(info, 1);
            cardGrid.Children.Add(info);

            // Long titles are cut with an ellipsis to fit the width left after the 10-pixel side
            // margins, 220 − 20 = 200 pixels.
            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            info.Children.Add(title);

            // Column "*" gives the metadata text all remaining width. Column "Auto" fits the
            // 28-pixel actions button at the right edge.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 6, 0, 0)
            };
            Grid.SetRow(footer, 1);
            info.Children.Add(footer);

            var meta = new StackPanel
            {
                Spacing = 1
            };
            footer.Children.Add(meta);

            var mediaCount = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF9CA9BB)
            };
            mediaCount.Bind(TextBlock.TextProperty, new ReflectionBinding("MediaCountText"));
            meta.Children.Add(mediaCount);

            var modified = new TextBlock
            {
                FontSize = 9,
                Foreground = new ImmutableSolidColorBrush(0xFF66758A)
            };
            modified.Bind(TextBlock.TextProperty, new ReflectionBinding("ModifiedText"));
            meta.Children.Add(modified);

            var actionsButton = new Button
            {
                Width = 28,
                Height = 28,
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0, 0, 0, 0)
            };
            Grid.SetColumn(actionsButton, 1);
            ToolTip.SetTip(actionsButton, "Project actions");
            AutomationProperties.SetName(actionsButton, "Project actions");
            footer.Children.Add(actionsButton);

            // The flyout opens below the actions button, with its right edge aligned to the
            // button's right edge.
            var actionsMenu = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };

            var renameItem = new MenuItem
            {
                Header = "Rename"
            };
            // Each menu item gets the DataContext as its parameter in the same way as the open
            // button, so rename, duplicate and delete all receive the card's item.
            renameItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
            renameItem.AddHandler(MenuItem.ClickEvent, owner.RenameProject_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            actionsMenu.Items.Add(renameItem);

            var duplicateItem = new MenuItem
            {
                Header = "Duplicate"
            };
            duplicateItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
            duplicateItem.AddHandler(MenuItem.ClickEvent, owner.DuplicateProject_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            actionsMenu.Items.Add(duplicateItem);

            // The separator sets Delete apart from the non-destructive actions, and Delete is
            // further marked with a red foreground.
            actionsMenu.Items.Add(new Separator());

            var deleteItem = new MenuItem
            {
                Header = "Delete"
            };
            deleteItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
            deleteItem.Foreground = new ImmutableSolidColorBrush(0xFFF06565);
            deleteItem.AddHandler(MenuItem.ClickEvent, owner.DeleteProject_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            actionsMenu.Items.Add(deleteItem);

            actionsButton.Flyout = actionsMenu;

            // The dots panel is excluded from hit testing so pointer input falls through to the
            // button. With the default vertical orientation, three 3-pixel dots with 2-pixel
            // spacing form a 13-pixel-tall column (3×3 + 2×2).
            var dots = new StackPanel
            {
                Spacing = 2,
                IsHitTestVisible = false
            };
            actionsButton.Content = dots;
            for (var i = 0; i < 3; i++)
            {
                dots.Children.Add(new Ellipse
                {
                    Width = 3,
                    Height = 3,
                    Fill = new ImmutableSolidColorBrush(0xFFC7D1DE)
                });
            }

            // Only the root is returned. Every handler is already wired to owner, so the caller
            // just inserts the card and sets its DataContext.
            return card;
        }
    }
}
#pragma warning restore CA2007
