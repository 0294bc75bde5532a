using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models
{
    /// <summary>
    /// How a securitisation waterfall is wired - the block of inputs the cashflow model, the roll-up and the
    /// pool projection share. A single live tranche is still just a structure: one investor, or one
    /// noteholder, or a pool held outright, is a waterfall with one row, and writing it down is what turns
    /// it into a securitisation.
    ///
    /// The vocabularies live here so the UI and the workings agree on the spelling, and so an old saved
    /// file (which predates these columns) reads back as the behaviour it had before - sequential
    /// allocation, collections fund the calls.
    /// </summary>
    public static class SecuritisationDealCatalog
    {
        public const string Sequential = "Sequential";
        public const string ProRata = "Pro rata";
        public const string ShiftingInterest = "Shifting interest";

        public const string FundedFromCollections = "Collections";
        public const string FundedByNoteholders = "Noteholders";

        /// <summary>
        /// The shifting-interest schedule used when none is written down: the full share for the first
        /// five years, then stepping down until nothing shifts from month 108.
        /// </summary>
        public const string DefaultShiftingInterestSchedule = "0:1;60:0.7;72:0.6;84:0.4;96:0.2;108:0";

        /// <summary>
        /// Who meets a capital call on a live revolving facility. Collections and holders each have a
        /// reasonable reading, and a vehicle's answer depends on where its liquidity sits, so this is an
        /// input rather than a constant.
        ///
        /// An empty or unrecognised value is read as the collections default: a facility whose call was not
        /// named is funded from collections, which is the behaviour before the box existed, never
        /// silently none.
        /// </summary>
        public static bool TryNormalizeCallFunding(string value, out string funding)
        {
            // Lower-casing and folding runs of spaces, underscores, hyphens and slashes into one
            // space lets "Delayed-Draw", "delayed_draw" and "delayed draw" all land on the same
            // key, so the switch below only has to list each spelling once.
            var key = System.Text.RegularExpressions.Regex
                .Replace((value ?? string.Empty).Trim().ToLowerInvariant(), @"[\s_\-/]+", " ");

            // The empty key maps to collections on purpose, so a blank value counts as recognised
            // and returns true; only a non-empty spelling outside both lists returns false.
            funding = key switch
            {
                "collections" or "collection" or "cash" or "liquidity facility" or "reserve" or ""
                    => FundedFromCollections,
                "noteholders" or "noteholder" or "holders" or "investors" or "note holders"
                    or "delayed draw" or "variable funding"
                    => FundedByNoteholders,
                _ => string.Empty
            };

            if (funding.Length > 0) return true;

            // On an unrecognised value the out parameter still carries the collections default, so
            // a caller that ignores the return value gets collections rather than an empty string.
            funding = FundedFromCollections;
            return false;
        }

        /// <summary>
        /// Returns true only for a recognised holder spelling: a null deal, a blank value and an
        /// unrecognised value all fall back to collections and return false.
        /// </summary>
        public static bool FundedByHolders(SecuritisationDealInput deal)
        {
            return deal is not null
                && TryNormalizeCallFunding(deal.CapitalCallFunding, out var funding)
                && funding == FundedByNoteholders;
        }

        public static bool TryNormalizeAllocation(string value, out string allocation)
        {
            // Uses the same folding as the call-funding vocabulary, so "Pro-rata", "pro_rata" and
            // "pro rata" all read as pro rata, while "prorata" has to be listed on its own because
            // there is no separator to fold.
            var key = System.Text.RegularExpressions.Regex
                .Replace((value ?? string.Empty).Trim().ToLowerInvariant(), @"[\s_\-/]+", " ");

            // "pari passu" is taken as pro rata and "senior sub" as shifting interest; the empty
            // key is sequential and returns true, as the older files without this column expect.
            allocation = key switch
            {
                "sequential" or "seq" or "sequential pay" or "" => Sequential,
                "pari passu" or "pro rata" or "prorata" or "pro rata pay" => ProRata,
                "senior sub" or "shifting" or "shifting interest" or "senior subordinate" => ShiftingInterest,
                _ => string.Empty
            };

            if (allocation.Length > 0) return true;

            // An unrecognised value leaves the out parameter set to sequential and returns false,
            // so the caller can reject the text while still holding a usable allocation.
            allocation = Sequential;
            return false;
        }

        public static string AllocationOf(SecuritisationDealInput deal)
        {
            // Null and unrecognised values both read as sequential; because blank is recognised,
            // it also comes out as sequential, by the same route.
            return deal is null || !TryNormalizeAllocation(deal.PrincipalAllocation, out var allocation)
                ? Sequential
                : allocation;
        }

        public static readonly string[] PrincipalAllocations = [Sequential, ProRata, ShiftingInterest];
        public static readonly string[] CapitalCallFundings = [FundedFromCollections, FundedByNoteholders];

        /// <summary>
        /// Parses a shifting-interest schedule - pairs of months and the share of each repayment that the
        /// subordinated classes may take. "0:1;60:0.7;72:0.6" reads: from month 0 all of it, from month
        /// 60 seventy per cent, and so on. A blank schedule is the standard one, so a structure that
        /// allocates on a shifting basis but writes nothing down is not a null model.
        /// </summary>
        public static bool TryParseSchedule(
            string text,
            out IReadOnlyList<(int Month, double Shift)> schedule,
            out string error)
        {
            // A blank or whitespace schedule parses the default text, so a blank never reports "no
            // month:shift pairs"; only text made up of separators and nothing else reaches that
            // error.
            var input = string.IsNullOrWhiteSpace(text) ? DefaultShiftingInterestSchedule : text.Trim();
            var points = new List<(int Month, double Shift)>();
            // The out list is assigned before parsing starts, so on a false return the caller
            // still gets the points read before the bad entry, never null.
            schedule = points;
            error = string.Empty;

            // Both semicolons and commas separate pairs, and empty entries are dropped, so
            // "0:1;;60:0.7," parses as two points.
            foreach (var raw in input.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var part = raw.Split(':', StringSplitOptions.TrimEntries);
                if (part.Length != 2
                    || !int.TryParse(part[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var month)
                    || month < 0)
                {
                    error = $"'{raw}' is not a month:shift pair";
                    return false;
                }

                // A trailing percent sign divides by 100, so "70%" and "0.7" give the same shift.
                // The bounds check after that runs on the divided value, so "150%" is rejected the
                // same way 1.5 is.
                var percent = part[1].EndsWith('%');
                if (!double.TryParse(percent ? part[1][..^1] : part[1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var shift))
                {
                    error = $"'{raw}' has no number after the colon";
                    return false;
                }

                if (percent)
                {
                    shift /= 100;
                }

                // The shift is a share and has to sit within 0 to 1 inclusive; a NaN from the text
                // "NaN" fails both comparisons and is let through.
                if (shift is < 0 or > 1)
                {
                    error = $"the shift in '{raw}' is outside 0 to 1";
                    return false;
                }

                // Months have to be strictly increasing: a repeated month is rejected. ShiftAt
                // depends on this ordering so that it can stop at the first point beyond the age.
                if (points.Count > 0 && month <= points[^1].Month)
                {
                    error = "the months are not in ascending order";
                    return false;
                }

                points.Add((month, shift));
            }

            if (points.Count == 0)
            {
                error = "no month:shift pairs";
                return false;
            }

            return true;
        }

        public static IReadOnlyList<(int Month, double Shift)> ScheduleOrDefault(string text)
        {
            // Any parse error, and not only a blank, falls back to the standard schedule silently,
            // so a typo in the schedule runs the default without a warning.
            return TryParseSchedule(text, out var schedule, out _) ? schedule : StandardSchedule;
        }

        /// <summary>
        /// Holds the same points as DefaultShiftingInterestSchedule. If one is changed, the other
        /// has to be changed too, or a blank schedule and a bad one will disagree.
        /// </summary>
        private static readonly IReadOnlyList<(int Month, double Shift)> StandardSchedule =
        [
            (0, 1), (60, 0.7), (72, 0.6), (84, 0.4), (96, 0.2), (108, 0)
        ];

        /// <summary>
        /// The shift in force at a given age: the last schedule point that has been reached, or the full
        /// share before the first one.
        /// </summary>
        public static double ShiftAt(IReadOnlyList<(int Month, double Shift)> schedule, int monthsSinceClosing)
        {
            // Before the first point, or with an empty schedule, the full share applies. For the
            // default schedule, month 65 gives 0.7, month 72 gives 0.6 and month 200 gives 0.
            var shift = 1.0;

            foreach (var (month, point) in schedule)
            {
                // Stopping at the first point beyond the age relies on the months being ascending,
                // as TryParseSchedule enforces.
                if (month > monthsSinceClosing)
                {
                    break;
                }

                shift = point;
            }

            return shift;
        }
    }

    public sealed record PrepaymentProtectionPeriod(PrepaymentProtectionKind Kind, int Months, double Rate);

    /// <summary>
    /// The call-protection periods a loan tape carries, written as a string rather than as columns,
    /// the way an offering document reads: "L(24), D(93), YM1(92), 5%(12), O(3)". A blank string
    /// means no protection is written down.
    /// </summary>
    public static class PrepaymentProtection
    {
        /// <summary>
        /// Longer alternatives come before their prefixes (DorYM and D/YM before YM and D, DEF
        /// before D, LO before L, OPEN before O), so "DEF(12)" is read as a whole token and not as
        /// a D followed by stray text. A bare number, optionally with a percent sign, is a points
        /// penalty.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Token = new(
            @"(?<code>DorYM\d*(?:\.\d+)?%?|D/YM\d*(?:\.\d+)?%?|YM\d*(?:\.\d+)?%?|DEF|LO|L|D|OPEN|O|\d+(?:\.\d+)?%?)"
            + @"\s*\(\s*(?<n>\d+)\s*\)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // Separators only - a token the Token regex did not take falls through to the match error,
        // rather than vanishing as whitespace.
        private static readonly System.Text.RegularExpressions.Regex Separators = new(
            @"^[\s,;+\-]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public static bool IsBlank(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Parses to an empty list when the text is blank - "no protection" is a real answer, and the
        /// caller is checking whether there is one. A string that cannot be read is an error: guessing
        /// at a protection string is how a payoff speed ends up wrong without anybody noticing.
        /// </summary>
        public static bool TryParse(
            string text, out IReadOnlyList<PrepaymentProtectionPeriod> periods, out string error)
        {
            // The out list is assigned first, so a caller sees an empty list on blank text and the
            // partial list read so far on failure.
            var result = new List<PrepaymentProtectionPeriod>();
            periods = result;
            error = string.Empty;

            if (IsBlank(text))
            {
                return true;
            }

            var source = text.Trim();
            var cursor = 0;

            foreach (System.Text.RegularExpressions.Match match in Token.Matches(source))
            {
                // Text between the last match and this one that is more than separators is
                // reported as the error, so "L(24), X(5), O(3)" fails on "X(5)" instead of
                // dropping it.
                if (!Separators.IsMatch(source[cursor..match.Index]))
                {
                    error = $"'{source[cursor..match.Index].Trim()}' is not a period such as L(24), D(93), YM1(92), 5%(12) or O(3)";
                    return false;
                }

                cursor = match.Index + match.Length;

                // The group accepts digits only, so no sign can appear. A zero months value is
                // caught just below, but a digit run too large for an int would make int.Parse
                // throw rather than return false.
                var months = int.Parse(match.Groups["n"].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (months <= 0)
                {
                    error = $"'{match.Value}' has no months";
                    return false;
                }

                // Upper-casing is what lets the ordinal StartsWith tests below match "DorYM" and
                // "dorym" the same way.
                var code = match.Groups["code"].Value.ToUpperInvariant();

                PrepaymentProtectionPeriod period;
                // Any DorYM or D/YM code is filed as defeasance, and any number attached to it is
                // dropped: the period keeps rate 0.
                if (code is "L" or "LO")
                {
                    period = new PrepaymentProtectionPeriod(PrepaymentProtectionKind.Lockout, months, 0);
                }
                else if (code is "D" or "DEF" || code.StartsWith("DORYM", StringComparison.Ordinal)
                    || code.StartsWith("D/YM", StringComparison.Ordinal))
                {
                    period = new PrepaymentProtectionPeriod(PrepaymentProtectionKind.Defeasance, months, 0);
                }
                else if (code.StartsWith("YM", StringComparison.Ordinal))
                {
                    // "YM1" gives a minimum of 0.01 and a bare "YM" gives 0. The regex only allows
                    // digits, a dot and an optional percent sign here, so Parse gets a number.
                    var rate = code[2..].TrimEnd('%');
                    var minimum = rate.Length == 0
                        ? 0d
                        : double.Parse(rate, System.Globalization.CultureInfo.InvariantCulture) / 100;
                    if (minimum > 1)
                    {
                        error = $"the minimum premium of '{match.Value}' is above 100%";
                        return false;
                    }

                    period = new PrepaymentProtectionPeriod(PrepaymentProtectionKind.YieldMaintenance, months, minimum);
                }
                else if (code is "O" or "OPEN")
                {
                    period = new PrepaymentProtectionPeriod(PrepaymentProtectionKind.Open, months, 0);
                }
                else
                {
                    // Anything that reaches this branch is the bare-number alternative of the
                    // regex, for example "5%" becomes rate 0.05 and "0.5" becomes 0.005.
                    var step = double.Parse(code.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture);
                    // A percentage is written as 5, not 0.05: a premium above 100% is rejected.
                    if (step / 100 > 1)
                    {
                        error = $"the premium of '{match.Value}' is above 100%";
                        return false;
                    }

                    period = new PrepaymentProtectionPeriod(PrepaymentProtectionKind.Points, months, step / 100);
                }

                result.Add(period);
            }

            // Trailing text after the last period is checked the same way the gaps between matches
            // are, so "L(24) junk" fails.
            if (!Separators.IsMatch(source[cursor..]))
            {
                error = $"'{source[cursor..].Trim()}' is not a period such as L(24), D(93), YM1(92), 5%(12) or O(3)";
                return false;
            }

            // Non-blank text made only of separators, such as ", ;", ends up here, because blank
            // text already returned true above.
            if (result.Count == 0)
            {
                error = "no periods";
                return false;
            }

            // Periods adding up past 600 months are not a protection schedule that can be read.
            if (result.Sum(x => x.Months) > 600)
            {
                error = "the periods add up to more than 600 months";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The period a loan is sat in, and how many of its months are left there. Past the last
        /// period there is none, and the answer is (null, 0).
        /// </summary>
        public static (PrepaymentProtectionPeriod? Period, int MonthsLeft) At(
            IReadOnlyList<PrepaymentProtectionPeriod> periods, int loanAgeMonths)
        {
            // Periods are laid end to end from age 0. With L(24) then D(93), age 0 to 24 is the
            // lockout, so age 24 returns the lockout with 0 months left, and age 25 returns the
            // defeasance with 92 left.
            var elapsed = 0;

            foreach (var period in periods)
            {
                elapsed += period.Months;
                // The test is inclusive, so the month at which a period's total is reached still
                // counts as inside that period, with no months left. A negative age lands in the
                // first period with more months left than that period has.
                if (loanAgeMonths <= elapsed)
                {
                    return (period, elapsed - loanAgeMonths);
                }
            }

            return (null, 0);
        }

        public static string Describe(IReadOnlyList<PrepaymentProtectionPeriod> periods)
        {
            // Percentages print with at most two decimals in the invariant culture, so a rate of
            // 0.0125 shows as "1.25%". Any kind not listed, Open included, is described as open.
            return string.Join(", ", periods.Select(p => p.Kind switch
            {
                PrepaymentProtectionKind.Lockout => $"lockout {p.Months} months",
                PrepaymentProtectionKind.Defeasance => $"defeasance {p.Months} months",
                PrepaymentProtectionKind.YieldMaintenance => p.Rate > 0
                    ? $"yield maintenance (minimum {(p.Rate * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%) {p.Months} months"
                    : $"yield maintenance {p.Months} months",
                PrepaymentProtectionKind.Points => $"{(p.Rate * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% penalty {p.Months} months",
                _ => $"open {p.Months} months"
            }));
        }
    }

    /// <summary>
    /// The pool input a securitisation model runs on: loan level state in aggregate form, plus
    /// credit and fee parameters.
    /// </summary>
    public sealed class SecuritisationPoolInput : MimeNo.Infrastructure.ObservableObject
    {
        private string _structureId = "SEC001";
        private string _bucketId = "POOL01";
        private string _name = "Collateral bucket";
        private string _subCategory = "RMBS";
        private string _currency = "GBP";
        private double _currentBalance = 100;
        private string _rateType = "Fixed";
        private double _couponRate = 0.045;
        private double _floatingMargin = 0.02;
        private int _remainingTermMonths = 240;
        private string _amortisationType = "Mortgage-style";
        private int _interestOnlyMonths = 0;
        private double _annualCpr = 0.08;
        private double _prepaymentRateSensitivity = 30;
        private double _annualDefaultRate = 0.01;
        private double _recoveryRate = 0.7;
        private int _recoveryLagMonths = 12;
        private double _servicingFeeRate = 0.003;
        private string _prepaymentRamp = "Constant CPR";
        private double _distributionRate;
        private double _navGrowthRate;
        private double _unfundedCommitment;
        private double _capitalCallRate;
        private int _seasoningMonths;
        private string _prepaymentProvisions = string.Empty;
        private string _notes = string.Empty;

        /// <summary>
        /// The identifiers are trimmed, and null is stored as empty, presumably so that pool and
        /// tranche rows with the same structure id are compared on the trimmed text.
        /// </summary>
        public string StructureId { get => _structureId; set => SetProperty(ref _structureId, (value ?? string.Empty).Trim()); }

        public string BucketId { get => _bucketId; set => SetProperty(ref _bucketId, (value ?? string.Empty).Trim()); }

        public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }

        public string SubCategory
        {
            get => _subCategory;
            // A blank value reads as "Other ABS" rather than as the "RMBS" the field starts with;
            // any other value goes through the shared catalogue normaliser.
            set => SetProperty(
                ref _subCategory,
                string.IsNullOrWhiteSpace(value) ? "Other ABS" : SecuritisationCatalog.NormalizeSubCategory(value));
        }

        public string Currency
        {
            get => _currency;
            // The currency code is held in upper case, and a blank value falls back to GBP.
            set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant());
        }

        public double CurrentBalance { get => _currentBalance; set => SetProperty(ref _currentBalance, value); }

        public string RateType { get => _rateType; set => SetProperty(ref _rateType, string.IsNullOrWhiteSpace(value) ? "Fixed" : value.Trim()); }

        public double CouponRate { get => _couponRate; set => SetProperty(ref _couponRate, value); }

        public double FloatingMargin { get => _floatingMargin; set => SetProperty(ref _floatingMargin, value); }

        public int RemainingTermMonths { get => _remainingTermMonths; set => SetProperty(ref _remainingTermMonths, value); }

        public string AmortisationType
        {
            get => _amortisationType;
            set => SetProperty(ref _amortisationType, string.IsNullOrWhiteSpace(value) ? "Mortgage-style" : value.Trim());
        }

        public int InterestOnlyMonths { get => _interestOnlyMonths; set => SetProperty(ref _interestOnlyMonths, value); }

        /// <summary>
        /// Constant annual prepayment rate.
        /// </summary>
        public double AnnualCpr { get => _annualCpr; set => SetProperty(ref _annualCpr, value); }

        /// <summary>
        /// How strongly the prepayment rate responds to the gap between the pricing rate and the rate below
        /// the collateral. Never negative; thirty by default.
        /// </summary>
        public double PrepaymentRateSensitivity
        {
            get => _prepaymentRateSensitivity;
            // A negative sensitivity is clamped to zero. Unlike the rate setters below, NaN is not
            // replaced with zero here; it passes through Math.Max.
            set => SetProperty(ref _prepaymentRateSensitivity, Math.Max(0, value));
        }

        public double AnnualDefaultRate { get => _annualDefaultRate; set => SetProperty(ref _annualDefaultRate, value); }

        public double RecoveryRate { get => _recoveryRate; set => SetProperty(ref _recoveryRate, value); }

        public int RecoveryLagMonths { get => _recoveryLagMonths; set => SetProperty(ref _recoveryLagMonths, value); }

        public double ServicingFeeRate { get => _servicingFeeRate; set => SetProperty(ref _servicingFeeRate, value); }

        /// <summary>
        /// The share of each month's pool receipts the outside holder takes, between nought and one;
        /// nought by default, and a value that is not a finite number reads as nought.
        /// </summary>
        public double DistributionRate
        {
            get => _distributionRate;
            // A NaN or an infinity is turned into 0 before clamping, because Math.Clamp would
            // otherwise let NaN through unchanged.
            set => SetProperty(ref _distributionRate, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1));
        }

        /// <summary>
        /// The monthly growth of the per-unit collateral value behind the vehicle, held between -99% and
        /// 500%; a value that is not a finite number reads as nought.
        /// </summary>
        public double NavGrowthRate { get => _navGrowthRate; set => SetProperty(ref _navGrowthRate, Math.Clamp(double.IsFinite(value) ? value : 0, -0.99, 5)); }

        /// <summary>
        /// The vehicle's subscription facility still undrawn against the bucket. Never negative.
        /// </summary>
        public double UnfundedCommitment { get => _unfundedCommitment; set => SetProperty(ref _unfundedCommitment, Math.Max(0, double.IsFinite(value) ? value : 0)); }

        /// <summary>
        /// The share of each month's pool receipts called down into the facility while it is drawn,
        /// between nought and one. Zero by default.
        /// </summary>
        public double CapitalCallRate { get => _capitalCallRate; set => SetProperty(ref _capitalCallRate, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1)); }

        public string PrepaymentRamp
        {
            get => _prepaymentRamp;
            set => SetProperty(ref _prepaymentRamp, string.IsNullOrWhiteSpace(value) ? "Constant CPR" : value.Trim());
        }
        /// <summary>
        /// Seasoning is floored at zero, so a negative age can never be stored.
        /// </summary>
        public int SeasoningMonths { get => _seasoningMonths; set => SetProperty(ref _seasoningMonths, Math.Max(0, value)); }

        /// <summary>
        /// The start month's call protection in the string the loan tape carries: "L(24), D(93),
        /// YM1(92), 5%(12), O(3)" - a regime and the months it runs for, in order. L is a lockout,
        /// D a defeasance, YM a yield-maintenance premium with an optional minimum, O an open window
        /// at no penalty, and a bare 5%(12) a prepayment penalty. Empty means no written protection.
        /// </summary>
        public string PrepaymentProvisions { get => _prepaymentProvisions; set => SetProperty(ref _prepaymentProvisions, (value ?? string.Empty).Trim()); }

        public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
    }

    public sealed class SecuritisationTrancheInput : MimeNo.Infrastructure.ObservableObject
    {
        private string _structureId = "SEC001";
        private string _trancheId = "A";
        private string _name = "Class A";
        private int _seniority = 1;
        private double _currentBalance = 80;
        private string _rateType = "Floating";
        private double _couponRate = 0.04;
        private double _floatingMargin = 0.01;
        private int _paymentFrequency = 4;
        private int _interestPriority = 1;
        private int _principalPriority = 1;
        private int _lossPriority = 4;
        private bool _carryInterestShortfall = true;
        private bool _isResidual;
        private bool _isSenior = true;
        private bool _isSts;
        private bool _isResecuritisation;
        private bool _externalRatingAvailable = true;
        private int _cqs = 1;
        private double _ocTrigger;
        private double _icTrigger;
        private double _unfundedCommitment;
        private string _notes = string.Empty;

        public string StructureId { get => _structureId; set => SetProperty(ref _structureId, (value ?? string.Empty).Trim()); }

        public string TrancheId { get => _trancheId; set => SetProperty(ref _trancheId, (value ?? string.Empty).Trim()); }

        public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }

        public int Seniority { get => _seniority; set => SetProperty(ref _seniority, value); }

        public double CurrentBalance { get => _currentBalance; set => SetProperty(ref _currentBalance, value); }

        /// <summary>
        /// The tranche field starts as "Floating", but a blank value falls back to "Fixed", the
        /// same as on the pool.
        /// </summary>
        public string RateType { get => _rateType; set => SetProperty(ref _rateType, string.IsNullOrWhiteSpace(value) ? "Fixed" : value.Trim()); }

        public double CouponRate { get => _couponRate; set => SetProperty(ref _couponRate, value); }

        public double FloatingMargin { get => _floatingMargin; set => SetProperty(ref _floatingMargin, value); }

        public int PaymentFrequency { get => _paymentFrequency; set => SetProperty(ref _paymentFrequency, value); }

        public int InterestPriority { get => _interestPriority; set => SetProperty(ref _interestPriority, value); }

        public int PrincipalPriority { get => _principalPriority; set => SetProperty(ref _principalPriority, value); }

        public int LossPriority { get => _lossPriority; set => SetProperty(ref _lossPriority, value); }

        public bool CarryInterestShortfall { get => _carryInterestShortfall; set => SetProperty(ref _carryInterestShortfall, value); }

        public bool IsResidual { get => _isResidual; set => SetProperty(ref _isResidual, value); }

        public bool IsSenior { get => _isSenior; set => SetProperty(ref _isSenior, value); }

        public bool IsSts { get => _isSts; set => SetProperty(ref _isSts, value); }

        public bool IsResecuritisation { get => _isResecuritisation; set => SetProperty(ref _isResecuritisation, value); }

        public bool ExternalRatingAvailable { get => _externalRatingAvailable; set => SetProperty(ref _externalRatingAvailable, value); }

        public int Cqs { get => _cqs; set => SetProperty(ref _cqs, value); }

        /// <summary>
        /// Triggers are held at zero or above, with non-finite values read as zero.
        /// </summary>
        public double OcTrigger { get => _ocTrigger; set => SetProperty(ref _ocTrigger, Math.Max(0, double.IsFinite(value) ? value : 0)); }

        public double IcTrigger { get => _icTrigger; set => SetProperty(ref _icTrigger, Math.Max(0, double.IsFinite(value) ? value : 0)); }

        /// <summary>
        /// A note that has been issued but not yet fully subscribed. Never negative.
        /// </summary>
        public double UnfundedCommitment { get => _unfundedCommitment; set => SetProperty(ref _unfundedCommitment, Math.Max(0, double.IsFinite(value) ? value : 0)); }

        public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
    }

    /// <summary>
    /// One roll period of the pool projection trace: opening balance, interest, servicing fee,
    /// scheduled principal, prepayments, defaults, recoveries, unrecovered loss, the available
    /// interest and principal, the two cash reserves, closing balance, distributions, capital calls
    /// and the other per-period figures.
    /// </summary>
    public sealed class SecuritisationPoolProjectionRow
    {
        public int Period { get; set; }

        public DateTime PaymentDate { get; set; }

        public double OpeningBalance { get; set; }

        public double Interest { get; set; }

        public double ServicingFees { get; set; }

        public double ScheduledPrincipal { get; set; }

        public double Prepayments { get; set; }

        public double Defaults { get; set; }

        public double Recoveries { get; set; }

        public double UnrecoveredLoss { get; set; }

        public double AvailableInterest { get; set; }

        public double AvailablePrincipal { get; set; }

        public double InterestCashReserve { get; set; }

        public double PrincipalCashReserve { get; set; }

        public double ClosingBalance { get; set; }

        public double Distributions { get; set; }

        /// <summary>
        /// Capital calls paid from this period's receipts.
        /// </summary>
        public double CapitalCalls { get; set; }

        public double PrincipalDeficiency { get; set; }

        public double InterestDiverted { get; set; }

        public double PrepaymentPremiums { get; set; }

        public double DefeasedBalance { get; set; }

        public double CumulativeLoss { get; set; }

        /// <summary>
        /// The senior share of the total debt balance in force this period.
        /// </summary>
        public double SeniorPercentage { get; set; }

        /// <summary>
        /// The senior share the prepayment stream is allocated on.
        /// </summary>
        public double SeniorPrepaymentPercentage { get; set; }

        /// <summary>
        /// The share of the month's capital calls the holders subscribed to.
        /// </summary>
        public double CallsFundedByHolders { get; set; }

        /// <summary>
        /// Interest earned between payment dates on the account the month's receipts are held in.
        /// </summary>
        public double Reinvested { get; set; }

        /// <summary>
        /// Whether principal was pro-rated or sequential this period.
        /// </summary>
        public string PrincipalAllocation { get; set; } = string.Empty;
    }

    /// <summary>
    /// One roll period of a per-tranche waterfall trace - interest due, paid and short, principal paid,
    /// write-downs, the prepayment premium paid to that tranche and any debt drawn.
    /// </summary>
    public sealed class SecuritisationWaterfallRow
    {
        public int Period { get; set; }

        public DateTime PaymentDate { get; set; }

        public string TrancheId { get; set; } = string.Empty;

        public string TrancheName { get; set; } = string.Empty;

        public double OpeningBalance { get; set; }

        public double CouponRate { get; set; }

        public double ReferenceRate { get; set; }

        public double InterestDue { get; set; }

        public double InterestPaid { get; set; }

        public double InterestShortfall { get; set; }

        public double PrincipalPaid { get; set; }

        public double PrincipalWriteDown { get; set; }

        public double ClosingBalance { get; set; }

        public double PrepaymentPremiumPaid { get; set; }

        /// <summary>
        /// Debt drawn this period, kept separately rather than recorded as negative principal.
        /// </summary>
        public double Drawn { get; set; }

        /// <summary>
        /// A draw counts against the holder, so a period with only a draw of 10 shows a total
        /// cashflow of -10, while Drawn itself stays positive.
        /// </summary>
        public double TotalCashflow => InterestPaid + PrincipalPaid + PrepaymentPremiumPaid - Drawn;
    }
}
