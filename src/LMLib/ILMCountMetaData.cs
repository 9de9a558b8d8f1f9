namespace Microsoft.Speech.Tools.AppDev.LMBuilder
{
    /// <summary>
    /// N-gram counts of a language model, as the discounter reads them
    /// </summary>
    internal interface ILMCountMetaData
    {
        /// <summary>
        /// [order - 1, count - 1]: the number of n-grams of that order seen exactly count times
        /// </summary>
        long[,] NumNgramsPerOrderPerCount { get; }
    }
}
