using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace MimeNo.Bratedor.Desktop
{
    /// <summary>
    /// The building blocks the strategic-allocation windows are made of in code: the window's look,
    /// headings, secondary text, captioned fields, command buttons and bindings to their model.
    /// </summary>
    internal static class BratedorUi
    {
        /// <summary>Gives a window the app's window style and its opening size, centred on its owner.</summary>
        public static void Style(Window window, double width, double height)
        {
            window.SetResourceReference(FrameworkElement.StyleProperty, "AppWindowStyle");
            window.Width = width;
            window.Height = height;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>A section heading.</summary>
        public static TextBlock Heading(string text)
        {
            var heading = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 6),
            };
            heading.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBodyLarge");
            return heading;
        }

        /// <summary>Explanatory text, in the secondary text colour.</summary>
        public static TextBlock Secondary(string text)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            return block;
        }

        /// <summary>The name a screen reader announces for the element.</summary>
        public static void AutomationName(DependencyObject element, string name) => AutomationProperties.SetName(element, name);

        /// <summary>
        /// A binding to a property of the model; two-way bindings write back at every change, so the
        /// model's preview follows the typing.
        /// </summary>
        public static Binding Bind(object model, string path, BindingMode mode = BindingMode.TwoWay) => new(path)
        {
            Source = model,
            Mode = mode,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        };

        /// <summary>
        /// An input under its caption, at the given width, with an optional help line under it (also
        /// its tooltip). The caption names the input for screen readers.
        /// </summary>
        public static StackPanel Field(string caption, FrameworkElement input, double width, string? help = null)
        {
            var field = new StackPanel { Width = width, Margin = new Thickness(0, 0, 14, 10) };
            field.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap });
            AutomationName(input, caption);
            field.Children.Add(input);
            if (!string.IsNullOrWhiteSpace(help))
            {
                input.ToolTip = help;
                AutomationProperties.SetHelpText(input, help);
                var note = Secondary(help);
                note.Margin = new Thickness(0, 3, 0, 0);
                field.Children.Add(note);
            }
            return field;
        }

        /// <summary>A command button; the primary one takes the accent style.</summary>
        public static Button Command(string text, RoutedEventHandler click, bool primary = false, string? tooltip = null)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(12, 4, 12, 4),
                ToolTip = tooltip,
            };
            if (primary)
                button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            button.Click += click;
            return button;
        }
    }
}
