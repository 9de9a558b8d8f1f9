/*
 * Exercises LM2 on ARPA text: a small trigram model is loaded from a stream and from a file,
 * queried with and without backing off, saved and reloaded, built in code through AddNGram, and
 * pruned. Histories are passed nearest word first, so b, a stands for a b. Malformed input must
 * raise InvalidDataException, and numbers must be read and written with a dot whatever the current
 * culture.
 */
namespace LMLib.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Microsoft.Speech.Tools.AppDev;
    using Xunit;

    public class LM2Tests
    {
        private const string Trigram = @"\data\
ngram 1=3
ngram 2=2
ngram 3=1

\1-grams:
-0.3	a	-0.2
-0.5	b	-0.4
-0.7	c

\2-grams:
-0.1	a b	-0.6
-0.2	b c

\3-grams:
-0.05	a b c

\end\
";

        /// <summary>
        /// Without a log the parameterless constructor is used; the model is always read from the
        /// UTF-8 bytes of the given text.
        /// </summary>
        private static LM2 Load(string arpa, IAppDevToolsLog log = null)
        {
            LM2 lm = log == null ? new LM2() : new LM2(log);
            lm.LoadModel(new MemoryStream(Encoding.UTF8.GetBytes(arpa)));
            return lm;
        }

        /// <summary>
        /// Writes through the StringBuilder overload, which is compared with the TextWriter one
        /// below.
        /// </summary>
        private static string Save(LM2 lm)
        {
            StringBuilder sb = new StringBuilder();
            lm.SaveModelARPA(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps every message so a test can check what was logged and in which order.
        /// </summary>
        private class ListLog : IAppDevToolsLog
        {
            public List<string> Messages = new List<string>();

            public void LogMessage(string message)
            {
                this.Messages.Add(message);
            }
        }

        [Fact]
        public void LoadModelAnswersProbabilitiesWithBackoff()
        {
            ListLog log = new ListLog();
            LM2 lm = Load(Trigram, log);
            // Loading logs one message per order, lowest first.
            Assert.Equal(new[] { "Reading 1-grams", "Reading 2-grams", "Reading 3-grams" }, log.Messages);

            // The same text read through the path overload must give the same answers.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, Trigram);
            LM2 fromFile = new LM2();
            fromFile.LoadModel(path);
            File.Delete(path);

            foreach (LM2 model in new[] { lm, fromFile })
            {
                Assert.Equal(3, model.Order);
                Assert.True(model.FInVocab("b"));
                Assert.False(model.FInVocab("z"));

                // in the model
                Assert.Equal(-0.05, model.Lgprb("c", new[] { "b", "a" }), 5);
                Assert.Equal(-0.05, model.LgprbNoBackoff("c", new[] { "b", "a" }, 2), 5);

                // a b a: bow(a b) + bow(b) + p(a); a c: bow(a) + p(c)
                Assert.Equal(-0.6 - 0.4 - 0.3, model.Lgprb("a", new[] { "b", "a" }), 5);
                Assert.Equal(-0.2 - 0.7, model.Lgprb("c", new[] { "a" }), 5);
                // The trigram a b a isn't stored, so without backing off there is no probability
                // and the answer is negative infinity.
                Assert.Equal(double.NegativeInfinity, model.LgprbNoBackoff("a", new[] { "b", "a" }, 2));
            }
        }

        [Theory]
        [InlineData("\\data\\\n\\1-grams:\n-0.1 a\n\\end\\\n")]
        [InlineData("\\data\\\nngram 2=1\nngram 1=1\n\\1-grams:\n-0.1 a\n\\end\\\n")]
        [InlineData("\\data\\\nngram 1=1\nngram 2=1\n\\1-grams:\n-0.1 a\n\\2-grams:\n-0.1 a\n\\end\\\n")]
        [InlineData("\\data\\\nngram 1=1\nngram 2=1\n\\1-grams:\n-0.1 a\n\\2-grams:\n-0.1 a z\n\\end\\\n")]
        [InlineData("\\data\\\nngram 1=1\n\\1-grams:\n-0.1 a\n-0.1 b\n\\end\\\n")]
        [InlineData("\\data\\\nngram 1=1\n\\1-grams:\n-0.1 a\n")]
        public void LoadModelRejectsMalformedARPA(string arpa)
        {
            // The cases are, in turn: no ngram count lines, counts listed out of order, a bigram
            // line holding one word, a bigram with the unknown word z, more unigrams than
            // declared, and no end marker.
            Assert.Throws<InvalidDataException>(() => Load(arpa));
        }

        [Fact]
        public void SaveModelARPAWritesAModelThatLoadsBack()
        {
            LM2 lm = Load(Trigram);
            StringWriter tw = new StringWriter();
            lm.SaveModelARPA(tw);
            string saved = Save(lm);

            // Both save overloads must write identical text.
            Assert.Equal(tw.ToString(), saved);
            Assert.Contains("ngram 1=3", saved);
            Assert.Contains("ngram 2=2", saved);
            Assert.Contains("ngram 3=1", saved);

            // back-off weights are recomputed on save, so the loaded model is compared with the saved one
            LM2 reloaded = Load(saved);
            // Contexts include c and c b, which have no stored back-off weight, so the paths that
            // back off are compared to five places too.
            string[][] contexts = { null, new[] { "a" }, new[] { "b" }, new[] { "c" }, new[] { "b", "a" }, new[] { "c", "b" } };
            foreach (var context in contexts)
            {
                foreach (var word in new[] { "a", "b", "c" })
                {
                    Assert.Equal(lm.Lgprb(word, context), reloaded.Lgprb(word, context), 5);
                }
            }

            Assert.Equal(-0.05, reloaded.Lgprb("c", new[] { "b", "a" }), 5);

            // ARPA numbers take a dot whatever the current culture
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                LM2 german = Load(Trigram);
                Assert.Equal(-0.05, german.Lgprb("c", new[] { "b", "a" }), 5);
                StringWriter germanTw = new StringWriter();
                german.SaveModelARPA(germanTw);
                // Each line holds the log probability with six decimals, then the words, all tab
                // separated; a top-order line has no back-off weight.
                Assert.Contains("-0.050000\ta\tb\tc", germanTw.ToString());
                Assert.Equal(germanTw.ToString(), Save(german));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AddNGramBuildsAModelInCode()
        {
            Dictionary<string, int> vocabIdMap = new Dictionary<string, int> { { "a", 0 }, { "b", 1 }, { "c", 2 } };

            // every AddNGram takes a node slot, the ones that throw too: room for two more trigrams
            LM2 lm = new LM2(vocabIdMap, new List<int> { 3, 2, 3 }, false, 0, new VoidLogger());
            // Each call gives the n-gram ids last word first, its log probability and its back-off
            // weight, mirroring the lines of the Trigram text.
            lm.AddNGram(new[] { 0 }, -0.3f, -0.2f);
            lm.AddNGram(new[] { 1 }, -0.5f, -0.4f);
            lm.AddNGram(new[] { 2 }, -0.7f, 0f);
            lm.AddNGram(new[] { 1, 0 }, -0.1f, -0.6f);
            lm.AddNGram(new[] { 2, 1 }, -0.2f, 0f);
            lm.AddNGram(new[] { 2, 1, 0 }, -0.05f, 0f);

            Assert.Equal(-0.05, lm.Lgprb("c", new[] { "b", "a" }), 5);
            Assert.Equal(-0.6 - 0.4 - 0.3, lm.Lgprb("a", new[] { "b", "a" }), 5);

            // a duplicate of a b c; a c b, whose history a c is not among the followers of a
            Assert.Throws<InvalidDataException>(() => lm.AddNGram(new[] { 2, 1, 0 }, -0.05f, 0f));
            Assert.Throws<InvalidDataException>(() => lm.AddNGram(new[] { 1, 2, 0 }, -0.05f, 0f));
        }

        [Fact]
        public void PruneRemovesNgramsThatBackoffPredicts()
        {
            // p(b | a) = 0.06 is close to what backing off to p(b) = 0.3 gives; p(c | a) = 0.8 and p(b | a c) are not
            LM2 lm = Load(@"\data\
ngram 1=3
ngram 2=2
ngram 3=1

\1-grams:
-0.30103	a
-0.52288	b
-0.69897	c

\2-grams:
-1.22185	a b
-0.09691	a c

\3-grams:
-0.1	a c b

\end\
");
            double prunedBefore = lm.Lgprb("b", new[] { "a" });

            lm.Prune(1e-2);
            string saved = Save(lm);

            Assert.Contains("ngram 1=3", saved);
            // Only the bigram a b is dropped; a c stays, and the trigram a c b keeps its
            // probability.
            Assert.Contains("ngram 2=1", saved);
            Assert.Contains("ngram 3=1", saved);

            LM2 reloaded = Load(saved);
            foreach (LM2 model in new[] { lm, reloaded })
            {
                Assert.Equal(-0.09691, model.Lgprb("c", new[] { "a" }), 5);
                Assert.Equal(-0.1, model.Lgprb("b", new[] { "c", "a" }), 5);
                // With a b gone, asking for it without backing off gives negative infinity.
                Assert.Equal(double.NegativeInfinity, model.LgprbNoBackoff("b", new[] { "a" }, 1));
            }

            // After pruning, p(b | a) comes from backing off instead of the stored -1.22185, so it
            // changes at three places.
            Assert.NotEqual(prunedBefore, reloaded.Lgprb("b", new[] { "a" }), 3);
        }
    }
}
