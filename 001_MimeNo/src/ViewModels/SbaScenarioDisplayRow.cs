/*
 * Pairs one scenario result with its pool and currency, all fixed at construction, and builds a
 * display label from them.
 */
using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.ViewModels
{
    public sealed class SbaScenarioDisplayRow
    {
        public SbaScenarioDisplayRow(string pool, string currency, SbaScenarioResult result)
        {
            Pool = pool;
            Currency = currency;
            Result = result;
        }

        public string Pool { get; }

        public string Currency { get; }

        /// <summary>
        /// Joins the pool with the result's scenario, so pool "A" with scenario "Base" gives "A /
        /// Base".
        /// </summary>
        public string Label => Pool + " / " + Result.Scenario;

        public SbaScenarioResult Result { get; }
    }
}
