using MimeNo.Engine.Naic;
using MimeNo.Models;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MimeNo.Engine;

/// <summary>
/// Shared deterministic asset-liability projection.
/// </summary>
public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Aggregate book-value ledger for the insurer's statutory investments, sufficient to drive
    /// the Asset Valuation Reserve.
    ///
    /// Each fixed-income asset's book value is seeded once from its opening Schedule D statutory
    /// carrying value (or its initial value hint) and then capitalised at the contractual internal
    /// rate of return that reproduces it. Sales realise proceeds against carrying value into
    /// interest gains; allowances and defaults become credit losses.
    /// </summary>
    internal sealed partial class StatutoryReserveLedger
    {
        public StatutoryReserveLedger(NaicLineItemProjection naic, ProjectionCurveSurface surface)
        {
            _naic = naic;
            _surface = surface;
            _date = surface.ValuationDate;
        }

        /// <summary>
        /// Time of day is dropped so defaults recorded during a step are read at the step's date.
        /// </summary>
        public void At(DateTime date) => _date = date.Date;

        /// <summary>
        /// Carrying value at an arbitrary date, on the statutory basis. Fixed income is capitalised
        /// at one internal rate of return fixed at first call. Undefined where there is no book
        /// basis - not fixed income, no cashflow schedule, or a policyholder-linked pool - or where
        /// no finite yield reproduces the opening value.
        /// </summary>
        public double? BookValue(ProjectedAssetPosition position, DateTime asOf)
        {
            if (!HasBookBasis(position)) return null;
            EnsureBookYield(position);
            var bookYield = position.StatutoryBookYield;
            // A negative scale counts as zero, so short or emptied positions carry no book value.
            return bookYield is { } value && double.IsFinite(value)
                ? Math.Max(0, position.Scale) * BookValuePerScale(position, asOf, value)
                : (double?)null;
        }

        /// <summary>
        /// A sale realises the book-value difference: proceeds against the carrying value, both
        /// scaled by the share sold and read at the sale date. The difference goes to interest gains.
        /// </summary>
        public void RecordSale(ProjectedAssetPosition position, double fraction, double marketValueSold, DateTime date)
        {
            if (!HasBookBasis(position) || fraction <= 0 || !double.IsFinite(marketValueSold)) return;
            var book = BookValue(position, date);
            if (book is not { } carrying) return;
            // The fraction is clamped so an oversized sale never realises more than the whole
            // carrying value.
            var share = Math.Clamp(fraction, 0, 1) * carrying;
            // A sale below the carrying share produces a negative interest gain.
            _interestGains += marketValueSold - share;
            _soldValue += Math.Max(0, marketValueSold);
            // Proceeds weight each sale's remaining life, giving TakeStep a value-weighted average
            // life.
            _soldLifeWeighted += Math.Max(0, marketValueSold) * position.RemainingMaturityYears(date);
        }

        /// <summary>
        /// A loss recognised while still held becomes credit loss: the allowed share of the carrying
        /// value, or the market value lost where there is no book value.
        /// </summary>
        public void RecordAllowance(ProjectedAssetPosition position, double fraction, double marketValueLost, DateTime date)
        {
            // Linked assets have no book/market distinction.
            if (ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool) || fraction <= 0) return;
            var book = BookValue(position, date);
            _creditLosses += book is { } carrying
                ? Math.Clamp(fraction, 0, 1) * carrying
                : Math.Max(0, marketValueLost);
        }

        /// <summary>
        /// A default becomes credit loss, net of the recovery cash. For fixed income the defaulted
        /// share is read from the book value of the remaining position; otherwise the defaulted
        /// exposure is taken as it stands.
        /// </summary>
        public void RecordDefault(ProjectionMarketScenarioEngine.DefaultEvent defaulted)
        {
            if (defaulted.Position is not ProjectedAssetPosition position) return;
            if (ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool)) return;
            var fraction = Math.Clamp(defaulted.DefaultedFraction, 0, 1);
            // The defaulted event carries the position after the default, so the remaining book
            // value is grossed up: with 20% defaulted and 800 remaining, the loss is 800 * 0.2 /
            // 0.8 = 200. Near-total defaults would divide by almost zero, so they fall back to the
            // stated exposure.
            var loss = defaulted.IsFixedIncome && fraction < 0.999999999999 && BookValue(position, _date) is { } carrying
                ? carrying * fraction / (1 - fraction)
                : defaulted.DefaultedExposure;
            // Recovery cash offsets the loss; a recovery above the loss makes this step's credit
            // losses negative.
            _creditLosses += loss - defaulted.RecoveryCash;
        }

        /// <summary>
        /// Interest gains and credit losses since the last step, returned and cleared, together with
        /// the remaining life of the sold assets weighted by their proceeds.
        /// </summary>
        public (double InterestGains, double CreditLosses, double? RealizedLifeYears) TakeStep()
        {
            // Below a tiny total of sale proceeds the average life is reported as undefined
            // instead of dividing by near zero.
            var step = (_interestGains, _creditLosses,
                _soldValue > 1e-9 ? _soldLifeWeighted / _soldValue : (double?)null);
            _interestGains = 0;
            _creditLosses = 0;
            _soldValue = 0;
            _soldLifeWeighted = 0;
            return step;
        }

        private static bool HasBookBasis(ProjectedAssetPosition position)
            => position.IsFixedIncome && position.Cashflows.Count > 0 && !ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool);

        /// <summary>The contractual yield that reproduces the observed Schedule D value.</summary>
        private void EnsureBookYield(ProjectedAssetPosition position)
        {
            if (position.StatutoryBookYield is not null) return;
            var entry = position.EntryDate == default ? _surface.ValuationDate : position.EntryDate.Date;
            // Only positions held at the valuation date have a Schedule D opening value; later
            // purchases, and missing or non-positive openings, fall back to the value hint.
            var price = entry <= _surface.ValuationDate ? _naic.OpeningStatutoryValue(position.Id) is { } opening && opening > 0
                ? opening
                : position.InitialValueHint
                : position.InitialValueHint;
            // The yield is stored on the position, so it is solved once and reused for every later
            // date; clearing it forces a new solve.
            position.StatutoryBookYield = SolveBookYield(position, entry, price);
        }

        private double BookValuePerScale(ProjectedAssetPosition position, DateTime asOf, double bookYield)
        {
            var projectionYear = ProjectionScenarioEngine.ProjectionYear(_surface.ValuationDate, asOf);
            // No defaults or prepayment shocks on the book basis.
            var value = 0.0;
            foreach (var cashflow in position.Cashflows)
            {
                // Cashflows paid on or before asOf are already realised and have no book value
                // left.
                if (cashflow.PaymentDate <= asOf) continue;
                // A one-day floor keeps cashflows falling on the same day as asOf at a small
                // positive time.
                var t = Math.Max(1 / 365.25, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
                value += cashflow.LocalCashflow(_surface, position.Currency, projectionYear, asOf)
                    * position.Fx * ProjectionScenarioEngine.DiscountFactor(bookYield, t);
            }
            return value;
        }

        private double SolveBookYield(ProjectedAssetPosition position, DateTime entry, double price)
        {
            double Pv(double rate) => BookValuePerScale(position, entry, rate);
            if (!(price > 1e-9) || !double.IsFinite(price)) return double.NaN;
            // The search brackets yields from -50% to 100%; an opening value outside the present
            // values at those two rates yields no book yield.
            double lo = -0.5, hi = 1.0, plo = Pv(lo) - price, phi = Pv(hi) - price;
            // A bracket whose ends share a sign holds no guaranteed root, so the yield is left
            // undefined (NaN) rather than extrapolated.
            if (!double.IsFinite(plo) || !double.IsFinite(phi) || plo * phi > 0) return double.NaN;
            // Bisection over 80 halvings of the 1.5-wide bracket narrows it to far below any
            // meaningful rate difference; the loop usually exits early on the price tolerance.
            for (var i = 0; i < 80; i++)
            {
                var mid = 0.5 * (lo + hi);
                var value = Pv(mid) - price;
                if (Math.Abs(value) <= 1e-10 * Math.Max(1, price)) return mid;
                // Only the low side's residual is carried forward; a sign change against it means
                // the root lies in the lower half.
                if (plo * value <= 0) hi = mid; else { lo = mid; plo = value; }
            }
            return 0.5 * (lo + hi);
        }
    }
}
