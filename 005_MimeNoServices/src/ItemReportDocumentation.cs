/*
 * Gathers one explanation per distinct text from cells on registered worksheets and writes them as
 * rows of a guide sheet, each row linking back to its cell. For gives each workbook a single
 * shared instance, and Register maps a worksheet to it so that Record can find where to store an
 * explanation from just a cell. Write then emits the collected entries and blocks any later
 * recording, so sheets must be registered and recorded before Write runs.
 */
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>Documents the purpose, inputs, methods, sources and limitations of each item calculation.</summary>
internal sealed class ItemReportDocumentation
{
	/// <summary>
	/// Weak tables tie each instance's lifetime to its workbook or sheet without keeping either
	/// alive.
	/// </summary>
	private static readonly ConditionalWeakTable<XLWorkbook, ItemReportDocumentation> Books = new();
	private static readonly ConditionalWeakTable<IXLWorksheet, ItemReportDocumentation> Sheets = new();

	/// <summary>Worksheet that explains calculation methods and limitations.</summary>
	internal const string GuideSheetName = "ReportGuide";

	internal const int ImportantCommentCount = 2;

	/// <summary>Longest part of an explanation written in one guide row.</summary>
	internal const int ChunkLength = 600;

	/// <summary>
	/// Keyed by the explanation text itself, so identical text recorded from a second cell is kept
	/// once, with the first cell's location.
	/// </summary>
	private readonly Dictionary<string, Entry> _definitions = new(StringComparer.Ordinal);
	/// <summary>
	/// Set by Write and never cleared, so Record ignores cells written after the guide starts,
	/// including the guide's own rows.
	/// </summary>
	private bool _writing;

	internal static ItemReportDocumentation For(XLWorkbook book) =>
		Books.GetValue(book, _ => new ItemReportDocumentation());

	/// <summary>
	/// ConditionalWeakTable.Add throws if the same sheet is registered twice.
	/// </summary>
	internal static void Register(XLWorkbook book, IXLWorksheet sheet) => Sheets.Add(sheet, For(book));

	internal static void Record(IXLCell cell, string text)
	{
		// Blank text, unregistered sheets, recording after Write and repeated text are all dropped
		// silently.
		if (string.IsNullOrWhiteSpace(text) || !Sheets.TryGetValue(cell.Worksheet, out var documentation) ||
			documentation._writing || documentation._definitions.ContainsKey(text))
		{
			return;
		}

		// The row's label is taken from column A of the recorded cell's row.
		string label = cell.Worksheet.Cell(cell.Address.RowNumber, 1).GetString();
		documentation._definitions.Add(text, new Entry(cell.Worksheet.Name, cell.Address.ToString() ?? "", label, text));
	}

	internal void Write(ItemReportSheet page, IXLWorksheet overview)
	{
		_writing = true;
		page.Note("How to read this report. Start on the Overview: it gives each regime's headline result. Each regime then has one calculation sheet (for example " +
			"S2Calculation): a summary table at the top lists the capital charges with links to the numbered blocks of workings below, which repeat step by step the explanation shown in the " +
			"Investigate window, each number once. Each calculation sheet runs from the inputs: the payments and value of the Valuation sheet and the regime's curves and parameters, then " +
			"each payment revalued with live formulas and summed. A pale tab after a calculation sheet is supporting detail, written only when the sheet keeps a revaluation as the " +
			"application's value. The Checks sheet compares every Excel formula with the application's own value. A categorical input (a class, rating, credit quality step or category) is " +
			"chosen from a drop-down list, held on the Options sheet; where a factor table is on the sheet, the selection drives the factor.");
		page.Note("Blue cells are inputs you can change; green cells contain Excel formulas. Application values are fixed copies of the calculated results and are never used as inputs to " +
			"balance a formula. n/a means not available, never zero. Where the Valuation sheet calculates the payments from the item's terms, changing a term recalculates them, and a floating " +
			"coupon follows the market swap curve on the sheet; otherwise editing a curve re-discounts the exported cashflows and does not regenerate cashflow amounts, reset dates, lapses or " +
			"option exercise. Editing this workbook never changes the application: reopen Investigate after changing model inputs.");
		page.Section("Calculation methods, sources and limitations", ["First use", "Sheet / cell", "Field / calculation", "Explanation"]);
		foreach (var definition in _definitions.Values)
		{
			foreach (string chunk in Chunks(definition.Explanation))
			{
				// A long explanation spans several rows, each repeating the sheet, cell and label.
				int row = page.Row("Open calculation", definition.Sheet + "!" + definition.Cell, definition.Label, chunk);
				// The sheet name is quoted so names containing spaces still resolve.
				page.Sheet.Cell(row, 1).SetHyperlink(new XLHyperlink("'" + definition.Sheet + "'!" + definition.Cell));
				page.Sheet.Range(row, 1, row, 4).Style.Alignment.WrapText = true;
				// About 65 characters per line plus two lines of padding: a 600-character chunk
				// gives 18 × (2 + 9) = 198 points, while a 10-character chunk gives 36 and is
				// raised to 42.
				page.Sheet.Row(row).Height = Math.Clamp(18 * (2 + chunk.Length / 65 + chunk.Count(c => c == '\n')), 42, 300);
			}
		}

		overview.Cell("A1").GetComment().AddText("This workbook recalculates the application's results for one item from the exported inputs. Editing it never changes the application; reopen Investigate after changing model inputs. " +
			GuideSheetName + " explains each calculation and its limitations.");
		page.Sheet.Cell("A1").GetComment().AddText("Application values are fixed copies of the calculated results. n/a means not available, never zero. Payments calculated from the item's terms follow a change of a term; otherwise editing a curve re-discounts the exported cashflows and does not regenerate the cashflow schedule.");
	}

	/// <summary>
	/// Splits text into pieces of at most ChunkLength characters, breaking just after the last
	/// whitespace in each window so words stay whole; empty text yields nothing.
	/// </summary>
	internal static IEnumerable<string> Chunks(string text)
	{
		int offset = 0;
		while (offset < text.Length)
		{
			int length = Math.Min(ChunkLength, text.Length - offset);
			// Only a window that stops short of the end of the text needs a break point.
			if (offset + length < text.Length)
			{
				int split = -1;
				// The search stops before offset, so a break always leaves at least two characters
				// in the chunk.
				for (int index = offset + length - 1; index > offset; index--)
				{
					if (char.IsWhiteSpace(text[index]))
					{
						split = index;
						break;
					}
				}
				// With no whitespace in the window, the chunk is cut at exactly ChunkLength
				// characters.
				if (split > offset)
				{
					// Trailing whitespace stays in this chunk: with a space at offset + 550, the
					// chunk is 551 characters long.
					length = split - offset + 1;
				}
			}
			yield return text[offset..(offset + length)];
			offset += length;
		}
	}

	private sealed record Entry(string Sheet, string Cell, string Label, string Explanation);
}
