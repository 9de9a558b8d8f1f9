namespace Microsoft.Speech.Tools.AppDev.LMBuilder
{
    using System;
    using System.Linq;

    /// <summary>
    /// Modified absolute discounting (Chen and Goodman 1998); with 2 bins it is Ney's absolute discounting
    /// </summary>
    internal class ModifiedAbsoluteDiscounter
    {
        /// <summary>
        /// [order - 1, c - 1]: the discount D_c of an n-gram of that order seen c times
        /// </summary>
        private double[,] discounts;

        public ModifiedAbsoluteDiscounter(ILMCountMetaData countMetaData, int order, IAppDevToolsLog log)
        {
            long[,] n = countMetaData.NumNgramsPerOrderPerCount;
            int numBins = n.GetLength(1);

            this.discounts = new double[order, Math.Max(numBins - 1, 0)];

            for (int o = 0; o < order; o++)
            {
                double y = (double)n[o, 0] / (n[o, 0] + (2 * n[o, 1]));

                for (int c = 1; c < numBins; c++)
                {
                    // a discount that can't be computed because a count of counts is 0 is 0
                    if (n[o, 0] == 0 || n[o, c - 1] == 0 || n[o, c] == 0)
                    {
                        continue;
                    }

                    double d = c - ((c + 1) * y * n[o, c] / n[o, c - 1]);
                    this.discounts[o, c - 1] = Math.Min(Math.Max(d, 0), c);
                }

                log.LogMessage(string.Format("{0}-gram discounts: {1}", o + 1, string.Join(" ", Enumerable.Range(0, this.discounts.GetLength(1)).Select(c => this.discounts[o, c].ToString("F4")))));
            }
        }

        /// <summary>
        /// The count less its discount
        /// </summary>
        /// <param name="count">The n-gram count</param>
        /// <param name="order">The n-gram order (1-based)</param>
        /// <returns>The discounted count</returns>
        public double GetDiscountedCount(long count, int order)
        {
            int bins = this.discounts.GetLength(1);

            if (bins == 0)
            {
                return count;
            }

            return count - this.discounts[order - 1, Math.Min(count, bins) - 1];
        }
    }
}
