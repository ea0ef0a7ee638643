/*
 * Immutable progress value: a percentage clamped to 0–100, or an indeterminate state whose
 * ProgressPercentage is -1.
 */
using System;

namespace Mvvm.Core
{
    public class Progress
    {
        private Progress(int? progress)
        {
            // Null falls back to 0, and since null < 0 is false it counts as determinate.
            ProgressPercentage = progress ?? 0;
            IsIndeterminate = progress < 0;
        }

        public bool IsIndeterminate { get; }
        public int ProgressPercentage { get; }

        public static Progress Indeterminate { get; } = new Progress(-1);
        public static Progress Complete { get; } = new Progress(100);
        public static Progress None { get; } = new Progress(0);
        public static Progress Determinate(int percentage) => FromPercentage(percentage);

        /// <summary>
        /// Example: FromRatio(3, 4) gives 0.75, then 75, then 75%.
        /// </summary>
        public static Progress FromRatio(int completed, int total) => FromRatio((double)completed / total);

        /// <summary>
        /// Clamps rather than rejects: 150 becomes 100 and -5 becomes 0, so a value built here is
        /// never indeterminate.
        /// </summary>
        public static Progress FromPercentage(int percentage) => new Progress(Math.Min(Math.Max(0, percentage), 100));

        /// <summary>
        /// The cast truncates toward zero, so 0.999 gives 99, not 100.
        /// </summary>
        public static Progress FromRatio(double ratio) => FromPercentage((int)(ratio * 100));

        /// <summary>
        /// A ratio from 0 to 1 as a progress; NaN is indeterminate.
        /// </summary>
        public static implicit operator Progress(float ratio) => float.IsNaN(ratio) ? Indeterminate : FromRatio(ratio);

        public override string ToString() => IsIndeterminate ? "Indeterminate" : $"{ProgressPercentage}%";
    }
}
