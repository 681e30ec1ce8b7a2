/*
 * A small modal question with one button per answer. ShowDialog<string?> gives back the text of the
 * button pressed, or null when the window is closed another way. The first button is the default
 * (Enter) and the last one answers Escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WindowsPdf.App;

internal sealed class MessageWindow : Window
{
    public MessageWindow(string title, string text, params string[] buttons)
    {
        Title = Loc.T(title);
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        for (var i = 0; i < buttons.Length; i++)
        {
            var answer = buttons[i];
            var b = new Button { Content = Loc.T(answer), MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = i == 0, IsCancel = i == buttons.Length - 1 };
            if (i == 0) b.Classes.Add("primary");
            b.Click += (_, _) => Close(answer);
            actions.Children.Add(b);
        }
        Content = new StackPanel
        {
            Margin = new Thickness(22, 18), Spacing = 10,
            Children = { new TextBlock { Text = Loc.T(text), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Ink, FontSize = 13, LineHeight = 19 }, actions },
        };
    }
}
