/*
 * Groups life stress amounts; derived properties pick the insurance-risk array and a single lapse
 * value, leaving Expense out of both.
 */
using System;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

internal sealed partial class LagicCalculation
{
    // The LAGIC life stresses: six insurance risks plus the
    // two-direction persistency stress.
    private sealed record LifeStresses(double MortalityFuture, double MortalityRandom,
        double MorbidityFuture, double MorbidityRandom, double Event, double Longevity,
        double LapseUp, double LapseDown, double Expense)
    {
        /// <summary>
        /// Builds a new array on each read, excluding Expense and both lapse stresses.
        /// </summary>
        public double[] Combined =>
        [
            MortalityFuture, MortalityRandom, MorbidityFuture, MorbidityRandom,
            Event, Longevity
        ];

        /// <summary>
        /// Up 3.0 and down 5.0 give 5.0; the two directions are not summed.
        /// </summary>
        public double Lapse => Math.Max(LapseUp, LapseDown);
    }
}
