namespace LMLib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.LMBuilder;

    /// <summary>
    /// Back-off n-gram language model stored in an n-gram trie
    /// </summary>
    public class LM2
    {
        // Minimum log probability is set to -7 (1e-7)
        // This is consistent with the default evaluation precision in evallm.
        private const int MinLogProbValue = -7;

        /// <summary>
        /// The vocabulary index.  key:word, value:id.  Note the id's index into the unigram structure.
        /// </summary>
        public Dictionary<string, int> vocabIdMap;

        /// <summary>
        /// Inverse of vocabIdMap (id to word), used to print n-grams and error messages; both maps
        /// must be kept in step.
        /// </summary>
        public Dictionary<int, string> vocab;

        private IAppDevToolsLog log;

        private bool includeNgramCounts;

        private LMCountMetadata countMetaData;
        private int discountBins;
        private ModifiedAbsoluteDiscounter modifiedAbsoluteDiscounter;
        private double pruneThreshold;
        private NgramTrie ngramTrie;

        /// <summary>
        /// Default constructor
        /// </summary>
        public LM2()
            : this(new VoidLogger())
        {
        }

        /// <summary>
        /// Empty constructor with logging
        /// </summary>
        /// <param name="log">The log.</param>
        public LM2(IAppDevToolsLog log)
        {
            this.log = log;
            this.vocab = new Dictionary<int, string>();
            this.vocabIdMap = new Dictionary<string, int>();
        }

        /// <summary>
        /// Constructor for copying the vocabulary
        /// </summary>
        /// <param name="vocabIdMap">Vocabulary map of word->id</param>
        /// <param name="numNgramsPerOrder">An array with the number ngrams by order</param>
        /// <param name="includeNgramCounts">Set to true if the input ngram has counts (unnormalized)</param>
        /// <param name="discountBins">The number of discount bins</param>
        /// <param name="log">The log.</param>
        public LM2(Dictionary<string, int> vocabIdMap, List<int> numNgramsPerOrder, bool includeNgramCounts, int discountBins, IAppDevToolsLog log)
        {
            this.includeNgramCounts = includeNgramCounts;
            this.discountBins = discountBins;
            this.log = log;

            // The caller's map is kept, not copied, so words added later by loading unigrams also
            // appear in it.
            this.vocabIdMap = vocabIdMap;
            this.vocab = new Dictionary<int, string>(vocabIdMap.Count);
            // Ids must be unique across words, since Dictionary.Add throws on a repeated id.
            foreach (var word in vocabIdMap.Keys)
            {
                this.vocab.Add(vocabIdMap[word], word);
            }

            this.ngramTrie = new NgramTrie(numNgramsPerOrder, includeNgramCounts);
            this.countMetaData = new LMCountMetadata(numNgramsPerOrder.Count, this.discountBins);

            // initialize unigram count
            this.countMetaData.UnigramCount = new Dictionary<int, long>(vocabIdMap.Count);

            // copy the counts from the numNgramsPerOrder array...
            Array.Copy(numNgramsPerOrder.ToArray(), this.countMetaData.NumNgramsPerOrder, numNgramsPerOrder.Count);
        }

        #region Internal properties

        internal NgramTrie NgramTrie
        {
            get { return this.ngramTrie; }
        }

        internal ILMCountMetaData CountMetaData
        {
            get { return this.countMetaData; }
        }

        #endregion

        /// <summary>
        /// Cleans up the trie, freeing as much memory as possible
        /// </summary>
        public void CleanObject()
        {
            // After this call the instance cannot be used: every member that reads the trie or the
            // vocabulary dereferences null.
            this.ngramTrie.CleanObject();
            this.ngramTrie = null;
            this.vocab = null;
            this.vocabIdMap = null;
        }

        /// <summary>
        /// Load a model from file
        /// </summary>
        /// <param name="fn">File name</param>
        public void LoadModel(string fn)
        {
            // The stream is closed by the StreamReader in the overload below.
            this.LoadModel(File.OpenRead(fn));
        }

        /// <summary>
        /// Load a model from an ARPA stream
        /// </summary>
        /// <param name="arpaStream">ARPA stream</param>
        public void LoadModel(Stream arpaStream)
        {
            // Single pass: text before \data\ is ignored, header lines "ngram N=count" must list N
            // = 1, 2, 3 in order, and the first "\N-grams:" line ends the header and sizes the
            // trie from those counts.
            List<int> headerCounts = new List<int>();
            Regex headerCountRegex = new Regex(@"^ngram\s+(\d+)=(\d+)");
            Regex ngramRegex = new Regex(@"^\\(\d+)-grams:");
            bool foundDataLine = false;
            bool headerRead = false;
            bool reachedEndOfARPA = false;
            Match m;
            int countOfNgramsOfCurrentOrder = 0;

            using (StreamReader sr = new StreamReader(arpaStream))
            {
                string line;
                int ngramOrder = 0;

                while ((line = sr.ReadLine()) != null)
                {
                    // Trimmed, so indented lines parse the same and whitespace-only lines count as
                    // blank.
                    line = line.Trim();

                    if (line.Length == 0)
                    {
                        continue;
                    }

                    if (!foundDataLine)
                    {
                        if (line.Equals("\\data\\", StringComparison.Ordinal))
                        {
                            foundDataLine = true;
                        }

                        if (!foundDataLine)
                        {
                            continue;
                        }
                    }

                    if (line.Equals("\\end\\", StringComparison.Ordinal))
                    {
                        // done reading arpa
                        reachedEndOfARPA = true;
                        break;
                    }

                    // Header counts are matched only before the first section; after that an
                    // "ngram" line is parsed as an n-gram entry.
                    if (!headerRead)
                    {
                        m = headerCountRegex.Match(line);

                        if (m.Success)
                        {
                            // Make sure the order is valid
                            ngramOrder = int.Parse(m.Groups[1].Value);

                            // Orders must be listed without gaps: the k-th header line must
                            // declare order k.
                            if (headerCounts.Count + 1 != ngramOrder)
                            {
                                throw new InvalidDataException("Error in header counts section");
                            }

                            headerCounts.Add(int.Parse(m.Groups[2].Value));

                            continue;
                        }
                    }

                    m = ngramRegex.Match(line);

                    if (m.Success)
                    {
                        if (headerCounts.Count == 0)
                        {
                            throw new InvalidDataException("Missing header counts");
                        }

                        // the first time we reach the ngram portion of the file,
                        // we flag the header as read and initialize our ngrams
                        if (!headerRead)
                        {
                            // Built without count storage, so a loaded model holds probabilities
                            // only and AddNGram(int[], int) is refused.
                            ngramTrie = new NgramTrie(headerCounts, false);
                            headerRead = true;
                        }

                        ngramOrder = int.Parse(m.Groups[1].Value);
                        log.LogMessage(string.Format("Reading {0}-grams", ngramOrder));

                        countOfNgramsOfCurrentOrder = 0;
                        continue;
                    }

                    // Lines between the header and the first section, including the \data\ line
                    // itself, are skipped here.
                    if (ngramOrder <= 0)
                    {
                        continue;
                    }

                    // Splits on whitespace into at most order + 2 fields: log probability, the
                    // words, an optional backoff weight. "-1.2 a b -0.3" as a bigram gives four
                    // fields, or three without the weight; any extra tail stays in the last field
                    // and fails float.Parse.
                    string[] entry = line.Split(null, ngramOrder + 2);

                    if (entry.Length < ngramOrder + 1 || entry.Length > ngramOrder + 2)
                    {
                        throw new InvalidDataException("Wrong number of fields in " + ngramOrder.ToString() + "-gram line: " + line);
                    }

                    // Invariant culture, so '.' is the decimal separator whatever the thread
                    // culture.
                    float logProb = float.Parse(entry[0], CultureInfo.InvariantCulture);

                    int[] context = new int[ngramOrder];

                    for (int i = 1; i <= ngramOrder; ++i)
                    {
                        int wordid;
                        // Only unigram lines may introduce words, which take the next free id; a
                        // word first seen in a higher order is rejected.
                        if (!this.vocabIdMap.TryGetValue(entry[i], out wordid))
                        {
                            if (ngramOrder != 1)
                            {
                                throw new InvalidDataException(string.Format("Found word {0} in {1}-grams that doesn't exist in the unigrams", entry[i], ngramOrder));
                            }
                            else
                            {
                                wordid = this.AddWordToVocabulary(entry[i]);
                            }
                        }

                        // Stored last word first: "a b c" becomes [c, b, a], the layout AddNGram
                        // and FindNGram expect.
                        context[ngramOrder - i] = wordid;
                    }

                    // A missing backoff field means weight 1, log 0.
                    float logWeightBO = 0;
                    if (entry.Length > ngramOrder + 1)
                    {
                        logWeightBO = float.Parse(entry[ngramOrder + 1], CultureInfo.InvariantCulture);
                    }

                    ++countOfNgramsOfCurrentOrder;
                    // The first test keeps the header index in range for a section with no header
                    // line; the second rejects a section longer than declared before the n-gram is
                    // stored.
                    if (ngramOrder > headerCounts.Count || countOfNgramsOfCurrentOrder > headerCounts[ngramOrder - 1])
                    {
                        throw new InvalidDataException(string.Format("Count of {0}-grams read exceeds header count", ngramOrder));
                    }

                    // Each n-gram's (n-1)-word prefix must already be in the trie, so sections
                    // must come in increasing order.
                    this.AddNGram(context, logProb, logWeightBO);
                }
            }

            if (!reachedEndOfARPA)
            {
                // The model is rejected without \end\ even if every section was read.
                throw new InvalidDataException("Did not find \\end\\ in ARPAm");
            }

            this.ngramTrie.RefreshMetaData();
        }
        
        /// <summary>
        /// Write the model to a text writer
        /// </summary>
        /// <param name="tw">The text writer</param>
        public void SaveModelARPA(TextWriter tw)
        {
            // Saving changes the model: pruned n-grams (-Infinity) are first given backed-off
            // probabilities, and only then are the weights recomputed, because GetWgtBONumDen
            // leaves -Infinity entries out of its sums.
            this.ngramTrie.RefreshMetaData();

            // counts
            tw.WriteLine("\\data\\");

            // Some Log Prob values will be -Infinity after pruning, manually compute these values to have a valid ARPA
            this.RationalizeLogProbs();

            // Compute all the backoff weights
            this.UpdateBOWgts();

            int ngramOrder = this.ngramTrie.NumNgramsPerOrder.Count;
            for (int i = 1; i <= ngramOrder; i++)
            {
                tw.WriteLine("ngram " + i.ToString() + "=" + this.ngramTrie.NumNgramsPerOrder[i - 1].ToString());
            }

            // using a breadth first traversal of the N-Gram trie data structure
            // output the contexts
            NGramNode node = new NGramNode(-1, this.ngramTrie);

            for (int level = 1; level <= ngramOrder; ++level)
            {
                tw.WriteLine();
                tw.WriteLine("\\" + level.ToString() + "-grams:");

                // Each entry of a level is a list of node indexes; every index is one n-gram of
                // that order.
                foreach (var nodes in this.ngramTrie.TrieLevelList[level - 1])
                {
                    foreach (var index in nodes)
                    {
                        node.Index = index;

                        // Clamped at -7 so -Infinity is never written; F6 with invariant culture
                        // writes -1.2345678 as -1.234568.
                        double gramscore = Math.Max(node.LogProb, MinLogProbValue);
                        tw.Write(gramscore.ToString("F6", CultureInfo.InvariantCulture) + "\t");
                        // The string begins with a tab from the empty root; Trim removes it.
                        tw.Write(this.RecursiveCreateNGramString(node).Trim());

                        // only print the backoff weights if we're not at the top ngram
                        if (level != ngramOrder)
                        {
                            double backoffWeight = Math.Max(node.LogBOWeight, MinLogProbValue);

                            tw.Write("\t" + backoffWeight.ToString("F6", CultureInfo.InvariantCulture));
                        }

                        tw.WriteLine();
                    }
                }
            }

            tw.WriteLine();
            tw.WriteLine("\\end\\");
        }

        /// <summary>
        /// Write the model to a StringBuilder
        /// </summary>
        /// <param name="sb">The StringBuilder</param>
        public void SaveModelARPA(StringBuilder sb)
        {
            // Must stay in step with the TextWriter overload: same refresh, same changes to the
            // model, same layout.
            this.ngramTrie.RefreshMetaData();

            // counts
            sb.AppendLine("\\data\\");

            // Some Log Prob values will be -Infinity after pruning, manually compute these values to have a valid ARPA
            this.RationalizeLogProbs();

            // Compute all the backoff weights
            this.UpdateBOWgts();

            int ngramOrder = this.ngramTrie.NumNgramsPerOrder.Count;
            for (int i = 1; i <= ngramOrder; i++)
            {
                sb.AppendLine("ngram " + i.ToString() + "=" + this.ngramTrie.NumNgramsPerOrder[i - 1].ToString());
            }

            // using a breadth first traversal of the N-Gram trie data structure
            // output the contexts
            NGramNode node = new NGramNode(-1, this.ngramTrie);

            for (int level = 1; level <= ngramOrder; ++level)
            {
                sb.AppendLine();
                sb.AppendLine("\\" + level.ToString() + "-grams:");

                foreach (var nodes in this.ngramTrie.TrieLevelList[level - 1])
                {
                    foreach (var index in nodes)
                    {
                        node.Index = index;

                        double gramscore = Math.Max(node.LogProb, MinLogProbValue);
                        sb.Append(gramscore.ToString("F6", CultureInfo.InvariantCulture) + "\t");
                        sb.Append(this.RecursiveCreateNGramString(node).Trim());

                        // only print the backoff weights if we're not at the top ngram
                        if (level != ngramOrder)
                        {
                            double backoffWeight = Math.Max(node.LogBOWeight, MinLogProbValue);

                            sb.Append("\t" + backoffWeight.ToString("F6", CultureInfo.InvariantCulture));
                        }

                        sb.AppendLine();
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("\\end\\");
        }

        /// <summary>
        /// Adds a new N-Gram node to the N-Gram trie
        /// </summary>
        /// <param name="context">The context of the new node</param>
        /// <param name="logProb">The log probability</param>
        /// <param name="logWeightBO">The log backoff weight</param>
        /// <returns></returns>
        public NGramNode AddNGram(int[] context, float logProb, float logWeightBO)
        {
            // The node takes the next trie slot with parent -1; the private AddNGram links it.
            // context[0] is the last word of the n-gram.
            NGramNode finalNode = new NGramNode(logProb, logWeightBO, -1, context[0], this.ngramTrie);
            return this.AddNGram(context, finalNode);
        }

        /// <summary>
        /// Reads the trie, so only valid after loading or the counting constructor, and not after
        /// CleanObject.
        /// </summary>
        public int Order
        {
            get { return this.ngramTrie.NumNgramsPerOrder.Count; }
        }

        public NGramNode AddNGram(int[] context, int count)
        {
            // Counts can only be stored when the model was built with includeNgramCounts.
            if (!this.includeNgramCounts)
            {
                throw new InvalidOperationException("Language model does not contain counts");
            }

            NGramNode finalNode = new NGramNode(count, -1, context[0], this.ngramTrie);
            return this.AddNGram(context, finalNode);
        }

        /// <summary>
        /// Check if a word is in the vocabulary.
        /// </summary>
        /// <param name="wrd">The word</param>
        /// <returns>True if the word is in the vocabulary</returns>
        public bool FInVocab(string wrd)
        {
            return this.vocabIdMap.ContainsKey(wrd);
        }

        /// <summary>
        /// Prune the N-Gram database based on the relative entropy method
        /// </summary>
        /// <remarks>
        /// Stolcke A. Entropy-based pruning of backoff language models. InnProc DARPA Broadcast News Transcription and Understanding Workshop, 1998, pp. 270-274
        /// </remarks>
        /// <param name="pruneThreshold">Relative entropy threshold for pruning</param>
        public void Prune(double pruneThreshold)
        {
            // Kept in a field for the per-node visitor, whose signature has no room for it.
            this.pruneThreshold = pruneThreshold;
            
            // we need to know the weights to do pruning
            this.UpdateBOWgts();

            // Highest orders first: a context's followers have then already lost their own pruned
            // followers, so more of them count as leaves and can be dropped, and an emptied
            // context is unlinked before its parent is visited.
            this.BreadthFirstVisitContexts(this.Prune, true);

            // recompute the weights after pruning
            this.UpdateBOWgts();
        }

        /// <summary>
        /// Prune a specific N-Gram
        /// </summary>
        /// <param name="cxt">The node</param>
        /// <param name="nodeOrder">The order of the node (unnecessary)</param>
        public void Prune(NGramNode cxt, int nodeOrder)
        {
            if (cxt.Index == 0)
            {
                // the root node can't be pruned
                return;
            }

            if (cxt.FollowersIndexes == null || cxt.FollowersIndexes.Count == 0)
            {
                // we can't pruned leaves
                return;
            }

            // Backoff history: the context without its first word, most recent word first; null
            // for a unigram context.
            int[] wrdsCxtReverse = this.FindBackoffParent(cxt);

            // Get the probability of the context
            double Pcxt = Math.Pow(10, this.LgprbCxt(cxt));

            // Pcxt above is the history's probability by the chain rule, e.g. P(a)·P(b|a) for "a
            // b". Num and den are the leftover mass of the context and of its backoff history;
            // their ratio is the backoff weight.
            double wgtBONum, wgtBODen;
            this.GetWgtBONumDen(cxt, out wgtBONum, out wgtBODen);

            List<int> wordsToRemove = new List<int>();

            // evaluate the relative entropy on all the nodes
            NGramNode node = new NGramNode(-1, this.ngramTrie);
            foreach (var wrdIndex in cxt.FollowersIndexes)
            {
                node.Index = wrdIndex;

                double LP = node.LogProb;
                double P = Math.Pow(10, LP);

                // The probability this n-gram would get if removed: the lower-order estimate,
                // later scaled by the changed weight.
                double LBP = this.Lgprb(node.Word, wrdsCxtReverse);
                double BP = Math.Pow(10, LBP);

                // MinValue stands for the log of a zero weight, so Log10(0) is never taken.
                double logWgtBO = double.MinValue;
                if (wgtBONum > 0)
                {
                    logWgtBO = Math.Log10(wgtBONum) - Math.Log10(wgtBODen);
                }

                // Removing the n-gram returns P to the numerator and BP to the denominator: num
                // 0.4, den 0.5, P 0.1, BP 0.05 give a new weight 0.5 / 0.55, log10 ≈ -0.041.
                double tmpNum = wgtBONum + P;
                double tmpDen = wgtBODen + BP;

                double logChangedWgtBO = double.MinValue;
                if (tmpNum > 0 && tmpDen > 0)
                {
                    logChangedWgtBO = Math.Log10(tmpNum) - Math.Log10(tmpDen);
                }

                // Same calculation as SRILM
                double deltaEntropy = Math.Exp(-Pcxt * ((P * (LBP + logChangedWgtBO - LP)) + (wgtBONum * (logChangedWgtBO - logWgtBO)))) - 1;

                // if prune threshold is set and the delta of the entropy is less than the
                // prune threshold, remove the node
                if (deltaEntropy < this.pruneThreshold)
                {
                    // Removal waits for the second loop because FollowersIndexes is being
                    // enumerated here.
                    wordsToRemove.Add(wrdIndex);
                }
            }

            foreach (var wrdIndex in wordsToRemove)
            {
                node.Index = wrdIndex;

                // A follower with no followers of its own can be removed outright.
                if (node.FollowersIndexes == null || node.FollowersIndexes.Count == 0)
                {
                    // easy approach..
                    cxt.FollowersIndexes.Remove(wrdIndex);
                }
                else
                {
                    // this node is needed for the BOW calculation of a higher
                    // order model, hence we just zero out the probability
                    // This is different from SRILM
                    node.LogProb = float.NegativeInfinity;
                }
            }

            // A context emptied here whose own probability was already pruned to -Infinity is
            // unlinked from its parent.
            if (cxt.FollowersIndexes.Count == 0)
            {
                if (float.IsNegativeInfinity(cxt.LogProb))
                {
                    // level order cannot be used after pruning, need to figure it out
                    cxt.Parent.FollowersIndexes.Remove(cxt.Index);
                }
            }
        }

        /// <summary>
        /// Calculate conditional probabilities and backoff weights for N-Grams
        /// </summary>
        public void CalculateProbabilitesAndBackoffWeights()
        {
            // Order matters: metadata first, then probabilities from counts, then weights, which
            // are built from those probabilities.
            this.ngramTrie.RefreshMetaData();
            this.CalculateProbabilities();
            this.UpdateBOWgts();
        }

        /// <summary>
        /// Calculate -log10(p(wrd | reverse(rgwrdCxtReverse))) (log10 base probability)
        /// </summary>
        /// <param name="wrd">The non-context word portion of the N-gram</param>
        /// <param name="rgwrdCxtReverse">The words of the normally ordered context excluding wrd (the last words of the N-gram),
        /// such that word at index 0 is the last of the context.</param>
        /// <param name="len">Number of words to use from wrd_cxt.</param>
        /// <returns>The -log10 probability of the wrd</returns>
        public double LgprbNoBackoff(string wrd, string[] rgwrdCxtReverse, short len)
        {
            // A null or too short history yields -Infinity instead of an exception; an unknown
            // word still throws KeyNotFoundException. The value is the stored log10 probability,
            // zero or below, with no backoff.
            if ((rgwrdCxtReverse == null && len > 0) || (rgwrdCxtReverse != null && rgwrdCxtReverse.Length < len))
            {
                return double.NegativeInfinity;
            }

            // Laid out last word first as in the trie: wrd, then rgwrdCxtReverse[0], [1], and so
            // on.
            int[] ngram = new int[len + 1];
            ngram[0] = this.vocabIdMap[wrd];

            for (int i = 0; i < len; i++)
            {
                ngram[i + 1] = this.vocabIdMap[rgwrdCxtReverse[i]];
            }

            NGramNode nd = this.FindNGram(ngram, len + 1);

            // Index 0 (root) and -1 (not found) both mean no such n-gram; a pruned one returns
            // -Infinity below.
            if (nd.Index <= 0)
            {
                return double.NegativeInfinity;
            }

            return nd.LogProb;
        }

        /// <summary>
        /// Calculate -log10(p(wrd | reverse(rgwrdCxtReverse))) (log10 base probability)
        /// Uses backoff for unknown N-grams
        /// </summary>
        /// <param name="wrd">The non-context word portion of the N-gram</param>
        /// <param name="rgwrdCxtReverse">The words of the normally ordered context excluding wrd (the last words of the N-gram),
        /// such that word at index 0 is the last of the context. </param>
        /// <param name="contextLength">Number of words to use from wrd_cxt.</param>
        /// <returns>The -log10 probability of the wrd</returns>
        public double Lgprb(string wrd, string[] rgwrdCxtReverse, int contextLength = -1)
        {
            int[] context = null;
            int wrdIndex = this.vocabIdMap[wrd];

            int contextLen = 0;
            if (rgwrdCxtReverse != null)
            {
                // -1 means the whole history; larger values are clipped to the array length. A
                // null history gives the unigram estimate.
                contextLen = contextLength == -1 ? rgwrdCxtReverse.Length : Math.Min(contextLength, rgwrdCxtReverse.Length);
                context = new int[contextLen];

                for (int i = 0; i < contextLen; i++)
                {
                    context[i] = this.vocabIdMap[rgwrdCxtReverse[i]];
                }
            }

            return this.Lgprb(wrdIndex, context, contextLen);
        }

        /// <summary>
        /// The new id is the current vocabulary size, so ids stay dense only while 0..Count-1 are
        /// all taken; a clash makes Dictionary.Add throw.
        /// </summary>
        private int AddWordToVocabulary(string word)
        {
            this.CheckWord(word);

            int ix = this.vocab.Count;
            this.vocab.Add(ix, word);
            this.vocabIdMap.Add(word, ix);
            return ix;
        }

        private double LgwgtBO(int[] rgwrdCxtReverse)
        {
            return this.LgwgtBO(rgwrdCxtReverse, rgwrdCxtReverse.Length);
        }

        /// <summary>
        /// Calculate Backoff Weight
        /// </summary>
        /// <param name="rgwrdCxtReverse">The words of the normally ordered context</param>
        /// <param name="contextLength">Number of words to use from wrd_cxt.</param>
        /// <returns>log_10 score of the backoff weight</returns>
        private double LgwgtBO(int[] rgwrdCxtReverse, int contextLength)
        {
            // A history as long as the model order can never head a stored n-gram, so it carries
            // no weight (log 1 = 0).
            if (contextLength >= this.Order)
            {
                return 0.0;
            }

            // A missing history, and the empty one (root, Index 0), also contribute 0.
            NGramNode nd = this.FindNGram(rgwrdCxtReverse, contextLength);
            if (nd.Index > 0)
            {
                return nd.LogBOWeight;
            }
            else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Chain-rule log probability of the history, summing each node's Lgprb up to the root. cxt
        /// is a struct copy, so moving its Index leaves the caller's node in place.
        /// </summary>
        private double LgprbCxt(NGramNode cxt)
        {
            double lgprbCxt = 0.0;

            while (cxt.Index != 0)
            {
                lgprbCxt += this.Lgprb(cxt);
                cxt.Index = cxt.ParentIndex;
            }

            return lgprbCxt;
        }

        /// <summary>
        /// Log probability of the node's word given its ancestors, with backoff. lenNode is a
        /// struct copy, so walking it does not move node.
        /// </summary>
        private double Lgprb(NGramNode node)
        {
            int len = 1;
            NGramNode lenNode = node;

            // first we need to find the length..
            while (lenNode.ParentIndex != 0)
            {
                lenNode.Index = lenNode.ParentIndex;

                len++;
            }

            int[] rgwrdCxtReverse = null;
            if (len > 0)
            {
                // len counts the node itself, so the history has len - 1 words.
                rgwrdCxtReverse = new int[len - 1];
            }

            // Filled from the immediate parent upwards, so index 0 holds the most recent word: for
            // "a b c" this gives [b, a].
            lenNode.Index = node.ParentIndex;

            len = 0;
            while (lenNode.Index != 0)
            {
                rgwrdCxtReverse[len] = lenNode.Word;
                lenNode.Index = lenNode.ParentIndex;

                len++;
            }

            return this.Lgprb(node.Word, rgwrdCxtReverse, rgwrdCxtReverse.Length);
        }

        /// <param name="wrd">The non-context word portion of the N-gram</param>
        /// <param name="rgwrdCxtReverse">The words of the normally ordered context excluding wrd (the last words of the N-gram),
        /// such that word at index 0 is the last of the context. This array may be <code>null</code>.</param>
        /// <returns>The log10 probability of the wrd</returns>
        private double Lgprb(int wrd, int[] rgwrdCxtReverse)
        {
            return this.Lgprb(wrd, rgwrdCxtReverse, rgwrdCxtReverse == null ? 0 : rgwrdCxtReverse.Length);
        }

        /// <param name="wrd">The non-context word portion of the N-gram</param>
        /// <param name="rgwrdCxtReverse">The words of the normally ordered context excluding wrd (the last words of the N-gram),
        /// such that word at index 0 is the last of the context. This array may be <code>null</code>.</param>
        /// <param name="contextLength">Number of words to use from wrd_cxt.</param>
        /// <returns>The log10 probability of the wrd</returns>
        public double Lgprb(int wrd, int[] rgwrdCxtReverse, int contextLength)
        {
            // Tries the longest n-gram first and drops the oldest history word each round, adding
            // the weight of each history that failed. For c after [b, a]: log P(c|a b) if stored,
            // else log BO(a b) + log P(c|b), else also log BO(b) + log P(c).
            double lgprob = 0;
            bool bFound = false;

            // Go through and try to find the ngram.
            // If we can't find it, then step up the order and try again
            for (int i = contextLength; i >= 0; i--)
            {
                int[] ngram = new int[i + 1];
                ngram[0] = wrd;
                for (int j = 0; j < i; j++)
                {
                    ngram[j + 1] = rgwrdCxtReverse[j];
                }

                NGramNode nd = this.FindNGram(ngram, i + 1);

                // Pruned n-grams kept only as prefixes hold -Infinity and are backed off from,
                // like missing ones.
                if (nd.Index > 0 && !float.IsNegativeInfinity(nd.LogProb))
                {
                    lgprob += nd.LogProb;
                    bFound = true;
                    break;
                }

                // At i = 0 the history is empty and LgwgtBO returns 0 without reading the array,
                // so a null history is allowed.
                lgprob += this.LgwgtBO(rgwrdCxtReverse, i);
            }

            if (!bFound)
            {
                // we didn't find ngram of any order; the unknown word penalty
                // is encoded in the trie as <unk>.
                throw new InvalidDataException("Could not find unigram: " + this.vocab[wrd]);
            }

            return lgprob;
        }

        /// <summary>
        /// Add a new N-Gram to the LM Trie
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="finalNode">The final N-Gram node</param>
        /// <returns>The finalNode (pass-through)</returns>
        private NGramNode AddNGram(int[] context, NGramNode finalNode)
        {
            // Walks the prefix from the root: context[Length-1] is the first word, context[1] the
            // one before the last.
            NGramNode nd = new NGramNode(0, this.ngramTrie);
            for (int i = context.Length - 1; i > 0; i--)
            {
                if (nd.FollowersIndexes != null)
                {
                    // Follower lists hold node indexes sorted by word id; NGramNode.Compare
                    // matches an index's word against the searched id.
                    int ndIndex = nd.FollowersIndexes.BinarySearch(context[i], nd);
                    if (ndIndex >= 0)
                    {
                        nd.Index = nd.FollowersIndexes[ndIndex];
                    }
                    else
                    {
                        throw new InvalidDataException("Found ngram without corresponding n-1gram: " + this.CreateNGramString(context));
                    }
                }
            }

            if (nd.FollowersIndexes == null)
            {
                nd.FollowersIndexes = new List<int>(1);
            }

            // Inserting at the complement of the search result keeps the list sorted, which every
            // BinarySearch here relies on.
            int insertIndex = nd.FollowersIndexes.BinarySearch(finalNode.Word, finalNode);
            if (insertIndex >= 0)
            {
                throw new InvalidDataException("Duplicate Ngram found: " + this.RecursiveCreateNGramString(finalNode));
            }
            
            nd.FollowersIndexes.Insert(~insertIndex, finalNode.Index);
            finalNode.ParentIndex = nd.Index;

            if (this.includeNgramCounts)
            {
                // Counts 1..discountBins are tallied per order for the discounter in bin count -
                // 1, so a count of 0 or below would index out of range.
                if (finalNode.Count <= this.discountBins)
                {
                    this.countMetaData.NumNgramsPerOrderPerCount[context.Length - 1, finalNode.Count - 1]++;
                }

                // Unigram counts build the total used as the denominator in CalculateProbability.
                if (context.Length == 1)
                {
                    this.countMetaData.TotalUnigramCount += finalNode.Count;
                    this.countMetaData.UnigramCount.Add(finalNode.Word, finalNode.Count);
                }
            }

            return finalNode;
        }

        /// <summary>
        /// Search the NGram Trie using reverse order traversal
        /// </summary>
        /// <param name="ngram">The NGram</param>
        /// <returns>Returns the NGram node corresponding to the search result</returns>
        private NGramNode FindNGram(int[] ngram)
        {
            return this.FindNGram(ngram, ngram.Length);
        }

        /// <summary>
        /// Search the NGram Trie using reverse order traversal
        /// </summary>
        /// <param name="ngram">The NGram</param>
        /// <param name="contextLength">Length of NGram to search</param>
        /// <returns>Returns the NGram node corresponding to the search result</returns>
        private NGramNode FindNGram(int[] ngram, int contextLength)
        {
            // Returns the root (Index 0) for an empty or too short request and Index -1 when a
            // word is missing; callers test Index > 0.
            NGramNode nd = new NGramNode(0, this.ngramTrie);

            if (contextLength == 0 || ngram.Length < contextLength)
            {
                return nd;
            }

            // ngram is last word first, so the walk starts at position contextLength - 1, the
            // first word.
            for (int i = contextLength - 1; i >= 0; i--)
            {
                if (nd.FollowersIndexes != null)
                {
                    int index = nd.FollowersIndexes.BinarySearch(ngram[i], nd);

                    if (index < 0)
                    {
                        return new NGramNode(-1, this.ngramTrie);
                    }

                    nd.Index = nd.FollowersIndexes[index];
                }
                else
                {
                    return new NGramNode(-1, this.ngramTrie);
                }
            }

            return nd;
        }

        /// <summary>
        /// Utility function to construct NGram string
        /// </summary>
        /// <param name="node">The node</param>
        /// <returns>The NGram string</returns>
        private string RecursiveCreateNGramString(NGramNode node)
        {
            // The empty root adds a leading tab, which callers Trim.
            string str = string.Empty;
            if (node.Index > 0)
            {
                str = this.RecursiveCreateNGramString(node.Parent) + "\t" + this.vocab[node.Word];
            }

            return str;
        }

        /// <summary>
        /// Utility function to construct NGram string
        /// </summary>
        /// <param name="context">The context</param>
        /// <returns>The NGram string</returns>
        private string CreateNGramString(int[] context)
        {
            // Turns the last-first layout back into reading order, a tab after each word.
            StringBuilder history = new StringBuilder();
            for (int i = context.Length - 1; i >= 0; i--)
            {
                history.Append(this.vocab[context[i]]);
                history.Append('\t');
            }

            return history.ToString();
        }

        /// <summary>
        /// Comparer for NGram nodes
        /// </summary>
        /// <param name="a">NGram node</param>
        /// <param name="b">NGram node</param>
        /// <returns>Sort comparison result</returns>
        private int NGramNodeComparer(NGramNode a, NGramNode b)
        {
            return a.Word.CompareTo(b.Word);
        }

        private void CheckWord(string wrd)
        {
            // Only applied to words new to the vocabulary from unigram lines.
            if (wrd == string.Empty)
            {
                throw new Exception("Empty word encountered.");
            }

            if (wrd.EndsWith(" ", StringComparison.Ordinal))
            {
                throw new Exception("Trailing space in word \"" + wrd + "\"");
            }

            if (wrd.StartsWith(" ", StringComparison.Ordinal))
            {
                throw new Exception("Leading space in word \"" + wrd + "\"");
            }
        }

        /// <summary>
        /// Compute any -Infinity log probabilities after pruning
        /// </summary>
        private void RationalizeLogProbs()
        {
            this.BreadthFirstVisitContexts(this.RationalizeLogProbs, false);
        }

        /// <summary>
        /// Compute any -Infinity log probabilities after pruning
        /// </summary>
        private void RationalizeLogProbs(NGramNode node, int nodeOrder)
        {
            // A -Infinity n-gram kept by Prune for its followers gets its backed-off value;
            // Lgprb(node) skips the node itself because of that -Infinity and falls back to lower
            // orders.
            if (double.IsNegativeInfinity(node.LogProb) && node.Index != 0)
            {
                node.LogProb = (float)this.Lgprb(node);
            }
        }

        /// <summary>
        /// Calculates the backoff weights of a LM object
        /// </summary>
        private void UpdateBOWgts()
        {
            // Lower orders first: a context's weight uses Lgprb on its backoff history, which
            // reads weights of shorter histories updated earlier in this pass.
            this.BreadthFirstVisitContexts(this.UpdateBackoffWeights, false);
        }

        private void CalculateProbabilities()
        {
            // A fresh discounter per call, built from the current count metadata.
            this.modifiedAbsoluteDiscounter = new ModifiedAbsoluteDiscounter(this.countMetaData, this.countMetaData.NumNgramsPerOrder.Length, this.log);
            this.BreadthFirstVisitContexts(this.CalculateProbability, false);
        }

        /// <summary>
        /// Calculates the Log_10 co-ditional probabilities
        /// </summary>
        private void CalculateProbability(NGramNode node, int nodeOrder)
        {
            if (node.Index == 0)
            {
                return;
            }

            // unigram
            if (node.ParentIndex == 0)
            {
                // Unigrams are plain relative frequencies with no discount: count 5 of a total 100
                // gives log10 0.05 ≈ -1.301.
                node.LogProb = (float)Math.Log10((double)node.Count / this.countMetaData.TotalUnigramCount);
                return;
            }

            double discountedCount = this.modifiedAbsoluteDiscounter.GetDiscountedCount(node.Count, nodeOrder);
            // A count discounted to zero or below gets the -7 floor instead of the log of a
            // non-positive value.
            if (discountedCount <= 0)
            {
                node.LogProb = MinLogProbValue;
            }
            else
            {
                // Divided by the count of the prefix node: 2.5 over a prefix count of 10 gives
                // log10 0.25 ≈ -0.602.
                node.LogProb = (float)Math.Log10(discountedCount / new NGramNode(node.ParentIndex, this.ngramTrie).Count);
            }
        }

        /// <summary>
        /// Calcuate the back-off weight
        /// </summary>
        private void UpdateBackoffWeights(NGramNode node, int nodeOrder)
        {
            if (node.Index == 0)
            {
                return;
            }

            // leaves
            // NOTE: Check if the node is a leaf node by checking the Backoff weights array..
            if (node.Index >= this.ngramTrie.LogBOWeights.Count)
            {
                // Nodes at or past LogBOWeights.Count have no weight slot, so nothing may be
                // written for them.
                return;
            }

            // due to pruning or vocabulary culling we might have unigrams
            // which are not parents 
            if (node.FollowersIndexes == null || node.FollowersIndexes.Count <= 0)
            {
                // A context with no followers passes all its mass to backoff: weight 1, log 0.
                node.LogBOWeight = 0;
                return;
            }

            double wgtBONum, wgtBODen;
            this.GetWgtBONumDen(node, out wgtBONum, out wgtBODen);
            // If either mass is zero the weight is -Infinity, which SaveModelARPA writes as -7.
            node.LogBOWeight = wgtBONum > 0 && wgtBODen > 0 ? (float)(Math.Log10(wgtBONum) - Math.Log10(wgtBODen)) : float.NegativeInfinity;
        }

        /// <summary>
        /// ln 10 ≈ 2.302585, turning log10 values into natural logs for LogAddExact.
        /// </summary>
        private static readonly double wgtLog10ToLn = Math.Log(10);
        private static readonly double wgtLnToLog10 = 1 / Math.Log(10.0);

        /// <summary>
        /// Calculates the numerator and denominator of the Log_10 back-off weights
        /// </summary>
        private void GetWgtBONumDen(NGramNode node, out double wgtBONum, out double wgtBODen)
        {
            // get the reverse context of the node: wrdsCxtReverse
            int[] wrdsCxtReverse = this.FindBackoffParent(node);

            // A null backoff history (unigram context) gives length 0, so the denominator uses
            // unigram estimates.
            int reverseContextLength = wrdsCxtReverse == null ? 0 : wrdsCxtReverse.Length;

            // number of words in the language model
            int numWords = new NGramNode(0, this.ngramTrie).FollowersIndexes.Count;

            // if every word is in the context
            if (node.FollowersIndexes.Count == numWords)
            {
                // A context followed by every vocabulary word leaves no mass to back off to.
                wgtBONum = 0.0;
                wgtBODen = 0.0;
                return;
            }

            // Followers whose P sum to 0.6 and whose lower-order P sum to 0.5 give num 0.4, den
            // 0.5, weight 0.8, log10 ≈ -0.097.
            List<double> numLogInputs = new List<double>(), denLogInputs = new List<double>();

            // iterate through all the words in the context
            NGramNode wrdIndexNode = new NGramNode(-1, this.ngramTrie);
            foreach (int wrdIndex in node.FollowersIndexes)
            {
                wrdIndexNode.Index = wrdIndex;

                // log_e(P(a_z))
                if (!float.IsNegativeInfinity(wrdIndexNode.LogProb))
                {
                    // Pruned followers (-Infinity) are left out of both sums, so their mass goes
                    // to backoff.
                    numLogInputs.Add(wgtLog10ToLn * wrdIndexNode.LogProb);

                    // log_e(P(a_z | A))
                    denLogInputs.Add(wgtLog10ToLn * this.Lgprb(wrdIndexNode.Word, wrdsCxtReverse, reverseContextLength));
                }
            }

            // 1 - sum(P(A))
            wgtBONum = 1.0 - Math.Exp(LogAddExact.LogAdd(numLogInputs));

            // 1 - sum(P(A_z | Z))
            wgtBODen = 1.0 - Math.Exp(LogAddExact.LogAdd(denLogInputs));

            // if the weight numerator is negative, set it to zero
            wgtBONum = wgtBONum < 0 ? 0 : wgtBONum;

            // if the weight denominator is negative, set it to zero
            wgtBODen = wgtBODen < 0 ? 0 : wgtBODen;
        }

        /// <summary>
        /// Find the backoff parent of the node, also known as the node's context.
        /// </summary>
        /// <param name="node">The node</param>
        /// <returns>The context</returns>
        private int[] FindBackoffParent(NGramNode node)
        {
            // Collects the node's words up to, but not including, the first word, most recent
            // first: "a b c" gives [c, b]; a unigram gives null. parentNode is a struct copy, so
            // node is not moved.
            int[] wrdsCxtReverse = null;

            NGramNode parentNode = node;

            Stack<int> words = new Stack<int>();

            // using a depth first search
            // go up the N-Gram trie to get its context..
            while (parentNode.ParentIndex != 0)
            {
                words.Push(parentNode.Word);

                parentNode.Index = parentNode.ParentIndex;
            }

            if (words.Count != 0)
            {
                wrdsCxtReverse = new int[words.Count];
                int count = words.Count - 1;

                while (words.Count != 0)
                {
                    wrdsCxtReverse[count--] = words.Pop();
                }
            }

            return wrdsCxtReverse;
        }

        /// <summary>
        /// Utility method to perform an operation on each node in the trie in breadth first order
        /// </summary>
        /// <param name="visit">Visit action</param>
        /// <param name="leafNodesFirst">True to visit the leaf nodes of the trie first</param>
        private void BreadthFirstVisitContexts(Action<NGramNode, int> visit, bool leafNodesFirst)
        {
            // One node view is reused; visit gets a copy, so a visitor moving its Index does not
            // disturb the loop. Level lvl holds n-grams of order lvl + 1.
            NGramNode nd = new NGramNode(-1, this.ngramTrie);
            for (int i = 0; i < this.ngramTrie.NumNgramsPerOrder.Count; i++)
            {
                int lvl;
                if (leafNodesFirst)
                {
                    lvl = this.ngramTrie.NumNgramsPerOrder.Count - i - 1;
                }
                else
                {
                    lvl = i;
                }

                foreach (var followers in this.ngramTrie.TrieLevelList[lvl])
                {
                    foreach (var index in followers)
                    {
                        nd.Index = index;
                        visit(nd, lvl + 1);
                    }
                }
            }
        }

        /// <summary>
        /// A utility class to store ngram counts of LM Models
        /// This class is duplicated here because it relies on LM and N-GramNode being structs..
        /// </summary>
        private class LMCountMetadata : ILMCountMetaData
        {
            /// <summary>
            /// NumNgramsPerOrderPerCount[k, c] counts order k+1 n-grams seen exactly c+1 times, for
            /// c below numMadDiscBins.
            /// </summary>
            public LMCountMetadata(int order, int numMadDiscBins)
            {
                this.NumNgramsPerOrder = new long[order];
                this.NumNgramsPerOrderPerCount = new long[order, numMadDiscBins];
                this.UnigramCount = new Dictionary<int, long>();
            }

            public long TotalUnigramCount { get; set; }

            public long[] NumNgramsPerOrder { get; set; }

            public long[,] NumNgramsPerOrderPerCount { get; set; }

            public Dictionary<int, long> UnigramCount { get; set; }
        }
    }
}
