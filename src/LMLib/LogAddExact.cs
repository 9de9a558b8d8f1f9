namespace LMLib
{
    using System.Collections.Generic;

    public sealed class LogAddExact
    {
        /// <summary>
        /// Terms more than 50 below the largest are dropped: e^-50 ≈ 2e-22 is lost against 1 in
        /// double precision.
        /// </summary>
        private const double LogTolerance = 50.0;

        /// <summary>
        /// Logarithm of the sum of two exponentiations: log(exp(x) + exp(y))
        /// </summary>
        public static double SoftMax(double lx, double ly)
        {
            double hix, lowx;

            if (lx > ly)
            {
                hix = lx;
                lowx = ly - lx;
            }
            else
            {
                hix = ly;
                lowx = lx - ly;
            }

            // With both inputs -Infinity the difference above is NaN; returning early keeps it out
            // of the result.
            if (hix == double.NegativeInfinity || lowx < -LogAddExact.LogTolerance)
            {
                return hix;
            }

            // Factoring out the larger term keeps Exp from overflowing: SoftMax(ln 2, ln 3) = ln 3
            // + ln(1 + 2/3) = ln 5.
            return hix + System.Math.Log(1 + System.Math.Exp(lowx));
        }

        /// <summary>
        /// Logarithm of the sum of exponentiations: log(exp(x_1) + exp(x_2) + ... + exp(x_n))
        /// </summary>
        public static double LogAdd(IList<double> logInputs)
        {
            int n = logInputs.Count;

            // Initialization
            if (n == 0)
            {
                // An empty sum is 0, whose log is -Infinity.
                return double.NegativeInfinity;
            }
            else if (n == 1)
            {
                return logInputs[0];
            }
            else if (n == 2)
            {
                return LogAddExact.SoftMax(logInputs[0], logInputs[1]);
            }

            // Find the biggest element (exp(max) will dominate)
            int maxKIndex = 0;
            // If every input is -Infinity, maxX stays there, nothing passes the next filter, and
            // -Infinity is returned.
            double maxX = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                if (logInputs[i] > maxX)
                {
                    maxKIndex = i;
                    maxX = logInputs[i];
                }
            }

            // Find the elements that contribute more than LOG_TOLERANCE
            // Save their sum
            bool bSumNeeded = false;
            double sumX = 0.0;
            double maxXless = maxX - LogAddExact.LogTolerance;
            for (int i = 0; i < n; i++)
            {
                if (logInputs[i] > maxXless && i != maxKIndex)
                {
                    bSumNeeded = true;
                    sumX += System.Math.Exp(logInputs[i] - maxX);
                }
            }

            // If sumX is zero - we can avoid unnecessary ops
            if (bSumNeeded)
            {
                return maxX + System.Math.Log(1 + sumX);
            }
            else
            {
                return maxX;
            }
        }
    }
}
