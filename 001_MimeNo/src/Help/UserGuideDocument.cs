/*
 * Turns a guide topic, or a chapter's contents, into a WPF FlowDocument. Build walks the topic's
 * blocks in order and hands each kind to a builder. Para and AddInlines render the inline
 * segments, Highlighted splits text around the search words, Link makes cross references, and
 * TableOf lays out grids. One Ink object is made per document and passed down every call; it holds
 * the screen-or-print choice and the base font size, and every colour and size decision goes
 * through it. Only the on-screen output gets the previous/next footer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MimeNo.Localization;

namespace MimeNo.Help;

/// <summary>
///     Renders guide topics into a FlowDocument, either for the screen or for print.
///     One source, so the printed copy and the on-screen copy cannot drift apart.
///     The writer emits paragraphs, headings, lists, notes, tables, cross references and code excerpts.
/// </summary>
public static class UserGuideDocument
{
    /// <summary>
    /// WPF reads a comma-separated FontFamily as a fallback list, so the first of these fonts that
    /// is installed is used.
    /// </summary>
    private const string Mono = "Cascadia Mono, Consolas, Courier New";

    /// <summary>
    /// The highlight words are marked in every run that goes through Highlighted. When navigate is
    /// null, every cross reference is rendered as bold text instead of a hyperlink.
    /// </summary>
    public static FlowDocument Build( UserGuide guide, GuideTopic topic, IReadOnlyList<string> highlight,
        bool forPrint, Action<string>? navigate )
    {
        // Built first because its FontSize is the base for every relative size below.
        var ink = new Ink( forPrint );
        var document = NewDocument( ink );
        // With the screen default of 14, the kicker is 12.6, the title 24.5, headings 17.5 and
        // code 12.88.
        double body = ink.FontSize;

        var kicker = new Paragraph( new Run( topic.Reference + "  ·  " + topic.Chapter.Title ) )
        {
            Margin = new Thickness( 0, 0, 0, 4 ), FontSize = body * 0.9
        };
        ink.Secondary( kicker );
        document.Blocks.Add( kicker );
        document.Blocks.Add( new Paragraph( new Run( topic.Title ) )
        {
            FontSize = body * 1.75, FontWeight = FontWeights.SemiBold, Margin = new Thickness( 0, 0, 0, 14 )
        } );

        foreach ( GuideBlock block in topic.Blocks )
        {
            switch ( block.Kind )
            {
                case GuideBlockKind.Paragraph:
                    // A paragraph block reads only its first item of inlines.
                    document.Blocks.Add( Para( block.Items[ 0 ], ink, highlight, navigate, guide ) );

                    break;

                case GuideBlockKind.Heading:
                    Paragraph heading = Para( block.Items[ 0 ], ink, highlight, navigate, guide );
                    heading.FontSize = body * 1.25;
                    heading.FontWeight = FontWeights.SemiBold;
                    heading.Margin = new Thickness( 0, 14, 0, 6 );
                    // Keeps a heading on the same page as the block after it when the document is
                    // paginated.
                    heading.KeepWithNext = true;
                    document.Blocks.Add( heading );

                    break;

                case GuideBlockKind.Steps:
                case GuideBlockKind.Bullets:
                    // Steps become a numbered list and Bullets a disc list. At a base of 14, the
                    // left padding is 25.2.
                    var list = new List
                    {
                        MarkerStyle = block.Kind == GuideBlockKind.Steps ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness( 0, 0, 0, 10 ),
                        Padding = new Thickness( body * 1.8, 0, 0, 0 )
                    };
                    foreach ( IReadOnlyList<GuideInline> item in block.Items )
                    {
                        Paragraph p = Para( item, ink, highlight, navigate, guide );
                        // Replaces Para's bottom margin of 10 so that list items sit closer
                        // together.
                        p.Margin = new Thickness( 0, 0, 0, 4 );
                        list.ListItems.Add( new ListItem( p ) );
                    }

                    document.Blocks.Add( list );

                    break;

                case GuideBlockKind.Note:
                    Paragraph noteBody = Para( block.Items[ 0 ], ink, highlight, navigate, guide );
                    // The margin is zeroed so the section's padding alone sets the spacing inside
                    // the note. The 3-unit left border draws the bar that Ink.Note colours.
                    noteBody.Margin = new Thickness( 0 );
                    var note = new Section( noteBody )
                    {
                        Margin = new Thickness( 0, 4, 0, 12 ), Padding = new Thickness( 12, 8, 12, 8 ),
                        BorderThickness = new Thickness( 3, 0, 0, 0 )
                    };
                    ink.Note( note );
                    document.Blocks.Add( note );

                    break;

                case GuideBlockKind.Code:
                    var excerpt = new Paragraph(
                            new Run( UserGuide.Text( block.Items[ 0 ] ).Trim( '\r', '\n' ) ) )
                    {
                        FontFamily = new FontFamily( Mono ), FontSize = body * 0.92,
                        Padding = new Thickness( 10, 6, 10, 6 ), Margin = new Thickness( 0, 2, 0, 12 )
                    };
                    ink.Subtle( excerpt );
                    document.Blocks.Add( excerpt );

                    break;

                case GuideBlockKind.Table:
                    document.Blocks.Add( TableOf( block, ink, highlight, navigate, guide ) );

                    break;
            }
        }

        // Each SeeAlso id is resolved through guide.Find. Ids that find nothing are dropped by
        // OfType, and if none resolve, the whole "See also" section is left out.
        GuideTopic[] related = topic.SeeAlso.Select( guide.Find ).OfType<GuideTopic>().ToArray();
        if ( related.Length > 0 )
        {
            var see = new Paragraph( new Run( Localizer.Translate( "See also" ) ) )
            {
                FontWeight = FontWeights.SemiBold, Margin = new Thickness( 0, 16, 0, 4 )
            };
            see.KeepWithNext = true;
            document.Blocks.Add( see );

            var links = new Paragraph { Margin = new Thickness( 0, 0, 0, 8 ) };
            for ( int i = 0; i < related.Length; i++ )
            {
                // The separator goes only between links, never before the first one.
                if ( i > 0 )
                    links.Inlines.Add( new Run( "   ·   " ) );
                links.Inlines.Add( Link( related[ i ].Title, related[ i ].Id, ink, navigate ) );
            }

            document.Blocks.Add( links );
        }

        // The footer is screen-only, since a page number would be meaningless as a link on paper.
        if ( !forPrint )
        {
            GuideTopic? previous = guide.Previous( topic );
            GuideTopic? next = guide.Next( topic );
            var nav = new Paragraph { Margin = new Thickness( 0, 18, 0, 0 ), FontSize = body * 0.92 };
            ink.Secondary( nav );
            if ( previous != null )
            {
                nav.Inlines.Add( new Run( Localizer.Translate( "Previous: " ) ) );
                nav.Inlines.Add( Link( previous.Reference + " " + previous.Title, previous.Id, ink, navigate ) );
            }

            if ( next != null )
            {
                // The spacer appears only when there is a link on both sides.
                if ( previous != null )
                    nav.Inlines.Add( new Run( "      " ) );
                nav.Inlines.Add( new Run( Localizer.Translate( "Next: " ) ) );
                nav.Inlines.Add( Link( next.Reference + " " + next.Title, next.Id, ink, navigate ) );
            }

            // The paragraph is added even when the topic has neither neighbour.
            document.Blocks.Add( nav );
        }

        return document;
    }

    /// <summary>A chapter's opening page: its title, and a contents list of the topics inside it.</summary>
    public static FlowDocument BuildChapter( GuideChapter chapter, Action<string>? navigate )
    {
        var ink = new Ink( false );
        var document = NewDocument( ink );
        double body = ink.FontSize;
        // The number is joined to "Chapter " before translation, so the lookup key includes the
        // number.
        var kicker = new Paragraph( new Run( Localizer.Translate( "Chapter " + chapter.Number ) ) )
        {
            Margin = new Thickness( 0, 0, 0, 4 ), FontSize = body * 0.9
        };
        ink.Secondary( kicker );
        document.Blocks.Add( kicker );
        document.Blocks.Add( new Paragraph( new Run( chapter.Title ) )
        {
            FontSize = body * 1.75, FontWeight = FontWeights.SemiBold, Margin = new Thickness( 0, 0, 0, 14 )
        } );

        // A list with no markers serves as a plain contents list. Each line shows the topic
        // reference in the secondary colour, followed by the title as a link.
        var contents = new List { MarkerStyle = TextMarkerStyle.None, Padding = new Thickness( 0 ), Margin = new Thickness( 0 ) };
        foreach ( GuideTopic topic in chapter.Topics )
        {
            var line = new Paragraph { Margin = new Thickness( 0, 0, 0, 8 ) };
            var reference = new Run( topic.Reference + "  " );
            ink.SecondaryRun( reference );
            line.Inlines.Add( reference );
            line.Inlines.Add( Link( topic.Title, topic.Id, ink, navigate ) );
            contents.ListItems.Add( new ListItem( line ) );
        }

        document.Blocks.Add( contents );

        return document;
    }

    private static FlowDocument NewDocument( Ink ink )
    {
        // MaxPageWidth caps the line length on wide windows. Ink.Document then applies the font
        // and the colours.
        var document = new FlowDocument
        {
            PagePadding = new Thickness( 28, 20, 28, 24 ), MaxPageWidth = 1040, TextAlignment = TextAlignment.Left
        };
        ink.Document( document );

        return document;
    }

    private static Paragraph Para( IReadOnlyList<GuideInline> inlines, Ink ink, IReadOnlyList<string> highlight,
        Action<string>? navigate, UserGuide guide )
    {
        // The default bottom margin is 10. Callers override it for list items, notes and table
        // cells.
        var paragraph = new Paragraph { Margin = new Thickness( 0, 0, 0, 10 ) };
        AddInlines( paragraph.Inlines, inlines, ink, highlight, navigate, guide );

        return paragraph;
    }

    private static void AddInlines( InlineCollection target, IReadOnlyList<GuideInline> inlines, Ink ink,
        IReadOnlyList<string> highlight, Action<string>? navigate, UserGuide guide )
    {
        // Captured once so code-style inlines can size themselves relative to the base size.
        double size = ink.FontSize;
        foreach ( GuideInline segment in inlines )
        {
            switch ( segment.Kind )
            {
                case GuideInlineKind.Label:
                    target.Add( Highlighted( segment.Text, highlight, ink, run => run.FontWeight = FontWeights.SemiBold ) );

                    break;

                // Workbook names, keys and code share one monospace look on a subtle background.
                case GuideInlineKind.Workbook:
                case GuideInlineKind.Key:
                case GuideInlineKind.Code:
                    target.Add( Highlighted( segment.Text, highlight, ink, run =>
                    {
                        run.FontFamily = new FontFamily( Mono );
                        run.FontSize = size * 0.92;
                        ink.Subtle( run );
                    } ) );

                    break;

                case GuideInlineKind.Emphasis:
                    target.Add( Highlighted( segment.Text, highlight, ink, run => run.FontStyle = FontStyles.Italic ) );

                    break;

                case GuideInlineKind.Link:
                    // A link becomes clickable only if its target topic exists; otherwise it falls
                    // back to plain text. In both cases the link text is not search-highlighted.
                    if ( guide.Find( segment.Target ) != null )
                        target.Add( Link( segment.Text, segment.Target, ink, navigate ) );
                    else
                        target.Add( new Run( segment.Text ) );

                    break;

                // Plain text and any other inline kind get no styling beyond the search
                // highlighting.
                default:
                    target.Add( Highlighted( segment.Text, highlight, ink, null ) );

                    break;
            }
        }
    }

    /// <summary>
    ///     Wraps every word the reader typed into the search box in a coloured run, so the text they searched for
    ///     is easy to find on the page. Where two words match at the same place, the longer one wins.
    /// </summary>
    private static Span Highlighted( string text, IReadOnlyList<string> words, Ink ink, Action<TextElement>? style )
    {
        var span = new Span();
        // The style is set on the outer span, so every child run inherits it, including the
        // highlighted ones.
        style?.Invoke( span );
        int index = 0;
        // Each pass finds the earliest match of any word at or after index. When two words match
        // at the same position, the longer one wins. For example, with the text "Save As" and the
        // words "save" and "save as", both hit at 0 and "save as" (7 characters) is chosen, so the
        // whole text is highlighted.
        while ( index < text.Length && words.Count > 0 )
        {
            int at = -1;
            int length = 0;
            foreach ( string word in words )
            {
                // Matching is ordinal and ignores case, but the run below takes its characters
                // from text, so the original casing is kept.
                int hit = text.IndexOf( word, index, StringComparison.OrdinalIgnoreCase );
                if ( hit >= 0 && ( at < 0 || hit < at || ( hit == at && word.Length > length ) ) )
                {
                    at = hit;
                    length = word.Length;
                }
            }

            // When no word matches further on, the loop stops and the remainder is added after it.
            if ( at < 0 )
                break;
            // The unmatched text before the hit keeps only the inherited style.
            if ( at > index )
                span.Inlines.Add( new Run( text[ index..at ] ) );
            var run = new Run( text.Substring( at, length ) );
            ink.Highlight( run );
            span.Inlines.Add( run );
            // Resuming after the match means highlights never overlap.
            index = at + length;
        }

        if ( index < text.Length )
            span.Inlines.Add( new Run( text[ index.. ] ) );

        return span;
    }

    /// <summary>
    ///     A cross reference. Shown as a link, it opens the topic it names; without a way to navigate it is simply
    ///     the topic's name in bold.
    /// </summary>
    private static Inline Link( string text, string id, Ink ink, Action<string>? navigate )
    {
        // Without a navigation callback there is nothing to click, so only the bold weight marks
        // the reference.
        if ( navigate == null )
            return new Run( text ) { FontWeight = FontWeights.SemiBold };

        var link = new Hyperlink( new Run( text ) ) { ToolTip = "Open this topic" };
        ink.Link( link );
        // The closure captures the topic id, so a click passes that id to the caller's navigate.
        link.Click += ( _, _ ) => navigate( id );

        return link;
    }

    /// <summary>
    ///     One user guide table: every row's own words, in a grid sized to the words in it. The widths are taken
    ///     from the average length of each column's cells rather than divided evenly, so a column of control names
    ///     is not left as wide as a column of descriptions.
    /// </summary>
    private static Table TableOf( GuideBlock block, Ink ink, IReadOnlyList<string> highlight, Action<string>? navigate,
        UserGuide guide )
    {
        // CellSpacing 0 lets the borders of adjacent cells meet.
        var table = new Table { CellSpacing = 0, Margin = new Thickness( 0, 2, 0, 14 ), FontSize = ink.FontSize * 0.93 };
        // The column count comes from the longest row. Shorter rows are padded with empty cells
        // below, so every row spans the full grid.
        int columns = block.Rows.Max( r => r.Cells.Count );
        for ( int c = 0; c < columns; c++ )
        {
            // Clamped so a column of single characters is not a column a pixel wide, and a paragraph of words is not a page wide.
            double width = Math.Clamp( block.Rows.Where( r => c < r.Cells.Count )
                .Select( r => UserGuide.Text( r.Cells[ c ] ).Length ).DefaultIfEmpty( 10 ).ToArray().Average(), 8, 70 );
            // Star units make the averages act as proportions. A column averaging 4 characters is
            // clamped to 8 and one averaging 120 is clamped to 70, giving an 8:70 width split.
            table.Columns.Add( new TableColumn { Width = new GridLength( width, GridUnitType.Star ) } );
        }

        var group = new TableRowGroup();
        table.RowGroups.Add( group );
        foreach ( GuideTableRow row in block.Rows )
        {
            var tableRow = new TableRow();
            // Header rows get a background here and a semibold weight on each cell below.
            if ( row.IsHeader )
                ink.Header( tableRow );
            for ( int c = 0; c < columns; c++ )
            {
                var paragraph = new Paragraph { Margin = new Thickness( 0 ) };
                // A missing cell still gets an empty paragraph, so its border and row height match
                // the rest of the row.
                if ( c < row.Cells.Count )
                    AddInlines( paragraph.Inlines, row.Cells[ c ], ink, highlight, navigate, guide );
                // A border of 0.5 on every side, with no cell spacing, gives a thin grid line
                // between neighbouring cells.
                var cell = new TableCell( paragraph ) { Padding = new Thickness( 8, 5, 8, 5 ), BorderThickness = new Thickness( 0.5 ) };
                if ( row.IsHeader )
                    cell.FontWeight = FontWeights.SemiBold;
                ink.Border( cell );
                tableRow.Cells.Add( cell );
            }

            group.Rows.Add( tableRow );
        }

        return table;
    }

    /// <summary>
    ///     The document's two finishes. On screen every colour is a theme resource, so the page follows
    ///     the reader's light or dark window without being rebuilt; for print it returns to plain black on white.
    /// </summary>
    private sealed class Ink
    {
        /// <summary>
        /// Fixed at construction, so one Ink styles a whole document in a single mode.
        /// </summary>
        private readonly bool print;

        public Ink( bool print )
        {
            this.print = print;
            // Print uses a fixed 13. On screen, the size comes from the application's AppFontSize
            // resource when there is a current application and the resource is a double; otherwise
            // it is 14.
            FontSize = print
                           ? 13d
                           : Application.Current?.TryFindResource( "AppFontSize" ) is double size ? size : 14d;
        }

        public double FontSize { get; }

        public void Document( FlowDocument document )
        {
            document.FontSize = FontSize;
            if ( print )
            {
                document.FontFamily = new FontFamily( "Segoe UI" );
                document.Foreground = Brushes.Black;
                document.Background = Brushes.White;
            }
            else
            {
                // SetResourceReference makes these properties follow the resource, so a theme
                // switch recolours the page without rebuilding it.
                document.SetResourceReference( TextElement.FontFamilyProperty, "AppFontFamily" );
                document.SetResourceReference( TextElement.ForegroundProperty, "TextFillColorPrimaryBrush" );
                // Transparent lets the host control's themed background show through.
                document.Background = Brushes.Transparent;
            }
        }

        public void Secondary( Block block )
        {
            if ( print )
                block.Foreground = Gray( 85 );
            else
                block.SetResourceReference( TextElement.ForegroundProperty, "TextFillColorSecondaryBrush" );
        }

        /// <summary>
        /// The same as Secondary, but for an inline such as the reference run in the chapter
        /// contents.
        /// </summary>
        public void SecondaryRun( Inline inline )
        {
            if ( print )
                inline.Foreground = Gray( 85 );
            else
                inline.SetResourceReference( TextElement.ForegroundProperty, "TextFillColorSecondaryBrush" );
        }

        /// <summary>
        /// Used both for code excerpt blocks and for code-style inline runs.
        /// </summary>
        public void Subtle( TextElement element )
        {
            if ( print )
                element.Background = Gray( 238 );
            else
                element.SetResourceReference( TextElement.BackgroundProperty, "SubtleFillColorSecondaryBrush" );
        }

        /// <summary>
        /// Search highlights appear only on screen; a printed copy shows no highlight.
        /// </summary>
        public void Highlight( TextElement element )
        {
            if ( !print )
                element.SetResourceReference( TextElement.BackgroundProperty, "SystemFillColorCautionBackgroundBrush" );
        }

        /// <summary>
        /// In print, links keep the document's black foreground.
        /// </summary>
        public void Link( Hyperlink link )
        {
            if ( !print )
                link.SetResourceReference( TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush" );
        }

        public void Note( Section section )
        {
            if ( print )
            {
                section.Background = Gray( 242 );
                section.BorderBrush = Gray( 136 );
            }
            else
            {
                section.SetResourceReference( TextElement.BackgroundProperty, "SystemFillColorAttentionBackgroundBrush" );
                // This colours the 3-unit left bar set on the note section.
                section.SetResourceReference( Block.BorderBrushProperty, "AccentFillColorDefaultBrush" );
            }
        }

        public void Header( TableRow row )
        {
            if ( print )
                row.Background = Gray( 238 );
            else
                row.SetResourceReference( TextElement.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush" );
        }

        /// <summary>
        /// In print, a light grey is used so the grid does not overpower the text.
        /// </summary>
        public void Border( TableCell cell )
        {
            if ( print )
                cell.BorderBrush = Gray( 187 );
            else
                cell.SetResourceReference( TableCell.BorderBrushProperty, "CardStrokeColorDefaultBrush" );
        }

        private static SolidColorBrush Gray( byte value )
        {
            // A new brush is made on each call and frozen, which makes it read-only.
            var brush = new SolidColorBrush( Color.FromRgb( value, value, value ) );
            brush.Freeze();

            return brush;
        }
    }
}
