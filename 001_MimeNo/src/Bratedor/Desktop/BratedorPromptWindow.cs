using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>Asks for one line of text, such as the name of an input column.</summary>
    public sealed class BratedorPromptWindow : Window
    {
        private readonly TextBox _answer;

        private BratedorPromptWindow(string title, string caption, string initial)
        {
            Title = title;
            BratedorUi.Style(this, 420, 190);
            ResizeMode = ResizeMode.NoResize;
            // The height follows the content while the width stays fixed.
            SizeToContent = SizeToContent.Height;
            _answer = new TextBox { Text = initial ?? string.Empty };
            var commands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = BratedorUi.Command("OK", (_, _) => DialogResult = true, primary: true);
            ok.IsDefault = true;
            var cancel = BratedorUi.Command("Cancel", (_, _) => DialogResult = false);
            cancel.IsCancel = true;
            commands.Children.Add(ok);
            commands.Children.Add(cancel);
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(BratedorUi.Field(caption, _answer, 370));
            root.Children.Add(commands);
            Content = root;
            // Focus and select-all wait for Loaded, so typing at once replaces the initial text.
            Loaded += (_, _) =>
            {
                _answer.Focus();
                _answer.SelectAll();
            };
        }

        /// <summary>The trimmed answer, or null when the dialog is cancelled or left blank.</summary>
        public static string? Ask(Window? owner, string title, string caption, string initial)
        {
            var window = new BratedorPromptWindow(title, caption, initial) { Owner = owner };
            // Without an owner there is nothing to centre on, so the window centres on the screen.
            if (owner is null) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A blank answer counts as cancelled; any other answer comes back trimmed.
            return window.ShowDialog() == true && !string.IsNullOrWhiteSpace(window._answer.Text)
                ? window._answer.Text.Trim()
                : null;
        }
    }
}
