using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MimeNo.Localization;

namespace MimeNo.Services
{
    /// <summary>
    /// Shows the English text in the chosen language.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The text is typed in English where it is written. This helper converts it when an element
    /// appears or is resized, and again for every open window when the chosen language changes;
    /// changing back to English shows the English text again.
    /// </para>
    /// <para>
    /// Each converted element gets a watcher that holds its English source, bound one way to the
    /// element's text property, so a value that arrives later is converted when it is shown and the
    /// converted text written back is not read as a new English value. Text bound two-way or
    /// one-way-to-source is left alone, as are the cells of editable tables.
    /// </para>
    /// </remarks>
    public static class UiTranslator
    {
        /// <summary>
        /// Keeps a text element in English: its text is not user-interface text, such as a file path.
        /// </summary>
        public static readonly DependencyProperty SkipProperty =
            DependencyProperty.RegisterAttached(
                "Skip",
                typeof(bool),
                typeof(UiTranslator),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetSkip(DependencyObject element) => (bool)element.GetValue(SkipProperty);

        public static void SetSkip(DependencyObject element, bool value) => element.SetValue(SkipProperty, value);

        /// <summary>The watcher that keeps a text element's English source and its converted text.</summary>
        private static readonly DependencyProperty WatcherProperty =
            DependencyProperty.RegisterAttached(
                "Watcher",
                typeof(TextWatcher),
                typeof(UiTranslator),
                new PropertyMetadata(null));

        /// <summary>Every watcher, so a change of language can re-show each it holds.</summary>
        private static readonly List<WeakReference<TextWatcher>> Watchers = new();

        /// <summary>The Watchers count at which they are next swept of the ones nothing holds any more.</summary>
        private static int _pruneAt = 20000;

        private static bool _installed;

        /// <summary>
        /// Installs the behaviour over every text element that is loaded afterwards, and over menus
        /// and tool-tips when they open. Further calls do nothing.
        /// </summary>
        public static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;

            // Text blocks, access texts, window titles and read-only text boxes are converted when
            // they are loaded and whenever their size changes.
            RoutedEventHandler element = ElementAppeared;
            // The resize handler has no routed arguments to pass on; ElementAppeared does not read
            // them.
            SizeChangedEventHandler resized = (sender, _) => ElementAppeared(sender, null);
            foreach (var type in new[]
            {
                typeof(TextBlock),
                typeof(AccessText),
                typeof(Window),
                typeof(TextBox),
            })
            {
                // The true argument still calls the handler for events that another handler
                // already marked handled.
                EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, element, true);
                EventManager.RegisterClassHandler(type, FrameworkElement.SizeChangedEvent, resized, true);
            }

