/*
 * Checks that LM2 turns raw n-gram counts into a normalized, discounted model: counts of orders
 * one to three are gathered from a tiny corpus, added as counts, turned into probabilities and
 * back-off weights, then checked for summing to one and against one hand-worked trigram
 * probability.
 */
namespace LMLib.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Speech.Tools.AppDev;
    using Xunit;

    public class LM2CountsTests
    {
        [Fact]
        public void CalculateProbabilitesAndBackoffWeightsDiscountsCounts()
        {
            string[] corpus = { "a dog sat", "the dog ran", "the dog ran", "a dog ran", "a dog ran" };

            Dictionary<string, int> vocabIdMap = new Dictionary<string, int>();
            List<Dictionary<string, int>> counts = new List<Dictionary<string, int>>();
            for (int n = 1; n <= 3; n++)
            {
                counts.Add(new Dictionary<string, int>());
                foreach (var sentence in corpus)
                {
                    // Sentence markers are added so that <s> and </s> are counted as words and can
                    // begin or end n-grams.
                    string[] words = ("<s> " + sentence + " </s>").Split(' ');
                    for (int i = 0; i + n <= words.Length; i++)
                    {
                        string ngram = string.Join(" ", words, i, n);
                        counts[n - 1][ngram] = counts[n - 1].GetValueOrDefault(ngram) + 1;
                        // Only start positions add words, but the unigram pass starts at every
                        // position, so every word gets an id.
                        if (!vocabIdMap.ContainsKey(words[i]))
                        {
                            vocabIdMap.Add(words[i], vocabIdMap.Count);
                        }
                    }
                }
            }

            LM2 lm = new LM2(vocabIdMap, counts.Select(c => c.Count).ToList(), true, 4, new VoidLogger());
            foreach (var order in counts)
            {
                foreach (var ngram in order)
                {
                    // Word ids go in reversed, last word first, the same order the histories below
                    // use.
                    lm.AddNGram(ngram.Key.Split(' ').Reverse().Select(w => vocabIdMap[w]).ToArray(), ngram.Value);
                }
            }

            lm.CalculateProbabilitesAndBackoffWeights();

            string[][] histories = { null, new[] { "dog" }, new[] { "ran" }, new[] { "a", "<s>" }, new[] { "dog", "a" }, new[] { "ran", "dog" }, new[] { "sat", "the" } };
            foreach (var history in histories)
            {
                // Ten to each log probability, summed over the whole vocabulary, must give one to
                // four places, for seen histories and for unseen ones such as the sat, which back
                // off.
                Assert.Equal(1.0, vocabIdMap.Keys.Sum(w => Math.Pow(10, lm.Lgprb(w, history))), 4);
            }

            // trigrams seen once: 2, twice: 3, three times: 1, four times: 1, so Y = 2 / (2 + 2 * 3) and D2 = 2 - 3 * Y * 1 / 3 = 1.75;
            // "a dog ran" is seen twice and "a dog" three times
            Assert.Equal(Math.Log10((2 - 1.75) / 3), lm.Lgprb("ran", new[] { "dog", "a" }), 5);

            // A model made with counts turned off refuses n-grams given as counts.
            LM2 withoutCounts = new LM2(vocabIdMap, new List<int> { 1 }, false, 0, new VoidLogger());
            Assert.Throws<InvalidOperationException>(() => withoutCounts.AddNGram(new[] { 0 }, 1));
        }
    }
}
