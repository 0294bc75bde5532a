/*
 * Builds a what-if copy of an SBA input from an optimiser proposal and runs the SBA module on both
 * the original and the copy. Apply links each proposal lot to an SBA asset through the bond's
 * SCR_ASSET_ID field. It scales that asset and its cashflows by the ratio of final to initial
 * nominal, removes or keeps sold assets, and books the trades' net cash in one pool. Evaluate
 * calls Apply, runs BermudaSbaEngine twice and sets the two results side by side as rows, passing
 * Apply's positions and notes through. Apply makes all its changes to a serialised copy, not to
 * the caller's SbaInput.
 */
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Optimiser;
using System.Globalization;
using System.Text.Json;

namespace MimeNo.Services.Optimiser;

public static class OptimiserSbaCheck
{
      /// <summary>
      /// Fraction of value kept for a sold asset that cannot be removed (shown to users as
      /// 0.0001%); it is also the leftover demand at which cash drawing stops.
      /// </summary>
      private const double Residual = 1E-06;
      /// <summary>
      /// Returns the changed copy, one position row per asset of the SBA input plus any added cash,
      /// and notes for the user. Throws ArgumentNullException on null arguments and
      /// InvalidDataException if the copy deserialises to null.
      /// </summary>
      public static (SbaInput Input, List<SbaCheckPosition> Positions, List<string> Notes) Apply(SbaInput sba, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal)
      {
            ArgumentNullException.ThrowIfNull(sba);
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(proposal);
            List<string> notes = [];
            // The JSON round trip with SbaInput.Json gives a separate copy, so the scaling,
            // removing and adding below leave sba as it was for the before run in Evaluate.
            SbaInput copy = JsonSerializer.Deserialize<SbaInput>(JsonSerializer.Serialize(sba, SbaInput.Json), SbaInput.Json) ?? throw new InvalidDataException("The SBA input could not be copied.");
            // Bond ids that repeat, ignoring case, keep their first bond.
            Dictionary<string, Bond> BondById = input.Bonds.GroupBy((b) => b.Id, StringComparer.OrdinalIgnoreCase).ToDictionary((g) => g.Key, (g) => g.First(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> AssetIds = copy.Assets.Select((a) => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keyed by SBA asset id: the summed initial and final nominals of every lot that
            // points to that asset, so several lots of one asset scale it together.
            Dictionary<string, (double, double)> Mapped = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> CashByRef = new(StringComparer.OrdinalIgnoreCase);
            List<string> UnmappedLots = [];
            foreach (OptimiserProposalLine x in proposal)
            {
                  // Lots with no bond in the portfolio input are skipped without a note.
                  if (!BondById.TryGetValue(x.LotId, out Bond Bond))
                  {
                        continue;
                  }
                  // Dirty price per unit of nominal, converted with the FX rate of the bond's
                  // currency; PX_DIRTY 102 at rate 1 gives 1.02.
                  double Price = Bond.N("PX_DIRTY") / 100 * Rate(Bond.T("CRNCY"));
                  double Delta = x.FinalNominal - x.InitialNominal;
                  string Ref = Bond.T("SCR_ASSET_ID");
                  if (Ref.Length > 0 && AssetIds.Contains(Ref))
                  {
                        (double Initial, double Final) = Mapped.GetValueOrDefault(Ref);
                        Mapped[Ref] = (Initial + x.InitialNominal, Final + x.FinalNominal);
                        // Cash of the trade, negative for a buy and positive for a sale, less a
                        // half-spread cost on either side. Example: buying 1,000 at 1.02 with
                        // HALF_SPREAD_BP 5 gives -1,020 - 1,020 × 5 / 10,000 = -1,020.51.
                        CashByRef[Ref] = CashByRef.GetValueOrDefault(Ref) + (-Delta * Price - (Math.Abs(Delta) * Price * Bond.N("HALF_SPREAD_BP") / 10000));
                  }
                  else if (Math.Abs(Delta) > 0.005)
                  {
                        // Unmapped lots are reported only when their nominal moves by more than
                        // 0.005.
                        UnmappedLots.Add(x.LotId);
                  }
            }
            // Only assets with a positive total initial nominal are scaled below, so only their
            // trades count towards the net cash.
            double CashNet = CashByRef.Where((p) => Mapped[p.Key].Item1 > 0).Sum((p) => p.Value);
            if (UnmappedLots.Count > 0)
            {
                  // Only the first eight lot ids are named, followed by an ellipsis.
                  notes.Add("Lots the SBA input does not hold are left out of the check (with their cash): " + string.Join(", ", UnmappedLots.Take(8)) + (UnmappedLots.Count > 8 ? ", …" : "") + ". Add them to the SBA workbook's Assets with their SBA terms to include them.");
            }
            List<SbaCheckPosition> Positions = [];
            Dictionary<string, double> bucketReinvest = new(StringComparer.OrdinalIgnoreCase);
            List<SbaAsset> soldOut = [];
            foreach (SbaAsset asset in copy.Assets.ToList())
            {
                  // Assets that no lot maps to, or whose mapped initial nominal is zero or less,
                  // are left as they are, because no ratio can be formed.
                  if (!Mapped.TryGetValue(asset.Id, out (double Initial, double Final) change) || change.Initial <= 0)
                  {
                        Positions.Add(new(asset.Id, asset.Pool, asset.Currency, asset.MarketValue, asset.MarketValue, 1, "Unchanged"));
                        continue;
                  }
                  // Final over initial nominal, floored at zero; 100 to 60 gives 0.6.
                  double ratio = Math.Max(0, change.Final / change.Initial);
                  // Per pool, the traded market value in local units, |final − initial| × MV /
                  // initial. With MV 500 and nominal 100 to 60 that is 40 × 500 / 100 = 200. The
                  // pool with the largest sum later receives the net cash.
                  bucketReinvest[asset.Pool] = bucketReinvest.GetValueOrDefault(asset.Pool) + (Math.Abs(change.Final - change.Initial) * asset.MarketValue / change.Initial);
                  if (ratio <= 1E-12)
                  {
                        // Sold assets are handled after this loop, so that the last-in-pool test
                        // can see every asset sold in the proposal.
                        soldOut.Add(asset);
                        continue;
                  }
                  double before = asset.MarketValue;
                  Scale(asset, ratio);
                  // Ratios within 1E-09 of one count as unchanged.
                  Positions.Add(new(asset.Id, asset.Pool, asset.Currency, before, asset.MarketValue, ratio, Math.Abs(ratio - 1) < 1E-09 ? "Unchanged" : ratio > 1 ? "Bought" : "Reduced"));
            }
            foreach (SbaAsset asset in soldOut)
            {
                  // An asset stays if removing it would empty its pool. Under the "BRATEDOR glidepath"
                  // setting, a non-cash asset also stays if it is the last one in a bucket that
                  // has a positive target weight.
                  bool LastInPool = !copy.Assets.Any((a) => !ReferenceEquals(a, asset) && !soldOut.Contains(a) && a.Pool == asset.Pool) || (copy.Settings.Reinvestment == "BRATEDOR glidepath" && asset.Kind != "Cash" && copy.AllocationTargets.Any((t) => t.Pool == asset.Pool && t.Bucket == asset.AllocationBucket && t.Weight > 0) && !copy.Assets.Any((a) => !ReferenceEquals(a, asset) && !soldOut.Contains(a) && a.Pool == asset.Pool && a.Kind != "Cash" && a.AllocationBucket == asset.AllocationBucket));
                  double before = asset.MarketValue;
                  // If every asset of a pool is sold, each of them passes this test, and all of
                  // them are kept at the residual.
                  if (LastInPool)
                  {
                        Scale(asset, Residual);
                        Positions.Add(new(asset.Id, asset.Pool, asset.Currency, before, asset.MarketValue, Residual, "Sold (kept at 0.0001%)"));
                        notes.Add(asset.Id + " is sold in the proposal but kept at 0.0001% of its value: it is the last asset of pool " + asset.Pool + (copy.Settings.Reinvestment == "BRATEDOR glidepath" ? " or of the glidepath bucket " + asset.AllocationBucket + " the SBA module reinvests in" : "") + ".");
                  }
                  else
                  {
                        copy.Assets.Remove(asset);
                        Positions.Add(new(asset.Id, asset.Pool, asset.Currency, before, 0, 0, "Sold"));
                  }
            }
            if (Mapped.Count == 0)
            {
                  notes.Add("No lot of the proposal is an SBA asset (SCR_ASSET_ID); the check compares the SBA input with itself.");
            }
            else if (Math.Abs(CashNet) > 0.005)
            {
                  // Safe because a nonzero CashNet comes only from assets with a positive initial
                  // nominal, each of which was scaled or sold, so bucketReinvest is not empty.
                  string BasePool = bucketReinvest.OrderByDescending((p) => p.Value).First().Key;
                  // Pool definitions are matched to BasePool ignoring case.
                  SbaPool? poolDefinition = copy.Pools.FirstOrDefault((p) => p.Id.Equals(BasePool, StringComparison.OrdinalIgnoreCase));
                  // A pool missing from Pools, or one with an empty currency, falls back to the
                  // portfolio's base currency.
                  string poolCurrency = poolDefinition?.Currency is { Length: > 0 } ? poolDefinition.Currency : input.BaseCurrency;
                  // CashNet is in the FX-rated units of the prices, so dividing by the pool
                  // currency's rate gives local units. A positive value is net cash received from
                  // sales.
                  double negativeLocal = CashNet / Rate(poolCurrency);
                  if (negativeLocal > 0)
                  {
                        // Net proceeds become a new cash asset with id WHATIF-CASH in the base
                        // pool.
                        copy.Assets.Add(new()
                        {
                              Id = "WHATIF-CASH",
                              Pool = BasePool,
                              Currency = poolCurrency,
                              Kind = "Cash",
                              AssetClass = "Cash",
                              AllocationBucket = "Cash",
                              MarketValue = negativeLocal,
                              LiquidityBucket = "Cash"
                        });
                        Positions.Add(new("WHATIF-CASH", BasePool, poolCurrency, 0, negativeLocal, 1, "Net cash of the trades"));
                        notes.Add($"The trades' net cash, {poolCurrency} {negativeLocal.ToString("N0", Inv)}, is held as cash in pool {BasePool}.");
                  }
                  else
                  {
                        // A net cost is drawn from the pool's cash assets in that currency, in
                        // list order, until it is covered.
                        double demand = -negativeLocal;
                        foreach (SbaAsset asset in copy.Assets.Where((a) => a.Kind == "Cash" && a.Pool.Equals(BasePool, StringComparison.OrdinalIgnoreCase) && a.Currency.Equals(poolCurrency, StringComparison.OrdinalIgnoreCase)).ToList())
                        {
                              double take = Math.Min(demand, asset.MarketValue);
                              double before = asset.MarketValue;
                              asset.MarketValue -= take;
                              demand -= take;
                              // Cash spent to zero is handled like a sold asset: removed, or kept at
                              // the residual fraction when it is the last asset of its pool.
                              if (asset.MarketValue <= 0 && copy.Assets.Any((a) => !ReferenceEquals(a, asset) && a.Pool == asset.Pool))
                              {
                                    copy.Assets.Remove(asset);
                              }
                              else if (asset.MarketValue <= 0)
                              {
                                    asset.MarketValue = before * Residual;
                              }
                              // The cash is already listed by the loop above; its one row shows the payment.
                              Positions[Positions.FindIndex((p) => p.AssetId == asset.Id)] = new(asset.Id, BasePool, poolCurrency, before, asset.MarketValue, before > 0 ? asset.MarketValue / before : 1, "Pays for the trades");
                              // Stops once the remaining demand is at most the residual, 1E-06.
                              if (demand <= Residual)
                              {
                                    break;
                              }
                        }
                        // A remainder of up to 0.5 still counts as fully funded in the note.
                        // Anything larger is reported as unfunded, and the copy holds no negative
                        // cash for it.
                        notes.Add(demand <= 0.5 ? $"The trades' net cost, {poolCurrency} {(-negativeLocal).ToString("N0", Inv)}, comes out of pool {BasePool}'s cash." : $"The trades need {poolCurrency} {(-negativeLocal).ToString("N0", Inv)} of cash; pool {BasePool}'s cash supplies {(-negativeLocal - demand).ToString("N0", Inv)} and the rest ({demand.ToString("N0", Inv)}) is not funded in the check.");
                  }
            }
            return (copy, Positions, notes);

            // FX lookup shared by the price and pool conversions: a currency with no Fx entry gets
            // rate 1.
            double Rate(string currency) => input.Fx.FirstOrDefault((f) => f.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))?.Rate ?? 1;
      }
      /// <summary>
      /// Runs the SBA module before and after the proposal with one engine and the same token. If
      /// progress is given, it receives a message before each run.
      /// </summary>
      public static OptimiserSbaCheckResult Evaluate(SbaInput sba, PortfolioInput input, IReadOnlyList<OptimiserProposalLine> proposal, CancellationToken token, Action<string>? progress = null)
      {
            (SbaInput After, List<SbaCheckPosition> positions, List<string> notes) = Apply(sba, input, proposal);
            BermudaSbaEngine engine = new();
            progress?.Invoke("Running the SBA module on today's assets");
            BermudaSbaResultPackage before = engine.Calculate(sba, cancellationToken: token);
            progress?.Invoke("Running the SBA module on the proposal");
            BermudaSbaResultPackage after = engine.Calculate(After, cancellationToken: token);
            List<SbaCheckRow> Rows =
            [
                  new("SBA required assets (all scenarios)", "All pools", before.ReportingCurrency, before.SbaRequiredAssets, after.SbaRequiredAssets, "Each pool's worst scenario, in the reporting currency."),
                  new("Base scenario required assets", "All pools", before.ReportingCurrency, before.BaseRequiredAssets, after.BaseRequiredAssets, "The base scenario alone.")
            ];
            // Pools from either run are merged ignoring case, so a pool present in only one run
            // still gets rows, with the other side null.
            foreach (string pool in before.Pools.Select((p) => p.Pool).Union(after.Pools.Select((p) => p.Pool), StringComparer.OrdinalIgnoreCase))
            {
                  SbaPoolResult? pb = before.Pools.FirstOrDefault((p) => p.Pool.Equals(pool, StringComparison.OrdinalIgnoreCase));
                  SbaPoolResult? pa = after.Pools.FirstOrDefault((p) => p.Pool.Equals(pool, StringComparison.OrdinalIgnoreCase));
                  string currency = (pb ?? pa)?.Currency ?? "";
                  Rows.Add(new("Required assets, worst scenario", pool, currency, pb?.WorstRequiredAssets, pa?.WorstRequiredAssets, $"Binding scenario {pb?.BindingScenario ?? "n/a"} → {pa?.BindingScenario ?? "n/a"}; status {pb?.Status ?? "n/a"} → {pa?.Status ?? "n/a"}."));
                  Rows.Add(new("Required assets, base scenario", pool, currency, pb?.BaseRequiredAssets, pa?.BaseRequiredAssets, ""));
                  // Sums MarketValue of the original and the changed input per pool, without FX
                  // conversion.
                  Rows.Add(new("Market value of the pool's assets", pool, currency, sba.Assets.Where((x) => x.Pool.Equals(pool, StringComparison.OrdinalIgnoreCase)).Sum((x) => x.MarketValue), After.Assets.Where((x) => x.Pool.Equals(pool, StringComparison.OrdinalIgnoreCase)).Sum((x) => x.MarketValue), "Local currencies added as entered (see the positions)."));
            }
            // Checks only the pools of the after run.
            if (after.Pools.Any((p) => p.Status != "Converged"))
            {
                  notes.Add("A pool did not converge in every scenario after the proposal (status Failed); its required assets are not reported as zero. See the SBA module's scenario results.");
            }
            return new() { Before = before, After = after, Rows = Rows, Positions = positions, Notes = notes };
      }
      /// <summary>
      /// Culture for the N0 amounts in the notes, so the separators do not depend on the machine's
      /// culture.
      /// </summary>
      private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
      /// <summary>Scales the asset's market value and every field of its cashflow schedule by the ratio.</summary>
      private static void Scale(SbaAsset asset, double ratio)
      {
            asset.MarketValue *= ratio;
            foreach (SbaCashflow flow in asset.Cashflows)
            {
                  flow.Amount *= ratio;
                  flow.Interest *= ratio;
                  flow.Principal *= ratio;
                  flow.Prepayment *= ratio;
                  flow.CallRedemption *= ratio;
                  flow.Recovery *= ratio;
                  flow.Fees *= ratio;
                  flow.FloatingNotional *= ratio;
            }
      }
}
