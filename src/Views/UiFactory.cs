/*
 * Supplies the shared fonts, brushes and control builders that give every page the same look. A
 * page is built with CreateRoot, filled with cards from CreateCard, and those cards hold rows from
 * CreateField, CreateInfoRow and CreateButtonRow. All the button builders start from
 * CreateBaseButton and then differ only in their style resource key, text colour and size
 * overrides. The static brushes are single shared instances used by every control, so changing one
 * of them at runtime recolours every control that uses it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DralaTra.Views;

internal static class UiFactory
{
    public static readonly FontFamily MediumFont = new("pack://application:,,,/Assets/Fonts/#KoPubWorldDotum Medium");
    public static readonly FontFamily BoldFont = new("pack://application:,,,/Assets/Fonts/#KoPubWorldDotum Bold");
    public static readonly SolidColorBrush PageBrush = new(Color.FromRgb(0xf7, 0xfa, 0xff));
    public static readonly SolidColorBrush CardBrush = new(Colors.White);
    public static readonly SolidColorBrush BorderBrush = new(Color.FromRgb(0xdd, 0xe7, 0xf5));
    public static readonly SolidColorBrush DividerBrush = new(Color.FromRgb(0xe9, 0xee, 0xf6));
    public static readonly SolidColorBrush TextPrimaryBrush = new(Color.FromRgb(0x11, 0x18, 0x27));
    public static readonly SolidColorBrush TextSecondaryBrush = new(Color.FromRgb(0x5b, 0x64, 0x75));
    public static readonly SolidColorBrush CyanBrush = new(Color.FromRgb(0x14, 0x6b, 0xff));
    public static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(0x25, 0xb8, 0x4b));
    public static readonly SolidColorBrush RedBrush = new(Color.FromRgb(0xf0, 0x44, 0x44));
    public static readonly SolidColorBrush YellowBrush = new(Color.FromRgb(0xd9, 0x77, 0x06));
    public static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(0x7c, 0x87, 0x99));
    public static readonly SolidColorBrush PrimarySoftBrush = new(Color.FromRgb(0xee, 0xf5, 0xff));
    public static readonly SolidColorBrush NeutralSoftBrush = new(Color.FromRgb(0xf8, 0xfa, 0xfd));

    /// <summary>
    /// The title and subtitle sit in a 24-unit padded stack. Horizontal scrolling is disabled so
    /// the stack is held to the viewport width, which lets the subtitle wrap instead of widening
    /// the page.
    /// </summary>
    public static Border CreateRoot(string title, string subtitle)
    {
        var content = new StackPanel { Margin = new Thickness(24), Orientation = Orientation.Vertical };
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = FontWeights.Black,
            FontFamily = BoldFont,
            Foreground = TextPrimaryBrush
        });
        content.Children.Add(new TextBlock
        {
            Text = subtitle,
            Margin = new Thickness(0, 5, 0, 16),
            FontSize = 14,
            FontFamily = MediumFont,
            Foreground = TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap
        });

        var root = new Border
        {
            Background = PageBrush,
            CornerRadius = new CornerRadius(0),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        root.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
        return root;
    }

    /// <summary>
    /// The StackPanel inside CreateRoot's ScrollViewer, where a page adds its cards.
    /// </summary>
    public static StackPanel GetRootStack(Border root)
    {
        return (StackPanel)((ScrollViewer)root.Child).Content;
    }

    /// <summary>
    /// The title and subtitle always come first, and the children follow in the order they are
    /// enumerated. A WPF element can have only one parent, so passing a child that is already in
    /// another panel throws when it is added here.
    /// </summary>
    public static Border CreateCard(string title, string subtitle, params IEnumerable<UIElement> children)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.Black,
            FontFamily = BoldFont,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = TextPrimaryBrush
        });
        panel.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = MediumFont,
            Foreground = TextSecondaryBrush,
            Margin = new Thickness(0, 0, 0, 14)
        });
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return new Border
        {
            Background = CardBrush,
            BorderBrush = BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 16),
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = .10,
                Color = Color.FromRgb(0x1a, 0x2a, 0x44)
            },
            Child = panel
        };
    }

    /// <summary>
    /// Builds the card through CreateCard, so it gets the same layout, padding and shadow.
    /// </summary>
    public static Border CreateTerminalCard(string title, string subtitle, params IEnumerable<UIElement> children)
    {
        var card = CreateCard(title, subtitle, children);
        card.BorderBrush = BorderBrush;
        return card;
    }

    /// <summary>
    /// Column 0 has a fixed width of 190, so labels line up across every field and row built here,
    /// and the control fills whatever width is left.
    /// </summary>
    public static Grid CreateField(string label, UIElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Black,
            FontFamily = BoldFont,
            Foreground = TextPrimaryBrush
        });
        // This sets the attached Grid.Column property on the caller's control. Without it the
        // control would share column 0 with the label and draw on top of it.
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// This changes the caller's TextBlock in place before placing it in the value column.
    /// </summary>
    public static Grid CreateInfoRow(string label, TextBlock text)
    {
        text.VerticalAlignment = VerticalAlignment.Center;
        return CreateField(label, text);
    }

    /// <summary>
    /// With no buttons this returns an empty row that still keeps its 8-unit top and bottom
    /// margins.
    /// </summary>
    public static StackPanel CreateButtonRow(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }

    /// <summary>
    /// The style is looked up by resource key, so it is found once the button is in a tree that
    /// defines "PrimaryButtonStyle". If that key is never found, the button keeps the default look.
    /// </summary>
    public static Button CreateActionButton(string text, Action action)
    {
        var button = CreateBaseButton(text);
        button.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButtonStyle");
        ((TextBlock)button.Content).Foreground = Brushes.White;
        // The action is captured and runs on every click. A null action is only noticed when the
        // button is clicked, not when it is created.
        button.Click += (_, _) => action();
        return button;
    }

    public static Button CreateGhostButton(string text, Action action)
    {
        var button = CreateBaseButton(text);
        button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButtonStyle");
        ((TextBlock)button.Content).Foreground = CyanBrush;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// These properties are set locally after the ghost style is referenced, so they win over the
    /// style's setters. The inner TextBlock sets no FontSize, so it inherits the 12 from the
    /// button.
    /// </summary>
    public static Button CreateTinyButton(string text, Action action)
    {
        var button = CreateGhostButton(text, action);
        button.MinHeight = 32;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.FontSize = 12;
        return button;
    }

    /// <summary>
    /// Returns the same button, so the call can wrap a builder call inline. For example,
    /// UseCompactButtonText(CreateGhostButton(...)) gives a button at least 148 wide with a 12-unit
    /// right gap instead of 10.
    /// </summary>
    public static Button UseCompactButtonText(Button button)
    {
        button.FontSize = 13;
        button.MinWidth = 148;
        button.Margin = new Thickness(0, 0, 12, 0);
        // The pattern match skips buttons whose content is not a TextBlock, and those keep only
        // the button-level font size.
        if (button.Content is TextBlock content)
        {
            content.FontSize = 13;
        }

        return button;
    }

    public static TextBlock CreateValueText()
    {
        return new TextBlock
        {
            FontFamily = MediumFont,
            FontSize = 14,
            Foreground = TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// The fixed height of 36 fits a single line of text. When the box is read-only, the background
    /// switches to the neutral brush so it looks different from an editable box.
    /// </summary>
    public static TextBox CreateTextBox(bool readOnly = false)
    {
        return new TextBox
        {
            Height = 36,
            Padding = new Thickness(11, 6, 11, 6),
            FontFamily = MediumFont,
            FontSize = 14,
            IsReadOnly = readOnly,
            Foreground = TextPrimaryBrush,
            Background = readOnly ? NeutralSoftBrush : CardBrush,
            BorderBrush = BorderBrush,
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// No FontSize is set here, so the password box inherits its size instead of using the 14 given
    /// to text boxes.
    /// </summary>
    public static PasswordBox CreatePasswordBox()
    {
        return new PasswordBox
        {
            Height = 36,
            Padding = new Thickness(11, 6, 11, 6),
            FontFamily = MediumFont,
            Foreground = TextPrimaryBrush,
            Background = CardBrush,
            BorderBrush = BorderBrush,
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Starts from an editable CreateTextBox and then replaces the font and the three brushes. Each
    /// call makes new brush instances, so the terminal colours are not shared with the static
    /// fields.
    /// </summary>
    public static TextBox CreateTerminalInput()
    {
        var input = CreateTextBox();
        input.FontFamily = new FontFamily("Consolas");
        input.Background = new SolidColorBrush(Color.FromRgb(0x04, 0x09, 0x0f));
        input.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2b, 0x44, 0x5c));
        input.Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0xff, 0xb8));
        return input;
    }

    /// <summary>
    /// MinHeight is used instead of Height, so the box can grow past 180. If its parent gives it
    /// unlimited height, such as the vertical ScrollViewer from CreateRoot, it grows with the text
    /// rather than showing its own scroll bar.
    /// </summary>
    public static TextBox CreateTerminalOutput()
    {
        return new TextBox
        {
            MinHeight = 180,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(14),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x86, 0xff, 0xb8)),
            Background = new SolidColorBrush(Color.FromRgb(0x04, 0x09, 0x0f)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2b, 0x44, 0x5c)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// The TextBlock content is what the other button builders cast and recolour. Left alignment
    /// makes the button size to its text instead of stretching across a vertical stack.
    /// </summary>
    private static Button CreateBaseButton(string text)
    {
        var content = new TextBlock
        {
            Text = text,
            FontFamily = BoldFont,
            FontWeight = FontWeights.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        return new Button
        {
            Content = content,
            MinHeight = 38,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(18, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontFamily = BoldFont,
            FontWeight = FontWeights.Black,
            Cursor = Cursors.Hand
        };
    }
}
