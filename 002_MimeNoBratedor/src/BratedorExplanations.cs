/*
 * Supplies the plain-language text shown beside the rendered workbook: fixed help strings for the
 * main choices, and lookups that turn a method id, a setting key, a setting value, a column name,
 * a chart view, a table name or a worksheet name into an explanation. Method and MethodExplanation
 * combine the method list held by RunOptions with the local MethodNotes, and the local note wins
 * when both exist. Choice sends four setting keys to their lists of per-value explanations. Column
 * builds its text from tests on the column name rather than from a table. The dictionary lookups
 * use TryGetValue and return an empty string for an unknown key. All data is assigned once, while
 * the static type is initialised, so the methods need no call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace MimeNo.Bratedor;

/// <summary>Plain-language definitions for the rendered workbook.</summary>
public static class BratedorExplanations
{
    /// <summary>
    /// These help texts are public const strings, so the compiler copies their values into each
    /// assembly that reads them, and a changed wording reaches another assembly only when that
    /// assembly is rebuilt. The surplus wording here measures from the initial surplus and divides
    /// by the initial liability value. The surplus budgets in SettingNotes and the surplus drawdown
    /// objective in Objectives use that same denominator, never a possibly negative initial
    /// surplus.
    /// </summary>
    public const string PerspectiveHelp="Asset only measures gains and losses on the assets alone. Surplus / ALM measures them on assets less liabilities, from the initial surplus and relative to the initial liability value — what matters when the assets back obligations.";
    /// <summary>
    /// Names four risk measures: volatility, horizon loss CVaR, path-max drawdown CVaR and
    /// checkpoint peak-deficit CVaR. Each one has a matching branch in Column and an objective in
    /// Objectives, so the four descriptions are worded to agree across those places.
    /// </summary>
    public const string RiskMeasureHelp="Gain volatility counts all variation; Loss CVaR averages the worst losses at the horizon; Path-max drawdown CVaR averages the worst peak-to-trough falls along the path; Peak deficit CVaR averages the worst funding shortfalls at the checkpoints.";
    /// <summary>
    /// Worked case: with horizon_months = 120, a 1-in-200 loss read at the full horizon is a
    /// ten-year tail. Only a 12-month horizon gives the annual reading, which is why the
    /// risk_horizons_months note says 12 months is always reported.
    /// </summary>
    public const string HorizonHelp="Gain and risk are measured over this horizon from today. Only 12 months gives an annual reading; longer horizons are horizon statistics, not annualised.";
    /// <summary>
    /// The frequencies follow from the tail share, 1 − confidence. For 95% that is 1 − 0.95 = 0.05,
    /// one path in 20. For 99.5% it is 1 − 0.995 = 0.005, one in 200. With 6,000 equally weighted
    /// paths this leaves about 300 and 30 tail paths respectively, so the higher level rests on ten
    /// times fewer observations.
    /// </summary>
    public const string ConfidenceHelp="95% is a 1-in-20 horizon quantile; 99.5% is 1-in-200. Rare tails need many paths: check the tail support in VaR / CVaR profile and TailRisk.";
    /// <summary>
    /// Keeps the rule that the validation sample only re-measures allocations already frozen on
    /// training paths. The Frontier and EfficientFrontier texts below repeat this rule, so the
    /// three descriptions need to stay in agreement.
    /// </summary>
    public const string SampleHelp="Training shows the candidate set the searches produced and its envelope. Independent validation shows the same frozen allocations re-measured on fresh paths; it never selects the frontier.";
    /// <summary>
    /// Because each method scales its own objective, a risk preference of 2 under one method
    /// matches no particular level under another. The expected-utility method is steered by
    /// utility_gamma instead, where a value of 1 means log utility.
    /// </summary>
    public const string RiskPreferenceHelp="Risk preference scales the risk penalty of the selected method's objective: larger values usually choose safer allocations. Methods use different objective scales, so the same number is not comparable across methods. Expected utility uses utility_gamma instead.";

    /// <summary>
    /// Builds a two-part text: the method's label, an empty line, then the explanation. The
    /// explanation comes from MethodNotes when that dictionary has the id. Otherwise it comes from
    /// the third element of the matching RunOptions.Methods entry, and failing that it is a fixed
    /// unknown-method sentence. The label always comes from RunOptions.Methods, or is the id itself
    /// when the label is null.
    /// </summary>
    public static string Method(string id)
    {
        // Takes the first RunOptions.Methods entry whose first element equals id, compared as
        // ordinal strings, so a differently cased id finds no entry. The first element is
        // discarded because id already holds it; only the label and the explanation are kept.
        var (_,label,explanation)=RunOptions.Methods.FirstOrDefault(m=>m.Item1==id);
        // The two Environment.NewLine values leave one empty line between label and body, written
        // as \r\n on Windows and \n elsewhere. The conditional operator binds more loosely than
        // ??, so the else branch is explanation??"Unknown workbook method.". Worked case:
        // Method("hrp") gives the hrp label (or "hrp" when the label is null), an empty line, then
        // the hierarchical-risk-parity note from MethodNotes, whatever RunOptions holds as the
        // explanation.
        return (label??id)+Environment.NewLine+Environment.NewLine+(MethodNotes.TryGetValue(id,out var n)?n:explanation??"Unknown workbook method.");
    }
    /// <summary>
    /// Same precedence as Method, but returns only the body with no label line: MethodNotes first,
    /// then the RunOptions explanation, then the unknown-method sentence. So
    /// MethodExplanation("mpc") returns the model-predictive-control note, while an id known to
    /// neither source ends in the fixed sentence when the RunOptions lookup yields a null
    /// explanation.
    /// </summary>
    public static string MethodExplanation(string id)=>MethodNotes.TryGetValue(id,out var n)?n:RunOptions.Methods.FirstOrDefault(m=>m.Item1==id).Item3??"Unknown workbook method.";
    /// <summary>
    /// The switch expression picks a list only for objective_mode, uncertainty_mode, forecast_mode
    /// and scenario_generator; any other key gives null, and the ?. chain carries that null through
    /// to the final ?? "". Within a list the first entry whose Id equals value wins, compared as
    /// ordinal strings. So Choice("objective_mode","asset_cvar") returns the asset-only text, while
    /// Choice("objective_mode","Asset_CVaR") and Choice("run_mode","single") both return an empty
    /// string.
    /// </summary>
    public static string Choice(string setting,string value)=>(setting switch
    {
        "objective_mode"=>Objectives,
        "uncertainty_mode"=>UncertaintyModes,
        "forecast_mode"=>ForecastModes,
        "scenario_generator"=>ScenarioGenerators,
        _=>null,
    })?.FirstOrDefault(c=>c.Id==value)?.Explanation??"";

    /// <summary>
    /// Returns the general note for a settings key, or an empty string when the key has none. The
    /// lookup is case-sensitive because SettingNotes uses the ordinal comparer, so
    /// Setting("bl_tau") finds text and Setting("BL_TAU") does not. The meaning of a particular
    /// chosen value comes from Choice instead.
    /// </summary>
    public static string Setting(string key)=>SettingNotes.TryGetValue(key,out var note)?note:"";

    /// <summary>
    /// A chain of conditional tests in which the first match wins, so the order settles overlaps.
    /// "peak_deficit_cvar" gets the peak-deficit text because that test comes before the cvar one.
    /// "drawdown_cvar" gets the CVaR text, not the drawdown text. "effective_tail_paths" meets the
    /// Kish ESS test before the tail-support test is reached. "training_violation" lacks
    /// "constraints", so it falls through to the violation text. The Contains tests ignore case,
    /// while StartsWith("var_") and the equality tests are case-sensitive. "Funded share" therefore
    /// needs its own equality test, since the underscore test misses it. A name that matches
    /// nothing yields an empty string.
    /// </summary>
    public static string Column(string name)=>
        name is "min_weight" or "Lower bound"?"Lower bound (lb): minimum permitted target NAV weight. 5% is entered as 0.05. Negative cash requires leverage to be enabled."
        :name is "max_weight" or "Upper bound"?"Upper bound (ub): maximum permitted target NAV weight. Bounds apply to allocation targets; drifted holdings may differ between rebalances."
        :name is "Target NAV" or "weight" or "nav_weight"?"Signed target weight as a share of net asset value. Weights sum to 100%; negative cash is borrowing."
        :name is "Active weight" or "active_weight"?"Target weight minus reference weight."
        :name.Contains("peak_deficit",StringComparison.OrdinalIgnoreCase)||name=="mean_peak_checkpoint_deficit"?"Peak deficit: the largest funding shortfall (or loss of initial real wealth) at the checkpoint months, as a fraction of the initial liability value or capital. Its CVaR is the average of the worst (1 - confidence) share of paths."
        :name.Contains("cvar",StringComparison.OrdinalIgnoreCase)?"CVaR / expected shortfall: average loss in the worst tail beyond the chosen confidence (the worst 5% at 95%). Read RiskDefinitions for the loss basis, denominator and horizon. A sampling interval describes simulation noise only."
        :(name.Contains("var",StringComparison.OrdinalIgnoreCase)&&name.Contains("loss",StringComparison.OrdinalIgnoreCase))||name.StartsWith("var_",StringComparison.Ordinal)?"VaR: the loss quantile at the chosen confidence, rather than the average tail loss. 95% means a 1-in-20 horizon outcome; 99.5% means 1-in-200. It is not an annual frequency unless the horizon is 12 months."
        :name.Contains("drawdown",StringComparison.OrdinalIgnoreCase)?"Drawdown: the largest fall from a running peak (of real wealth, or of surplus divided by the initial liability value) along a path."
        :name.Contains("funding_success",StringComparison.OrdinalIgnoreCase)||name.StartsWith("funding_probability",StringComparison.Ordinal)?"Funding success: probability that assets cover the target funding ratio of liabilities plus arrears at the horizon. The interval is an approximate Wilson interval for simulation noise."
        :name.Contains("funding_ratio",StringComparison.OrdinalIgnoreCase)?"Funding ratio: assets divided by remaining liabilities plus arrears. Unavailable once every claim has been paid (the available probability mass is reported)."
        :name.Contains("surplus",StringComparison.OrdinalIgnoreCase)?"Surplus: asset value minus liability value. Real surplus is deflated to today's prices. Check the liability valuation basis."
        :name.Contains("funded_share",StringComparison.OrdinalIgnoreCase)||name=="Funded share"?"Positive funded share: positive NAV holdings divided by total positive holdings. Sums to 100%; borrowing is shown separately and signed NAV weights are unchanged."
        :name.Contains("reference",StringComparison.OrdinalIgnoreCase)||name=="Reference"?"Reference allocation: the workbook's comparison portfolio (reference_weight). Active weight is target weight minus reference weight."
        :name.Contains("krd",StringComparison.OrdinalIgnoreCase)?"KRD means key-rate duration: sensitivity to a yield change at one tenor. A gap compares asset and liability sensitivities on the liability value scale."
        :name.Contains("oas",StringComparison.OrdinalIgnoreCase)?"OAS means option-adjusted spread: a bond's yield spread after allowing for embedded options. Decimal annual rates in the workbook."
        :name.Contains("effective",StringComparison.OrdinalIgnoreCase)&&name.Contains("path",StringComparison.OrdinalIgnoreCase)?"Effective paths (Kish ESS = 1 / sum of squared probabilities): how many equally weighted paths the weighted sample is worth. Entropy pooling or KL reweighting reduces it."
        :name.Contains("tail_paths",StringComparison.OrdinalIgnoreCase)||name is "tail_support_paths" or "support_status"?"Tail support: how many observations (nominal and effective) stand behind a tail estimate. Thin support means the VaR or CVaR is noisy."
        :name.Contains("omega",StringComparison.OrdinalIgnoreCase)?"Omega ratio: probability-weighted gains above zero divided by losses below zero, over the horizon."
        :name.Contains("downside_deviation",StringComparison.OrdinalIgnoreCase)?"Downside deviation: the root mean square of gains below zero over the horizon; only losses count."
        :name=="mean_gain_to_downside"?"Mean gain divided by downside deviation over the horizon: a zero-target ratio, not an annualised Sharpe ratio."
        :name.Contains("standard_deviation",StringComparison.OrdinalIgnoreCase)?"Standard deviation of the horizon gain (volatility): the spread of outcomes, counting gains and losses alike."
        :name.Contains("payment_failure",StringComparison.OrdinalIgnoreCase)||name.Contains("missed_payments",StringComparison.OrdinalIgnoreCase)||name.Contains("arrears",StringComparison.OrdinalIgnoreCase)?"Payments the assets could not meet when due. Unpaid claims are kept as arrears until repaid; arrears count in the funding ratio."
        :name.Contains("buffer",StringComparison.OrdinalIgnoreCase)?"Cash buffer: cash needed to meet conditional payments over the next cash_buffer_months. A breach means cash fell short of it."
        :name.Contains("training",StringComparison.OrdinalIgnoreCase)&&name.Contains("constraints",StringComparison.OrdinalIgnoreCase)?"Training mandate check: PASS when the allocation meets every rule and budget on the training paths, within the constraint tolerance."
        :name.Contains("validation",StringComparison.OrdinalIgnoreCase)&&(name.Contains("constraints",StringComparison.OrdinalIgnoreCase)||name.Contains("mandate",StringComparison.OrdinalIgnoreCase))?"Independent validation check: PASS when the frozen allocation meets every budget on fresh paths in every economic model. Validation never selects an allocation."
        :name.Contains("violation",StringComparison.OrdinalIgnoreCase)?"The largest normalised breach of a mandate rule or budget (0 when every rule is met)."
        :name.Contains("slack",StringComparison.OrdinalIgnoreCase)?"Distance from the limit: positive slack is room left; negative slack is a breach."
        :name.Contains("kl",StringComparison.OrdinalIgnoreCase)||name=="dual_multiplier"?"KL robustness: the radius of the reweighting allowed, the least favourable reward and the effective paths of the adversarial weights."
        :name.Contains("utility",StringComparison.OrdinalIgnoreCase)?"CRRA utility of terminal residual real assets relative to initial assets; the floor probability shows how often wealth hit utility_floor."
        :name.Contains("objective",StringComparison.OrdinalIgnoreCase)?"The objective value being minimised (lower is better). Values are comparable only within the same objective, uncertainty layer and horizon."
        :name.Contains("turnover",StringComparison.OrdinalIgnoreCase)?"Traded amount relative to NAV at rebalancing, including the initial trade from the reference."
        :"";

    /// <summary>
    /// Looks a chart view up in ChartNotes and returns an empty string for any ChartView value that
    /// has no entry. Adding a value to the enum without a note therefore shows no text rather than
    /// failing.
    /// </summary>
    public static string Chart(ChartView view)=>ChartNotes.TryGetValue(view,out var n)?n:"";
    /// <summary>
    /// Case-sensitive lookup in TableNotes with the ordinal comparer: Table("TailRisk") returns the
    /// tail-risk description, while Table("tailrisk") or an unlisted table name returns an empty
    /// string.
    /// </summary>
    public static string Table(string name)=>TableNotes.TryGetValue(name,out var n)?n:"";

    /// <summary>
    /// Case-sensitive lookup in WorksheetNotes; a worksheet name spelled or cased differently from
    /// its key, such as "guide" for "Guide", returns an empty string.
    /// </summary>
    public static string Worksheet(string name)=>WorksheetNotes.TryGetValue(name,out var n)?n:"";

    /// <summary>
    /// Keyed by method id with the ordinal comparer. A note here replaces the RunOptions
    /// explanation in both Method and MethodExplanation, but never the label. The initialiser uses
    /// indexer assignments, so a key written twice silently keeps the later text instead of
    /// throwing. The keys are method ids, which differ from objective ids: the method is "utility"
    /// while the objective is "expected_utility". Only "goals" is both a method id here and an
    /// objective id in Objectives.
    /// </summary>
    static readonly Dictionary<string,string> MethodNotes=new(StringComparer.Ordinal)
    {
        ["static_policy_search"]="Tests fixed allocations through complete simulated investment and liability paths, scoring each with the workbook's objective (objective_mode) and robustness layer (uncertainty_mode), and keeps every configured mandate rule and risk budget. This is the most complete objective in the module: it sees costs, rebalancing, benefit payments, contributions, cash buffers, financing and every economic model. It is a multistart projected coordinate search that halves its step whenever a pass no longer improves the objective enough, until the step falls below min_search_step (converged) or max_iterations passes are spent. It finds a good allocation that may not be the best possible one; compare the search starts in Allocation review.",
        ["mean_variance"]="Balances expected return against variance (the spread of outcomes), after Markowitz (1952). The covariance of historical monthly returns is shrunk towards its diagonal (covariance_shrinkage) to steady the estimate, and a penalty discourages extreme moves away from the reference allocation (benchmark_regularization). It uses a transparent one-year buy-and-hold proxy, asset-only for asset_only studies and surplus-relative otherwise, solved exactly as a quadratic programme under the mandate's rules; the chosen allocation is then assessed through the full multi-year ledger. Its one-year objective value cannot be compared with a full-horizon objective.",
        ["mean_cvar"]="Balances expected outcome against CVaR (conditional value at risk, also called expected shortfall): the probability-weighted average loss in the worst tail, for example the worst 5% of outcomes (Rockafellar and Uryasev, 2000 and 2002). Unlike variance, CVaR looks only at bad outcomes and measures how bad the tail is on average. Here the method uses a one-year capital or funding-deficit proxy, solved exactly as the Rockafellar-Uryasev programme on the scenarios under the mandate's rules, then assesses the allocation through the complete investment and liability ledger.",
        ["utility"]="Scores long-term outcomes with CRRA (constant relative risk aversion) utility of terminal residual real assets relative to initial assets: U(x) = log(x) when utility_gamma is 1, otherwise (x^(1-gamma) - 1)/(1 - gamma). A larger utility_gamma dislikes uncertain wealth more; utility_floor caps the penalty for very low wealth and the probability of reaching the floor is reported. Utility measures assets left after paying claims, not the benefit of the payments themselves, so with liabilities running off dated goals or surplus objectives may be more appropriate.",
        ["goals"]="Maximises a weighted average of the probabilities of meeting dated targets from the Goals worksheet: a funding ratio, real assets or real surplus at a given month. It requires Goals rows. A high average score does not guarantee every goal: GoalResults shows each goal's achievement probability. The selected downside, reference, liquidity and unpaid-payment penalties still apply.",
        ["parameter_robust"]="Allows for the expected-return estimates being wrong: a first-order ellipsoidal penalty, sized by each asset's forecast_error_annual, their declared correlation and parameter_radius, is added to a surplus-CVaR objective. It favours allocations whose result does not depend heavily on uncertain return forecasts. It is an additive approximation, not an exact adversarial re-run of the nonlinear ledger, and it protects against mean errors only.",
        ["kl_dro"]="DRO means distributionally robust optimisation. Instead of trusting the scenario probabilities exactly, the expected reward is evaluated under the least favourable reweighting of the scenarios whose KL (Kullback-Leibler) divergence from the stated probabilities is at most kl_radius. Only the expected reward is made robust: CVaR and the other risk budgets still use the stated probabilities, and outcomes that never appear in the scenarios cannot be protected against. DRODiagnostics reports the dual multiplier, the adversarial KL and the effective paths.",
        ["risk_parity"]="Equal risk contribution (ERC; Maillard, Roncalli and Teïletche, 2010): seeks weights such that each non-cash asset contributes the same share of portfolio variance, rather than holding equal amounts of money. It uses the shrunk historical covariance and no return forecasts. A cash sleeve (benchmark_cash_weight) is added and the result is projected into the mandate, which can prevent exact equality; RiskContributions shows the residual.",
        ["hrp"]="HRP means hierarchical risk parity (López de Prado, 2016). Assets are clustered by how they move together (single-linkage on correlation distances), ordered by cluster, and risk is split recursively between clusters by inverse variance. It avoids inverting the covariance matrix and relies less on return forecasts. Projection into the mandate can change the unconstrained mix.",
        ["minimum_variance"]="Seeks the smallest portfolio variance using the shrunk historical covariance, ignoring expected returns, solved exactly as a quadratic programme under the mandate's rules. It can concentrate in low-volatility assets and does not seek return. The full simulation ledger assesses the result afterwards, including liabilities and every budget.",
        ["maximum_diversification"]="Seeks the highest diversification ratio: the weighted average of the assets' standalone volatilities divided by the portfolio's volatility (Choueifaty and Coignard, 2008). It favours assets that diversify each other and may concentrate in a few of them. It uses historical covariance and is solved exactly (as a quadratic programme after a change of variables) under the mandate's rules; the full ledger assesses the result.",
        ["lifecycle"]="Chooses a schedule of dated target allocations, one per Glidepath stage. Each stage can have its own objective, risk multiplier, weight, minimum expected gain, maximum loss CVaR and target funding ratio. The schedule is committed in advance: it changes with the date, not with market outcomes. It requires lifecycle_enabled=1 and Glidepath rows starting at month 0, and it is found by alternating local searches.",
        ["multistage"]="Chooses a feedback rule that reacts, at each rebalance date, to information available then: funding level, recent performance and the economic state. The rule switches between three actions built in training: defensive (cash-heavy), reference (a feasible static candidate) and growth. Rules come from a finite pool of 48 funding-band and momentum rules (adaptive_search_candidates are tried). It is nonanticipative (it cannot see the future) but it is a restricted search, not a full scenario-tree stochastic programme.",
        ["mpc"]="MPC means model predictive control (compare Nystrup et al., 2019). At each rebalance date it simulates short conditional future paths (mpc_lookahead_months, mpc_rollouts) from the current state, scores the three actions on them and takes the best, then repeats at the next date. It responds to conditions but can be substantially slower than static methods, and its short rollout objective is a heuristic; the full-horizon validation assesses the resulting policy.",
        ["rl"]="RL means reinforcement learning. This experimental method trains a tabular Q-learning rule (144 discrete states: time, funding, momentum and rate buckets) over the same three projected actions, using a shaped surplus reward, and freezes it before validation. It uses no deep network; compare it with simple benchmarks after costs (Kruthof and Müller, 2025).",
    };

    /// <summary>
    /// Each entry is built from an id, a short title and an explanation. Choice matches only the Id
    /// and returns only Explanation, and the title argument is read nowhere in this class. The
    /// get-only property is set once from a collection expression, so callers cannot replace the
    /// list. The "goals" id also appears in MethodNotes: Choice("objective_mode","goals") returns
    /// the short text below, and Method("goals") returns the longer method note.
    /// </summary>
    public static IReadOnlyList<BratedorChoiceExplanation> Objectives{get;}=
    [
        new("surplus_cvar","Real surplus versus peak deficit CVaR","The original pension objective. Reward is expected terminal real surplus (assets less liabilities and arrears, divided by the initial liability value); the risk penalty is the CVaR of the largest funding deficit seen at the checkpoint months (checkpoints_months). It rewards growth while penalising how deep the worst shortfalls get along the way."),
        new("terminal_surplus_cvar","Surplus gain versus surplus loss CVaR","Reward is the mean surplus economic gain over the horizon, measured from the initial surplus (initial assets less the initial liability value) in every economic model; the penalty is the CVaR of the surplus loss at the horizon. Unlike surplus_cvar it looks at the end of the horizon rather than at the worst checkpoint."),
        new("asset_cvar","Asset gain versus asset loss CVaR","An asset-only view: reward is the mean economic gain on the assets (cash-flow adjusted, real), the penalty is the CVaR of that gain's losses at the horizon. Liabilities still drive payments and budgets but not the objective."),
        new("asset_variance","Asset gain versus gain variance","Mean asset gain less risk aversion times the variance of the gain: the classic mean-variance trade-off, evaluated through the complete multi-year ledger rather than a one-year proxy."),
        new("surplus_variance","Surplus gain versus gain variance","Mean surplus gain less risk aversion times its variance: mean-variance applied to surplus (assets relative to liabilities), the usual asset-liability formulation."),
        new("asset_max_drawdown_cvar","Asset gain versus drawdown CVaR","Reward is the mean asset gain; the penalty is the CVaR of each path's largest drawdown (the largest fall from a running peak of real wealth). It targets the depth of the worst peak-to-trough falls. This is not the classical pooled conditional drawdown at risk (CDaR)."),
        new("surplus_max_drawdown_cvar","Surplus gain versus surplus drawdown CVaR","As asset_max_drawdown_cvar, for surplus: the penalty is the CVaR of each path's largest fall in surplus from its running peak, divided by the initial liability value (never by a possibly negative initial surplus)."),
        new("expected_utility","Expected CRRA utility","Maximises expected constant-relative-risk-aversion utility of terminal residual real assets (utility_gamma, utility_floor), with the downside and operational penalties still applied. See the Expected utility method."),
        new("goals","Weighted goal achievement","Maximises the weighted probability of meeting the dated targets on the Goals worksheet, with the downside and operational penalties still applied. See the Goals-based method."),
        new("lifecycle_schedule","Lifecycle schedule","A dated glidepath: each Glidepath stage has its own objective and weight, and the schedule's objective is their weighted combination."),
    ];

    /// <summary>
    /// "parameter_robust" and "kl_dro" are also MethodNotes keys, and the two texts are reached by
    /// different calls. Choice("uncertainty_mode","kl_dro") returns the short text here, and
    /// Method("kl_dro") returns the fuller method note. The "none" entry states the rule, also
    /// given in the Models worksheet note, that only the first model drives the objective while all
    /// models are still validated.
    /// </summary>
    public static IReadOnlyList<BratedorChoiceExplanation> UncertaintyModes{get;}=
    [
        new("none","First model only","The objective uses the first economic model on the Models worksheet. Every model is still validated and must still pass the hard budgets."),
        new("model_set","Worst economic model","The search minimises the worst combined reward-and-downside loss across the economic models (for example Central and Inflation stress): a maximin choice that protects against getting the economic regime wrong. All models remain in validation and the budgets."),
        new("parameter_robust","Ellipsoidal mean uncertainty","Adds a penalty for expected-return estimation error (forecast_error_annual, parameter_radius) to the surplus objective. Allowed with the surplus objective only."),
        new("kl_dro","KL distributionally robust","Evaluates the expected reward under the least favourable scenario reweighting within kl_radius of the stated probabilities (Kullback-Leibler divergence). Risk budgets keep the stated probabilities."),
    ];

    /// <summary>
    /// Worked case for prior_blend: with a prior of 0.05, a view of 0.08 and a confidence of 0.25,
    /// the blended annual log return is 0.75 × 0.05 + 0.25 × 0.08 = 0.0375 + 0.02 = 0.0575. A
    /// confidence of 0 keeps the prior and a confidence of 1 takes the view outright. The other
    /// three modes are described as moving correlated assets or scenario probabilities instead.
    /// </summary>
    public static IReadOnlyList<BratedorChoiceExplanation> ForecastModes{get;}=
    [
        new("prior_blend","Prior blend","Each asset's average log return over a horizon is a confidence-weighted blend of its prior (prior_annual_log_return) and any view for that horizon (Views or LTCMA): (1 - confidence) x prior + confidence x view. Simple and transparent; views do not move other assets."),
        new("bayesian","Bayesian update","Gaussian prior and view update of annual log-return means, as in Black-Litterman with the asset priors as the prior: a view on one asset also moves correlated assets. The posterior uncertainty is reported in Forecasts."),
        new("black_litterman","Black-Litterman","Black and Litterman (1992): the same correlated Gaussian update, with bl_prior choosing asset priors or an equilibrium proxy implied by the reference allocation (bl_equilibrium_risk_aversion). bl_tau scales prior uncertainty; view confidence maps to view noise."),
        new("entropy_pooling","Entropy pooling","Meucci (2008), fully flexible views: rather than changing the return model, the scenario probabilities are tilted as little as possible (minimum relative entropy) so that the views hold, including probability, relative-return and drawdown views from ScenarioViews. Check the effective sample size (ESS): concentrated probabilities mean fewer effective scenarios."),
    ];

    /// <summary>
    /// The five ids are the same five values that the scenario_generator entry of SettingNotes
    /// lists. A generator described in only one of the two places gets text from Setting but not
    /// from Choice, or the reverse. Choice compares the id exactly, so the value entered in the
    /// workbook must match its case.
    /// </summary>
    public static IReadOnlyList<BratedorChoiceExplanation> ScenarioGenerators{get;}=
    [
        new("block_bootstrap","Block bootstrap","Resamples consecutive blocks of historical months (bootstrap_block_months) jointly across all assets and factors, keeping co-movement and some serial dependence. The established baseline; it cannot produce events worse than the history."),
        new("regime_bootstrap","Regime bootstrap","Two regimes (by the sign of equity innovations) with smoothed transition probabilities; months are resampled within the current regime. Not a fitted hidden Markov model."),
        new("gaussian_copula","Gaussian copula","Keeps each series' empirical distribution and links them with a normal-score correlation; months are independent."),
        new("student_copula","Student copula","As the Gaussian copula with a shared Student scale (copula_tail_df), giving stronger joint tail dependence: assets crash together more often. Marginal tails are not extrapolated beyond the history."),
        new("neural_vae","Neural VAE (experimental)","A small variational autoencoder learns the joint innovations; its scenarios add the rescaled residual of a historical month, so that they keep the history's mean, variance, correlation and, as far as the residuals carry the variance, its tails. Experimental: check the variance ratio, the correlation difference and the factors' kurtosis ratio in Method diagnostics."),
    ];

    /// <summary>
    /// Keyed by setting key with the ordinal comparer, and a repeated key keeps its later text. The
    /// figures quoted in the notes work out as follows. 6,000 × (1 − 0.995) = 30 tail paths. A
    /// transaction_cost of 0.001 on turnover of 1.0 costs 0.001 of assets. A mean-reversion speed
    /// of 0.6 keeps exp(−0.05) ≈ 0.951 of the gap each month. An annual_fee of 0.012 leaves
    /// exp(−0.001) ≈ 0.999 each month. A max_funded_leverage of 1.5 means 150% funded holdings on
    /// 50% borrowing.
    /// </summary>
    static readonly Dictionary<string,string> SettingNotes=new(StringComparer.Ordinal)
    {
        ["schema_version"]="Version of the input workbook layout; must be 1.",
        ["title"]="The study's name, shown on the results Summary.",
        ["data_label"]="A note on the data's source and units, shown on the results Summary.",
        ["base_currency"]="Currency of every amount. Each asset's currency and liability_currency must equal it (use hedged returns); nothing is converted.",
        ["initial_assets"]="Value of the portfolio at the start, in base_currency. Against the liability value it sets the initial funding ratio; asset measures are relative to it.",
        ["horizon_months"]="The study horizon: every path is simulated month by month to this date. Risk read at the full horizon is a horizon statistic — a 1-in-200 outcome over 120 months is a ten-year tail, not an annual one.",
        ["rebalance_months"]="Holdings drift with returns between rebalance dates and are traded back to the target (paying transaction_cost) at each one. Adaptive policies decide only on these dates.",
        ["training_paths"]="Simulated paths per economic model used to search for allocations. More paths give steadier searches but take longer.",
        ["validation_paths"]="Fresh, independently seeded paths per model on which the chosen allocations are assessed. They never select an allocation, so their results are an out-of-sample check under the same model. Tail estimates need many paths: at 99.5%, 6,000 equal paths give only 30 expected tail observations.",
        ["bootstrap_block_months"]="Length of the blocks of consecutive historical months that the block bootstrap resamples together; longer blocks keep more of the history's serial dependence. At most the number of history months.",
        ["training_seed"]="Random seed of the training paths and of the searches' random starts, rules and learners. The same seed and inputs repeat a run; it must differ from validation_seed.",
        ["validation_seed"]="Random seed of the independent validation paths and of their bootstrap intervals; it must differ from training_seed.",
        ["long_run_state"]="Long-run levels of the seven simulated states: the 2, 5, 10, 20 and 30-year rates, inflation and the credit OAS (decimals). Each model's shifts move them.",
        ["mean_reversion_annual"]="Annual speeds at which the same seven states return to their long-run levels (each month a state keeps exp(-speed/12) of its gap). Must be positive.",
        ["forecast_error_correlation"]="Correlation between the assets' persistent return-forecast errors (forecast_error_annual), drawn once per path; also used by the parameter_robust penalty. 0 to 1.",
        ["annual_fee"]="Annual fee as a share of assets, charged monthly (a factor of exp(-fee/12)).",
        ["transaction_cost"]="Cost per unit of turnover (the sum of the absolute weight changes) when the portfolio is rebalanced or sold down after a margin call: 0.001 costs 0.1% of assets when the changes add up to 100%.",
        ["annual_contribution"]="Money paid into the portfolio each year, in base_currency, one twelfth each month. It is not counted as investment gain.",
        ["cash_buffer_months"]="Cash should cover the benefit payments expected over this many months ahead; a shortfall feeds liquidity_penalty and max_expected_cash_buffer_gap. 0 switches it off; it must be 0 unless liability_mode is cashflows.",
        ["target_funding_ratio"]="The funding level the study aims for: deficits are measured below this multiple of liabilities plus arrears, and funding success counts the paths that reach it at the horizon. Glidepath stages may set their own.",
        ["checkpoints_months"]="Months at which funding shortfalls are measured. The peak deficit is the largest shortfall across these checkpoints, so adding early checkpoints makes the objective care about the path, not just the end.",
        ["cvar_confidence"]="The confidence of the CVaR in the objective and the peak-deficit budget. 0.95 averages the worst 5% of outcomes (1 in 20); 0.995 the worst 0.5% (1 in 200), which needs far more paths to estimate.",
        ["max_peak_deficit_cvar"]="A hard budget: the CVaR of the peak checkpoint deficit, as a fraction of the initial liability value (or capital), must not exceed this in any economic model, in training and in validation. Blank disables it.",
        ["max_expected_unpaid"]="A hard budget on mean missed benefit payments relative to the initial liability value (or capital). Blank disables it.",
        ["max_expected_cash_buffer_gap"]="A hard budget on the mean largest shortfall of cash below the cash buffer, relative to the initial liability value (or capital), in the worst economic model. Blank disables it.",
        ["risk_aversion_grid"]="Risk preferences searched in a comparison run, one policy each. Higher values penalise the objective's risk term more. Values are only comparable within the same objective.",
        ["max_iterations"]="Largest number of search passes per start. A search has converged when its step falls below min_search_step before this limit; SearchRuns shows whether each start did.",
        ["multi_starts"]="Number of different starting allocations per search: the reference, the previous result or the equal weight, then random allocations.",
        ["min_search_step"]="The step at which a search has converged. A pass halves the step when it improves the objective by less than a tenth of the first pass's gain, scaled by the square of the step.",
        ["reference_penalty"]="Pulls the search towards the reference allocation; larger values keep results closer to the reference and steadier between runs.",
        ["liquidity_penalty"]="Penalises expected peak shortfalls of the cash buffer needed to meet conditional payments over cash_buffer_months.",
        ["covariance_shrinkage"]="Shrinks off-diagonal historical covariances towards zero (0 = sample covariance, 1 = diagonal). A chosen intensity, not an estimated Ledoit-Wolf shrinkage.",
        ["constraint_tolerance"]="Feasibility tolerance for mandate rules and budgets. Nothing is silently relaxed: an allocation outside the tolerance is reported as FAIL.",
        ["enabled_methods"]="Challenger methods run alongside the main search in a comparison run (comma-separated), or none. In a single run only the selected method runs.",
        ["forecast_mode"]="How expected returns are formed from priors and views: prior_blend, bayesian, black_litterman or entropy_pooling.",
        ["bl_prior"]="Black-Litterman prior: asset_priors uses each asset's prior return; equilibrium uses a proxy implied by the reference allocation and bl_equilibrium_risk_aversion.",
        ["bl_tau"]="How uncertain the prior means are, as a multiple of the return covariance. Larger tau lets views move the posterior further.",
        ["bl_equilibrium_risk_aversion"]="Risk aversion used to back out equilibrium returns from the reference allocation (equilibrium prior only).",
        ["bl_view_noise_floor"]="A floor on view variance so a 100% confidence view does not become an exact constraint.",
        ["bayesian_predictive_errors"]="1 adds a persistent draw from the posterior mean uncertainty to every path. Avoid counting the same uncertainty twice with forecast_error_annual.",
        ["objective_mode"]="What the simulation search optimises: the reward and the risk penalty. See the explanation of the selected value.",
        ["uncertainty_mode"]="How the search treats model and parameter uncertainty: none, model_set (worst economic model), parameter_robust or kl_dro.",
        ["kl_radius"]="The size of the KL ambiguity set: how far scenario probabilities may be reweighted against you when the expected reward is evaluated. 0 trusts the stated probabilities; larger values are more cautious.",
        ["parameter_radius"]="Multiplier on the ellipsoidal expected-return uncertainty penalty (parameter_robust). 0 switches it off.",
        ["enable_entropy_pooling"]="1 applies the ScenarioViews probability bounds by entropy pooling on top of the selected forecast layer.",
        ["entropy_min_ess_ratio"]="The run is rejected when entropy pooling concentrates the probabilities so much that the effective sample size falls below this share of the paths.",
        ["entropy_tolerance"]="Entropy pooling stops once every ScenarioViews bound holds within this many prior standard deviations.",
        ["entropy_max_iterations"]="Largest number of entropy-pooling sweeps over the views. If the bounds still do not hold the run stops; no view is relaxed.",
        ["scenario_generator"]="How joint paths are generated from the history: block_bootstrap, regime_bootstrap, gaussian_copula, student_copula or neural_vae (experimental).",
        ["copula_tail_df"]="Student copula degrees of freedom: lower values mean stronger joint tail dependence (3 to 100).",
        ["vae_epochs"]="Training passes over the history for the neural_vae generator.",
        ["vae_hidden"]="Hidden units of the neural_vae generator's encoder and decoder.",
        ["vae_latent"]="Latent dimensions of the neural_vae generator.",
        ["vae_learning_rate"]="Step size of the neural_vae generator's gradient training.",
        ["vae_kl_weight"]="Weight of the KL term in the neural_vae training loss: larger values hold the latent codes closer to the standard normal prior.",
        ["utility_gamma"]="CRRA risk aversion: 1 is log utility; higher values dislike uncertain terminal wealth more.",
        ["utility_floor"]="Wealth ratio below which utility stops falling, so bankruptcy has a finite penalty. The probability of reaching it is reported.",
        ["benchmark_regularization"]="Penalty towards the reference weights in the one-year mean-variance and mean-CVaR benchmarks, which are solved exactly.",
        ["benchmark_cash_weight"]="Cash sleeve added to the risk parity and HRP targets before projection into the mandate.",
        ["benchmark_risk_aversion"]="Risk aversion of the one-year mean-variance and mean-CVaR benchmarks in a comparison run; a single run uses selected_risk_aversion.",
        ["adaptive_search_candidates"]="How many of its 48 feedback rules, taken in a seeded random order, the multistage search evaluates.",
        ["mpc_lookahead_months"]="Months the model predictive controller simulates ahead at each rebalance date to choose among the defensive, reference and growth actions.",
        ["mpc_rollouts"]="Fresh conditional paths per economic model that the model predictive controller simulates for each decision.",
        ["mpc_risk_aversion"]="Weight of the risk term (the objective's own risk, or the CVaR of the funding shortfall) in the model predictive controller's loss.",
        ["rl_training_episodes"]="Training episodes of the tabular reinforcement learner, each on one path of a randomly chosen model.",
        ["rl_learning_rate"]="Q-learning step size: the share of each new estimate that updates the table (above 0, at most 1).",
        ["rl_discount"]="Discount on the value of the following rebalance periods in Q-learning (0 to 1).",
        ["rl_epsilon"]="Exploration rate: the probability of a random action at each rebalance date during training (0 to 1).",
        ["cvar_bootstrap_resamples"]="Bootstrap resamples of complete validation paths for a 95% sampling interval around each CVaR. It measures simulation noise only, not model error. 0 disables.",
        ["stability_candidates"]="Nearby portfolios sampled around each robust policy to show how much the allocation could change for a similar objective. 0 disables.",
        ["stability_objective_tolerance"]="How much worse (in objective units) a nearby portfolio may be and still count as near-optimal.",
        ["stability_weight_radius"]="Largest random move of each asset weight, up or down, when nearby portfolios are sampled, before they are brought back within the mandate (up to 0.25).",
        ["liability_mode"]="cashflows values the Liabilities schedule on the simulated zero curve; sensitivity uses a supplied PV, key-rate durations and carry; asset_only has no liabilities (surplus measures use initial capital).",
        ["valuation_basis"]="A label for the liability basis. The adapter discounts best-estimate cash flows on a zero-curve proxy plus discount_spread; it is not a market-consistent or regulatory valuation.",
        ["discount_spread"]="Fixed spread over the simulated nominal zero curve used to discount liability cash flows.",
        ["liability_currency"]="Currency of the liabilities; must equal base_currency, since nothing is converted.",
        ["base_inflation_annual"]="The inflation already in the inflation-linked amounts: they rise or fall only with inflation above or below this annual rate.",
        ["pv_reconciliation_tolerance"]="Largest relative gap allowed between the liability value calculated from the cash flows and reported_pv; a larger gap stops the run (0 to 0.1).",
        ["max_key_rate_gap_years"]="Optional limits on the gap between asset and liability key-rate durations at the five tenors (2, 5, 10, 20, 30 years).",
        ["enable_leverage"]="1 allows a negative cash weight (borrowing) to fund more than 100% of NAV in other assets, within max_funded_leverage.",
        ["max_funded_leverage"]="Ceiling on positive funded holdings divided by NAV. 1.5 allows 150% invested financed by 50% borrowing.",
        ["maintenance_funded_leverage"]="If drift pushes funded leverage above this at a month end, the loan is closed by selling assets (a margin call).",
        ["borrowing_spread_annual"]="Annual spread over the cash return paid on borrowing when leverage is enabled.",
        ["max_margin_call_probability"]="With leverage, a hard budget on the probability of a margin call on a path, in any economic model. Blank disables it.",
        ["max_financing_default_probability"]="With leverage, a hard budget on the probability that debts exceed the assets on a path, in any economic model. Blank disables it.",
        ["risk_horizons_months"]="Horizons at which VaR, CVaR and the other risk metrics are reported. 12 months and the full horizon are always included.",
        ["risk_confidence_levels"]="Confidence levels reported for VaR and CVaR; 95% (1 in 20) and 99.5% (1 in 200) are always included.",
        ["tail_min_observations"]="Minimum tail observations (nominal and effective) for a tail estimate to be marked as adequately supported. A rule of thumb.",
        ["tail_bootstrap_resamples"]="Bootstrap resamples for a sampling interval around each CVaR in TailRisk. It measures simulation noise only. 0 disables; otherwise 100 to 1000.",
        ["frontier_enabled"]="1 searches the efficient frontiers (Frontier, AllocationFrontier and the frontier chart); 0 skips them.",
        ["frontier_points"]="Target returns searched between the minimum-risk and maximum-mean endpoints of each frontier.",
        ["frontier_risks"]="Risk measures for which frontiers are searched: volatility, cvar, drawdown_cvar, peak_deficit.",
        ["frontier_iterations"]="Local search passes per frontier target. More passes refine the frontier.",
        ["frontier_multi_starts"]="Starting allocations per frontier search: the reference, then the other policies (1 to 8).",
        ["frontier_horizon_months"]="Horizon of the return and risk used for the frontier searches and the first chart; the study still runs to horizon_months.",
        ["frontier_confidence"]="Confidence of the CVaR risk measures on the frontiers and of the frontier chart by default.",
        ["risk_budget_horizon_months"]="Horizon for the six asset and surplus loss and drawdown CVaR budgets.",
        ["max_asset_loss_cvar95"]="A hard budget on the 95% CVaR of the asset loss (a share of initial assets) at risk_budget_horizon_months, in any economic model. Blank disables it.",
        ["max_asset_loss_cvar995"]="As max_asset_loss_cvar95, at 99.5% (1 in 200).",
        ["max_surplus_loss_cvar95"]="A hard budget on the 95% CVaR of the surplus loss (a share of the initial liability value) at risk_budget_horizon_months, in any economic model. Blank disables it.",
        ["max_surplus_loss_cvar995"]="As max_surplus_loss_cvar95, at 99.5% (1 in 200).",
        ["max_asset_drawdown_cvar95"]="A hard budget on the 95% CVaR of the largest fall of real wealth from its running peak (a share of the peak), up to risk_budget_horizon_months, in any economic model. Blank disables it.",
        ["max_surplus_drawdown_cvar95"]="A hard budget on the 95% CVaR of the largest fall of real surplus from its running peak (a share of the initial liability value), up to risk_budget_horizon_months, in any economic model. Blank disables it.",
        ["lifecycle_enabled"]="1 enables the Glidepath stages, dated budgets and the precommitted lifecycle search.",
        ["lifecycle_iterations"]="Search passes per Glidepath stage in each sweep of the lifecycle search.",
        ["lifecycle_sweeps"]="Times the lifecycle search goes over every stage in turn, holding the others fixed (1 to 8).",
        ["lifecycle_multi_starts"]="Starting plans of the lifecycle search: the first from a feasible static policy (or the reference), the others random (1 to 4).",
        ["run_stability_enabled"]="1 runs the nearby-portfolio review (Stability, NearbyPortfolios) around each robust policy; 0 skips it.",
        ["run_asset_diagnostics_enabled"]="1 measures each asset class held alone (AssetClassRisk and the frontier diamonds); they are measured whenever frontier_enabled is 1 too.",
        ["run_lifecycle_comparison_enabled"]="In a comparison run, 1 includes the lifecycle search when lifecycle_enabled is 1; 0 leaves it out.",
        ["run_mode"]="single runs the selected method only; compare runs the risk-aversion grid and the other enabled methods. Set on Run study.",
        ["selected_method"]="The optimisation family of a single run. Set on Run study.",
        ["selected_risk_aversion"]="The risk preference of a single run. Set on Run study."
    };

    /// <summary>
    /// Keyed by ChartView values under the default enum comparer; a view with no entry reads as an
    /// empty string through Chart. Several notes echo rules kept elsewhere and are worded to match
    /// them: TailProfile repeats the 1-in-20 and 1-in-200 reading, FundingPaths lists the same
    /// seven percentiles as FanPercentiles, and TailRisk judges PASS or FAIL on the point estimate,
    /// not the whiskers.
    /// </summary>
    static readonly Dictionary<ChartView,string> ChartNotes=new()
    {
        [ChartView.EfficientFrontier]="Each point is an allocation; across is risk, up is expected gain over the chosen horizon. The line joins the training candidates that are not beaten on both risk and gain in this model (the envelope); segments only guide the eye. Circles pass both mandates, squares fail one. Diamonds are 100% holdings of single asset classes, shown for comparison; they may break the mandate. Switch Scenario sample to Independent validation to see the same frozen allocations on fresh paths. The frontier comes from local searches, so gaps and kinks are possible.",
        [ChartView.Objective]="The same comparison drawn in the units of the selected policy's own objective: its reward against its risk penalty (for example terminal surplus against peak-deficit CVaR). Use it to see the trade-off the search actually made. Objective values of different objectives cannot be compared.",
        [ChartView.AllocationFrontier]="How the funded allocation changes along the frontier: stacked areas show each asset's (or group's) share of positive holdings at each candidate, ordered by expected gain, and the dark line shows the risk on the right axis. Use it to see which assets are added as risk rises.",
        [ChartView.LifecycleAllocation]="The precommitted glidepath: the target allocation for each Glidepath stage, by start month. The schedule changes with the date only, not with market outcomes.",
        [ChartView.TailProfile]="VaR (the loss quantile) and CVaR (the average loss beyond it) side by side at each configured confidence, for the chosen loss surface and horizon. 95% is a 1-in-20 horizon outcome and 99.5% a 1-in-200 one; only a 12-month horizon reads as annual. Hover to see the tail support: few effective tail paths mean a noisy estimate.",
        [ChartView.PortfolioComparison]="Every candidate policy: expected terminal real surplus against peak-deficit CVaR in the selected validation model, with the CVaR budget as a dashed line when it is set. Up and to the left is better. A comparison of the candidates, not the frontier.",
        [ChartView.FundingPaths]="Scenario percentiles over time: the 1st, 5th, 20th, 50th, 80th, 95th and 99th percentiles of the funding ratio, nominal assets or real surplus. These are the spread of simulated outcomes, not confidence intervals for a mean. Funding lines stop once every claim has been paid.",
        [ChartView.Allocation]="Target weights (coloured) against the reference allocation (grey), by asset or group. For adaptive policies the bars show the base action only.",
        [ChartView.TailRisk]="The peak-deficit CVaR of each policy, with 95% sampling whiskers when bootstrap intervals were calculated and the budget as a dashed line. PASS or FAIL uses the point estimate; the whiskers show simulation noise only.",
        [ChartView.Goals]="The probability of meeting each dated goal on the Goals worksheet, in month order, for the selected policy and model.",
        [ChartView.AdaptiveTargets]="For an adaptive policy and one asset: the mean target weight at each retained rebalance date, with the minimum and maximum across validation paths as a range. Ranges are not percentiles or confidence intervals.",
        [ChartView.RiskContributions]="Each asset's share of portfolio variance under the shrunk historical covariance (cash included). Negative bars are hedging contributions. Static weights only; this is not a liability or tail-risk attribution.",
        [ChartView.Stress]="The largest checkpoint deficit on each deterministic stress path. Stresses have no assigned probabilities; they are diagnostics, not budgets.",
        [ChartView.Forecasts]="For one asset: its prior average annual log return against the processed forecast at each horizon knot (after views, Bayesian updating or entropy pooling). Log returns, not arithmetic returns or a compound growth rate.",
    };

    /// <summary>
    /// Being internal, this dictionary can be read by other code in the assembly as well as through
    /// Table. Since it is a Dictionary, such code can also add or replace entries, and Table
    /// returns whatever the dictionary holds at the time of the call. Keys are compared ordinally
    /// and a duplicated key keeps the later text. The Metrics, TailRisk and ConstraintSlacks texts
    /// note that their intervals measure simulation noise, matching the bootstrap settings.
    /// </summary>
    internal static readonly Dictionary<string,string> TableNotes=new(StringComparer.Ordinal)
    {
        ["RiskMetrics"]="Asset and surplus gain statistics by horizon and sample: mean gain, volatility, downside deviation, Omega, real wealth percentiles, loss probability, drawdown, peak deficit and conditional funding ratios.",
        ["TailRisk"]="VaR and CVaR for each loss surface, horizon and confidence, normalised and in currency, with sampling intervals, expected and effective tail paths and a support status.",
        ["RiskBudgetChecks"]="Each active asset or surplus loss and drawdown CVaR budget: limit, actual, slack and PASS/FAIL, per sample and model.",
        ["Financing"]="Leverage and borrowing: initial funded and gross exposure, the largest observed funded leverage, margin-call and financing-default probabilities and borrowing costs.",
        ["Frontier"]="Every frontier candidate with its training and validation gain and risk, its mandate status, whether it is on the training envelope and whether its return target was reached.",
        ["BenchmarkComparison"]="Point differences from the reference policy on the same validation paths: mean gain, volatility, VaR, CVaR and drawdown CVaR. No significance test is implied.",
        ["FanPercentiles"]="The seven percentiles (1, 5, 20, 50, 80, 95, 99) of net assets, funding ratio and real surplus by month, as drawn in the fan chart.",
        ["GlidepathPlan"]="The lifecycle schedule: each stage's dates, objective and target weights.",
        ["LifecycleMetrics"]="Each lifecycle stage's reward, risk, gain since the start and dated budget checks.",
        ["LTCMATermStructure"]="Long-term capital market assumptions by horizon: the input, the prior and the processed average return, with implied forward returns between horizons.",
        ["AssetClassRisk"]="Each asset class held alone (100%): gain, volatility, VaR, CVaR and drawdown — the diamonds on the frontier chart. Diagnostics outside the mandate.",
        ["AllocationFrontier"]="The NAV weights and funded shares of every frontier candidate, behind the allocation / return / risk chart.",
        ["AssetGroups"]="The membership of every grouping column: which asset classes are in each group.",
        ["GroupAllocations"]="Grouped NAV weights, funded shares and reference weights for every policy and grouping column.",
        ["ConstraintRules"]="The mandate rules as compiled from Constraints and AdvancedConstraints.",
        ["RuleChecks"]="Each mandate rule checked against each policy's targets: actual value, bounds and the largest linear violation.",
        ["RiskDefinitions"]="Definitions of the gains, losses, drawdowns, deficits, tail support, frontier and leverage conventions used in every risk table.",
        ["RunSummary"]="How the run was set up: run mode, selected method, enabled analyses and their settings.",
        ["RunTimings"]="Time spent in each stage of the run.",
        ["KRDGaps"]="Asset and liability key-rate durations at the five tenors and their gaps (years), on the liability value scale.",
        ["Stress"]="Deterministic stress paths: minimum funding ratio, terminal real surplus, peak deficit, missed payments and cash-buffer breaches.",
        ["Metrics"]="The headline validation results for every policy and economic model: real surplus, funding success with its interval, peak-deficit CVaR with its interval, payment failures, arrears, buffer gaps, turnover and costs.",
        ["Diagnostics"]="Search status, training objective and evaluations, and the training and validation violations and mandate results for every policy.",
        ["Stability"]="The range of each asset's weight across near-optimal nearby portfolios. Describes examined portfolios; not a confidence interval.",
        ["NearbyPortfolios"]="Every sampled nearby portfolio: its objective difference from the anchor, mandate status, headline metrics and weights.",
        ["ConstraintSlacks"]="Every rule and budget for every policy, sample and model: actual value, bounds, slack and status, with CVaR sampling intervals.",
        ["SearchRuns"]="Each search start: termination, whether it converged, passes, final step, evaluations, objective and its improvement over the last three passes, with start and end weights. Different starts ending in different places signal a flat or difficult objective.",
        ["SearchTrace"]="The objective and step size pass by pass for each start (thinned to about 50 passes), with the improvement a pass needed to keep its step.",
        ["Forecasts"]="Prior and posterior average annual log returns by asset and horizon, with the mean uncertainty, from the forecast layer.",
        ["Methods"]="The method families, whether each is active in this run, and the settings that control it.",
        ["MethodMetrics"]="Simulated and effective paths, expected CRRA utility, weighted goal score and utility-floor probability for every policy and model.",
        ["MethodDiagnostics"]="Diagnostics of the forecast, entropy pooling, scenario generator and adaptive layers (moments, multipliers, KL, ESS, variance ratios, Q-table statistics).",
        ["GoalResults"]="The probability of achieving each goal for every policy and model.",
        ["DecisionWeights"]="For adaptive policies: minimum, mean and maximum target weights across validation paths at sampled rebalance dates.",
        ["RiskContributions"]="Each asset's share of historical portfolio variance, the target contribution and the equal-risk residual.",
        ["DRODiagnostics"]="KL robustness: radius, least favourable reward, dual multiplier, adversarial KL and adversarial effective paths.",
        ["PolicyMethods"]="Each policy's method, objective, uncertainty layer and controller, with its training and validation objectives.",
        ["Calibration"]="Target, training and validation average annual log returns by model, asset and month: checks that the simulation reproduces the forecasts.",
    };

    /// <summary>
    /// Internal and keyed ordinally by worksheet name, read through Worksheet. The notes restate
    /// input rules that the settings notes also carry: at least two Assets rows, Views confidence
    /// between 0 and 1, and Glidepath stages starting at month 0, which the lifecycle method note
    /// also requires.
    /// </summary>
    internal static readonly Dictionary<string,string> WorksheetNotes=new(StringComparer.Ordinal)
    {
        ["Guide"]="The workbook's own notes. Read only here.",
        ["Settings"]="Every study control as a key, a value and a description: horizon, paths, seeds, objective, robustness, forecasts, scenarios, budgets, frontier, leverage and lifecycle. Select a row to see what the setting does.",
        ["Assets"]="One row per asset class (at least two, no upper limit): identifier, label, kind (cash, government, credit, equity), currency, the mandate bounds min_weight and max_weight, the reference_weight, bond carry and key-rate durations, the prior return and its forecast error. Extra text columns such as asset_group and sector become groupings; extra numeric columns become metrics for rules.",
        ["Indices"]="Monthly total-return index levels for every asset (one column per asset_id, by date). Returns are derived from consecutive levels.",
        ["Factors"]="Monthly economic factors by date: the 2, 5, 10, 20 and 30-year zero rates, inflation, the credit OAS and the equity log return. They drive the joint scenarios and the liability valuation.",
        ["Views"]="Optional return views: an asset, a horizon in years, an annual log return and a confidence from 0 to 1.",
        ["LTCMA"]="Optional long-term capital market assumptions: return views at several horizons per asset, forming a term structure of expected returns.",
        ["Liabilities"]="The benefit cash flows: payment month, amount and indexation (fixed or inflation-linked). Valued on the simulated zero curve plus discount_spread.",
        ["Models"]="The economic models (regimes) every allocation is tested in: a volatility scale, rate, inflation and OAS shifts and a return shift per asset. With uncertainty_mode none, the objective uses the first model only; every model is always validated.",
        ["Constraints"]="Legacy group limits: a name, comma-separated asset identifiers and a minimum and maximum NAV weight. The constraint editor moves them to AdvancedConstraints.",
        ["AdvancedConstraints"]="Mandate rules on groups of assets selected by any Assets column: weight limits, numeric metric limits (NAV contribution or sleeve average) and relative weight relationships. Edit them with Edit constraints.",
        ["ScenarioViews"]="Optional probability and moment views for entropy pooling: return, relative return, second moment, outperformance probability, drawdown probability and factor views, with bounds and a confidence.",
        ["Goals"]="Optional dated goals: a month, a basis (real assets, real surplus or funding ratio), a target and a weight. Used by the goals objective and reported for every policy.",
        ["Glidepath"]="Optional lifecycle stages from month 0: each stage's objective, risk multiplier, weight, minimum expected gain, maximum loss CVaR and target funding ratio.",
    };
}
