/*
 * Builds an asset catalog from a sheet whose first row holds headers, validating the headers and
 * every data row, then sorting columns into roles. Numeric metrics are columns outside a fixed
 * exclusion set whose nonblank cells all parse as finite invariant-culture numbers; grouping
 * columns are the rest, minus identifiers and weights. FromAssets turns typed assets into such a
 * sheet and sends it through the same Inspect path. The built catalog returns asset indices for
 * filter selections, lists distinct column values and partitions assets into labeled buckets, with
 * Cell and Finite supplying the shared trimming and parsing rules.
 */
using System.Globalization;

namespace MimeNo.Bratedor;

public sealed record AssetBucket(string Label, int[] Indices);

public sealed class AssetCatalog {
	public CatalogAsset[] Assets { get; }
	public string[] Columns { get; }
	public string[] NumericColumns { get; }
	public string[] GroupingColumns { get; }

	/// <summary>
	/// These columns never become metrics, even when every one of their cells parses as a number.
	/// </summary>
	private static readonly HashSet<string> NonMetrics = new(StringComparer.Ordinal) {
		"asset_id", "label", "kind", "currency", "min_weight", "max_weight", "reference_weight"
	};

	private AssetCatalog(CatalogAsset[] assets, string[] columns, string[] numeric) {
		Assets = assets;
		Columns = columns;
		NumericColumns = numeric;
		// Because kind and currency are in NonMetrics they can never be numeric, so they always
		// qualify here.
		GroupingColumns = columns
			.Where(c => c is not ("asset_id" or "label") && !numeric.Contains(c) && c is not ("min_weight" or "max_weight" or "reference_weight"))
			.ToArray();
	}

	/// <summary>
	/// A prebuilt catalog on the input wins; only without one is a catalog derived from its typed
	/// assets.
	/// </summary>
	public static AssetCatalog For(StudyInput input) => input.Catalog ?? FromAssets(input.Assets);

	public static AssetCatalog FromAssets(Asset[] assets) {
		List<object?[]> rows = [new object?[] { "asset_id", "label", "kind", "currency", "current_yield", "spread_duration", "convexity", "equity_beta", "prior_annual_log_return", "krd_2y", "krd_5y", "krd_10y", "krd_20y", "krd_30y", "forecast_error_annual" }];
		// Krd is read at indices 0 to 4, one per key-rate column, so each asset needs at least
		// five entries.
		rows.AddRange(assets.Select(a => new object?[] { a.Id, a.Label, a.Kind, a.Currency, a.Yield, a.SpreadDuration, a.Convexity, a.EquityBeta, a.Prior, a.Krd[0], a.Krd[1], a.Krd[2], a.Krd[3], a.Krd[4], a.ForecastError }));
		return Inspect(new SheetData("Assets", rows));
	}

	public static AssetCatalog Inspect(SheetData sheet) {
		if (sheet.Rows.Count == 0) throw new InputException("Assets requires a header row.");
		string[] columns = sheet.Rows[0].Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray();
		if (columns.Any(h => h.Length == 0) || columns.Distinct(StringComparer.Ordinal).Count() != columns.Length) throw new InputException("Assets: blank or duplicate column headers.");
		foreach (string required in new[] { "asset_id", "label", "kind", "currency" }) if (!columns.Contains(required)) throw new InputException("Assets: missing " + required + ".");
		// Rows whose cells are all null or empty text are dropped first, so they never count
		// toward the two-asset minimum.
		object?[][] data = sheet.Rows.Skip(1).Where(r => r.Any(v => v is not null && v.ToString() != "")).ToArray();
		// A single nonblank text cell makes the whole column non-numeric, and a column needs at
		// least one value to qualify.
		List<string> numeric = columns.Where((h, i) => !NonMetrics.Contains(h) && data.Any(r => Cell(r, i) != "") && data.All(r => Cell(r, i) == "" || Finite(Cell(r, i), out _))).ToList();
		List<CatalogAsset> products = [];
		foreach (object?[] row in data) {
			// Cells past the last header are tolerated only while null.
			if (row.Length > columns.Length && row.Skip(columns.Length).Any(v => v is not null)) throw new InputException("Assets: values beyond the column headers.");
			var attrs = columns.Select((h, i) => (h, Cell(row, i))).ToDictionary(x => x.h, x => x.Item2, StringComparer.Ordinal);
			if (attrs["asset_id"] == "" || attrs["label"] == "") throw new InputException("Assets: identifiers and labels must be nonblank.");
			Dictionary<string, double> metrics = new(StringComparer.Ordinal);
			// A blank metric cell leaves its key absent rather than storing zero.
			foreach (string m in numeric) if (Finite(attrs[m], out double v)) metrics[m] = v;
			string[] krd = ["krd_2y", "krd_5y", "krd_10y", "krd_20y", "krd_30y"];
			// Derived only when all five key rates exist; for example 0.1, 0.5, 1.2, 2.0 and 0.8
			// give 4.6.
			if (krd.All(metrics.ContainsKey)) metrics["krd_total_years"] = krd.Sum(k => metrics[k]);
			if (attrs.TryGetValue("duration_years", out string? durationText) && durationText != "") {
				// A blank or absent duration_years passes; any other value must parse as finite
				// and nonnegative.
				if (!Finite(durationText, out double duration) || duration < 0) throw new InputException(attrs["asset_id"] + ": duration_years must be nonnegative or blank.");
			}
			products.Add(new CatalogAsset(attrs["asset_id"], attrs["label"], attrs, metrics));
		}
		if (products.Count < 2 || products.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != products.Count) throw new InputException("Provide at least two unique asset identifiers.");
		// This header check runs only after all rows are read, so a row error is reported first.
		if (columns.Contains("krd_total_years")) throw new InputException("krd_total_years is reserved for the derived sum of five KRD columns.");
		// Added only when at least one asset had all five key-rate values.
		if (products.Any(a => a.Metrics.ContainsKey("krd_total_years"))) numeric.Add("krd_total_years");
		return new(products.ToArray(), columns, numeric.ToArray());
	}