            // A menu and a tool-tip are converted when they open.
            RoutedEventHandler popup = (sender, _) =>
            {
                if (!Localizer.IsEnglish && sender is DependencyObject dependency)
                {
                    Safely(() => TranslateTree(dependency));
                }
            };
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, popup, true);
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, popup, true);

            Localizer.LanguageChanged += (_, _) =>
            {
                // With no running application there is no UI thread to send the work to, so the
                // change is ignored.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                // The event can be raised on a background thread; the elements belong to the UI
                // thread, so the work is sent there.
                if (dispatcher.CheckAccess())
                {
                    LanguageChanged();
                }
                else
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(LanguageChanged));
                }
            };
        }

        private static void LanguageChanged()
        {
            // Watched values are refreshed before the windows are walked, so a watched element is
            // shown in the new language once and then found up to date.
            Safely(RefreshWatched);
            Safely(TranslateOpenWindows);
        }

        /// <summary>
        /// Re-shows every watched value in the current language, then drops the watchers whose
        /// element is gone.
        /// </summary>
        private static void RefreshWatched()
        {
            // A copy is walked because a refresh can cause new elements to be watched, which adds
            // to the list.
            foreach (var reference in Watchers.ToArray())
            {
                if (reference.TryGetTarget(out var watcher) && watcher.IsAlive)
                {
                    Safely(watcher.Refresh);
                }
            }

            // A watcher is dropped when it is collected or its element is; either way it has
            // nothing left to show.
            Watchers.RemoveAll(reference => !reference.TryGetTarget(out var watcher) || !watcher.IsAlive);
        }

        /// <summary>Converts the title and the text of every open window.</summary>
        public static void TranslateOpenWindows()
        {
            foreach (var window in ApplicationWindows.Open())
            {
                Watch(window, Window.TitleProperty);
                TranslateTree(window);
            }
        }

        /// <summary>
        /// Converts the text of every element under the given one, including menus, tool-tips and the
        /// logical children that are not in the visual tree.
        /// </summary>
        public static void TranslateTree(DependencyObject root)
        {
            var stack = new Stack<DependencyObject>();
            // Reference equality is used so an element that overrides Equals is still visited
            // once; the logical and visual trees reach many nodes twice.
            var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            stack.Push(root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!visited.Add(node))
                {
                    continue;
                }

                if (node is FrameworkElement framework)
                {
                    if (GetSkip(framework))
                    {
                        // A skipped element keeps its whole subtree in English, because its
                        // children are never pushed.
                        continue;
                    }

                    if (framework.ContextMenu is { } menu)
                    {
                        stack.Push(menu);
                    }

                    // Only a tool-tip that is an element is walked; a plain string tool-tip has no
                    // tree.
                    if (framework.ToolTip is DependencyObject tip)
                    {
                        stack.Push(tip);
                    }
                }

                // A failure on one element leaves the rest of the tree to be converted.
                Safely(() =>
                {
                    switch (node)
                    {
                        case TextBlock textBlock:
                            TranslateTextBlock(textBlock);
                            break;
                        case AccessText access:
                            Watch(access, AccessText.TextProperty);
                            break;

                        // A read-only field is watched so a value filled in by the code is converted;
                        // an ordinary field is not, because watching it would re-show its converted
                        // text over the field while the user typed in it.
                        case TextBox { IsReadOnly: true } watched:
                            Watch(watched, TextBox.TextProperty);
                            break;

                        // A control that draws its text itself is redrawn.
                        case IDrawsText:
                            if (node is UIElement visual)
                            {
                                visual.InvalidateVisual();
                            }
                            break;
                    }
                });

                // Logical children reach content that is not yet in the visual tree, such as the
                // items of a closed menu.
                if (node is FrameworkElement or FrameworkContentElement)
                {
                    foreach (var child in LogicalTreeHelper.GetChildren(node))
                    {
                        if (child is DependencyObject dependency)
                        {
                            stack.Push(dependency);
                        }
                    }
                }

                if (node is Visual)
                {
                    var count = VisualTreeHelper.GetChildrenCount(node);
                    for (var i = 0; i < count; i++)
                    {
                        stack.Push(VisualTreeHelper.GetChild(node, i));
                    }
                }
            }
        }

        private static void ElementAppeared(object sender, RoutedEventArgs e)
        {
            // In English nothing is converted: the elements already hold the English text.
            if (Localizer.IsEnglish)
            {
                return;
            }

            Safely(() =>
            {
                switch (sender)
                {
                    case TextBlock textBlock when !GetSkip(textBlock):
                        TranslateTextBlock(textBlock);
                        break;
                    case AccessText access when !GetSkip(access):
                        Watch(access, AccessText.TextProperty);
                        break;
                    case Window window when !GetSkip(window):
                        Watch(window, Window.TitleProperty);
                        break;
                    case TextBox { IsReadOnly: true } field when !GetSkip(field):
                        Watch(field, TextBox.TextProperty);
                        break;
                }
            });
        }

        /// <summary>
        /// Runs one translation step, written to the error log if it throws, so a failure costs some
        /// text rather than the window.
        /// </summary>
        private static void Safely(Action step)
        {
            try
            {
                step();
            }
            catch (Exception error)
            {
                AppErrorLog.Write("Showing the text in the chosen language", error);
            }
        }

        private static void TranslateTextBlock(TextBlock textBlock)
        {
            // The content of an underscored label is converted through the label itself.
            if (VisualTreeHelper.GetParent(textBlock) is AccessText || GetSkip(textBlock))
            {
                return;
            }

            // A cell of an editable table holds the value being typed into, so it stays in English.
            if (textBlock.GetValue(WatcherProperty) is null && InEditableCell(textBlock))
            {
                SetSkip(textBlock, true);
                return;
            }

            var inlines = textBlock.Inlines;

            // Inlines are converted one by one only for an unwatched block that has several
            // inlines, an inline that is not a run, or a bound run; a single unbound run or an
            // empty block is watched as a whole.
            if (textBlock.GetValue(WatcherProperty) is null
                && !(inlines.Count <= 1
                    && inlines.FirstInline is null or Run
                    && (inlines.FirstInline is not Run run
                        || !BindingOperations.IsDataBound(run, Run.TextProperty))))
            {
                TranslateInlines(inlines);
                return;
            }

            // A plain text, or one already watched, is watched as a whole.
            Watch(textBlock, TextBlock.TextProperty);
        }

        /// <summary>
        /// Whether the element is drawn inside an editable cell of a table. The walk stops at the row,
        /// the grid or the window.
        /// </summary>
        private static bool InEditableCell(DependencyObject element)
        {
            for (var node = VisualTreeHelper.GetParent(element); node != null; node = VisualTreeHelper.GetParent(node))
            {
                switch (node)
                {
                    case DataGridCell cell:
                        // The nearest cell decides; a row, grid or window reached first means no
                        // editable cell encloses the element.
                        return !cell.IsReadOnly;
                    case DataGridRow or DataGrid or Window:
                        return false;
                }
            }

            return false;
        }

        private static void TranslateInlines(InlineCollection inlines)
        {
            // A copy is walked so that writing a run's text cannot disturb the collection being
            // enumerated.
            foreach (var inline in inlines.ToList())
            {
                switch (inline)
                {
                    case Run run:
                        Watch(run, Run.TextProperty);
                        break;
                    case Span span:
                        TranslateInlines(span.Inlines);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps a text element showing its value in the chosen language: the English value is held
        /// by a watcher, and what is shown is the converted text. When the value arrives later it is
        /// converted then.
        /// </summary>
        private static void Watch(DependencyObject element, DependencyProperty property)
        {
            if (element.GetValue(WatcherProperty) is TextWatcher existing)
            {
                // A watcher made under another language is brought up to the current one instead
                // of being replaced.
                if (!string.Equals(existing.Language, Localizer.Current, StringComparison.Ordinal))
                {
                    existing.Refresh();
                }
                return;
            }

            // Only the languages need a watcher; the English text is the one the element holds.
            if (Localizer.IsEnglish || WritesBack(element, property))
            {
                return;
            }

            var watcher = new TextWatcher(element, property);
            // The watcher is stored on the element so that it lives as long as the element; the
            // list only holds it weakly.
            element.SetValue(WatcherProperty, watcher);
            Watchers.Add(new WeakReference<TextWatcher>(watcher));

            // Sweeping at an increasing bound keeps the list small without sweeping every time.
            if (Watchers.Count > _pruneAt)
            {
                Watchers.RemoveAll(reference => !reference.TryGetTarget(out var held) || !held.IsAlive);
                // Doubling the bound after a sweep keeps sweeps rare: with 15000 live watchers
                // left, the next sweep is at 30000.
                _pruneAt = Math.Max(20000, Watchers.Count * 2);
            }

            watcher.Start();
        }

        /// <summary>
        /// Whether the element's text property is bound so that it writes back to its source:
        /// converting it would store the value in the chosen language where English is expected.
        /// </summary>
        private static bool WritesBack(DependencyObject element, DependencyProperty property)
        {
            var mode = BindingOperations.GetBindingExpressionBase(element, property) switch
            {
                BindingExpression expression => expression.ParentBinding.Mode,
                MultiBindingExpression expression => expression.ParentMultiBinding.Mode,
                _ => BindingMode.OneWay,
            };

            return mode is BindingMode.TwoWay or BindingMode.OneWayToSource
                || (mode == BindingMode.Default
                    && property.GetMetadata(element) is FrameworkPropertyMetadata { BindsTwoWayByDefault: true });
        }

        /// <summary>
        /// A text element that shows the English value it is given in the chosen language, and holds
        /// the converted text where it writes it, so a change back to English shows the English
        /// value again and the converted text is not read as a new value.
        /// </summary>
        private sealed class TextWatcher : DependencyObject
        {
            /// <summary>
            /// The text being translated: a dependency property rather than a field, so that changing
            /// it is a property change.
            /// </summary>
            private static readonly DependencyProperty ValueProperty =
                DependencyProperty.Register(
                    "Value",
                    typeof(object),
                    typeof(TextWatcher),
                    new PropertyMetadata(null, (d, e) => ((TextWatcher)d).Changed(e.NewValue)));

            private readonly WeakReference<DependencyObject> _target;
            private readonly DependencyProperty _property;
            private string _english;
            private string _shown;
            private bool _writing;

            public TextWatcher(DependencyObject target, DependencyProperty property)
            {
                _target = new WeakReference<DependencyObject>(target);
                _property = property;
            }

            public string Language { get; private set; }

            /// <summary>Whether the element this watcher translates is still alive.</summary>
            public bool IsAlive => _target.TryGetTarget(out _);

            public void Start()
            {
                if (!_target.TryGetTarget(out var target))
                {
                    return;
                }

                // A one-way binding carries every new value from the element here; writes from
                // this watcher come back through it as well and are screened in Changed.
                BindingOperations.SetBinding(this, ValueProperty, new Binding
                {
                    Source = target,
                    Path = new PropertyPath(_property),
                    Mode = BindingMode.OneWay,
                });
            }

            /// <summary>Shows the current text again, in case the language changed.</summary>
            public void Refresh()
            {
                if (_english is null && _target.TryGetTarget(out var target))
                {
                    // A watcher refreshed before any value reached it takes the element's current
                    // text as its English source.
                    _english = target.GetValue(_property) as string;
                }

                Show();
            }

            private void Changed(object value)
            {
                // A value written by Show itself arrives while _writing is set and is ignored; a
                // null or non-string value leaves the English source as it was.
                if (_writing || value is not string text)
                {
                    return;
                }

                // The converted text that was shown is not a new value to convert.
                if (_shown is not null && string.Equals(text, _shown, StringComparison.Ordinal))
                {
                    return;
                }

                _english = text;
                Show();
            }

            private void Show()
            {
                if (_english is null || !_target.TryGetTarget(out var target))
                {
                    return;
                }

                string converted;
                try
                {
                    // When a translation fails the English text is shown, so the element is never
                    // left blank.
                    converted = Localizer.IsEnglish ? _english : Localizer.Translate(_english);
                }
                catch (Exception error)
                {
                    AppErrorLog.Write("Showing the text in the chosen language", error);
                    converted = _english;
                }

                _shown = converted;
                Language = Localizer.Current;

                // An unchanged text is not written again, which avoids a needless property change
                // and layout pass.
                if (string.Equals(target.GetValue(_property) as string, converted, StringComparison.Ordinal))
                {
                    return;
                }

                _writing = true;
                try
                {
                    // The converted text is the value the element is showing; the English source
                    // stays in this watcher, where a change back to English reads it again.
                    target.SetCurrentValue(_property, converted);
                }
                catch (Exception error)
                {
                    AppErrorLog.Write("Showing the text in the chosen language", error);
                }
                finally
                {
                    _writing = false;
                }
            }
        }
    }
}