	public string[] Values(string column) {
		if (!Columns.Contains(column)) throw new InputException("Unknown Assets column " + column + ".");
		// Blank values are left out; the rest are deduplicated and sorted ordinally.
		return Assets.Select(a => a.Attributes[column]).Where(v => v != "").Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
	}

	public int[] Select(AssetSelection selection) {
		// An empty term array is allowed and matches every asset.
		if (selection.Terms is null || selection.Terms.Length > 12) throw new InputException("Asset selectors need at most 12 filters.");
		foreach (SelectionTerm term in selection.Terms) {
			if (term is null || !Columns.Contains(term.Column) || term.Values is null || term.Values.Length == 0 || term.Values.Any(v => v is null) || term.Values.Distinct(StringComparer.Ordinal).Count() != term.Values.Length) throw new InputException("Invalid asset selector: choose a known column and distinct values.");
			// Each value is checked on its own, so every value can exist while their combination
			// still matches nothing.
			foreach (string value in term.Values) if (!Assets.Any(a => a.Attributes[term.Column] == value)) throw new InputException($"Asset selector: {term.Column} has no value '{value}'.");
		}
		// Terms combine with AND and values within a term with OR: kind in {bond, loan} AND
		// currency in {EUR} keeps EUR bonds and EUR loans.
		int[] matches = Enumerable.Range(0, Assets.Length).Where(i => selection.Terms.All(t => t.Values.Contains(Assets[i].Attributes[t.Column], StringComparer.Ordinal))).ToArray();
		if (matches.Length == 0) throw new InputException("Asset selector matches no assets; revise its intersecting filters.");
		return matches;
	}

	public string Describe(AssetSelection selection) => selection.Terms.Length == 0 ? "All assets" : string.Join(" AND ", selection.Terms.Select(t => t.Column + " in {" + string.Join(", ", t.Values) + "}"));

	public AssetBucket[] Buckets(string? column = null) {
		// Without a column, each asset becomes its own bucket named by its label.
		if (string.IsNullOrEmpty(column)) return Assets.Select((a, i) => new AssetBucket(a.Label, [i])).ToArray();
		if (!GroupingColumns.Contains(column)) throw new InputException("Choose a categorical grouping column: " + column + ".");
		// Blank values share "(Unclassified)"; buckets follow first appearance, indices keep asset
		// order.
		return Assets.Select((a, i) => (Label: a.Attributes[column] == "" ? "(Unclassified)" : a.Attributes[column], Index: i)).GroupBy(x => x.Label, StringComparer.Ordinal).Select(g => new AssetBucket(g.Key, g.Select(x => x.Index).ToArray())).ToArray();
	}

	/// <summary>
	/// Indices beyond the row's end read as blank, so short rows act as if padded.
	/// </summary>
	internal static string Cell(object?[] row, int i) => i < row.Length ? (Convert.ToString(row[i], CultureInfo.InvariantCulture)?.Trim() ?? "") : "";
	/// <summary>
	/// The finiteness test rejects NaN and infinities that TryParse would accept.
	/// </summary>
	internal static bool Finite(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
