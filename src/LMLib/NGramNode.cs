/*
 * A lightweight handle into an NgramTrie: it holds only the trie reference and an Index, and every
 * property reads or writes the trie's parallel arrays at that index. Callers in LM2 reuse one
 * handle and reassign Index to walk the trie without allocating. Because this is a struct, a copy
 * gets its own Index but shares the same trie data. The constructors that take a log probability
 * or a count claim the trie's NextIndex and fill that slot. Compare lets List.BinarySearch search
 * a followers list of node indexes by word id.
 */
namespace LMLib
{
    using System.Collections.Generic;

    public struct NGramNode : IComparer<int>
    {
        private NgramTrie ngramTrie;

        internal NGramNode(float logProb, float logBOWeight, int parentIndex, int word, NgramTrie ngramTrie)
            : this(ngramTrie)
        {
            int index = this.ngramTrie.NextIndex;

            this.Index = index;

            this.ngramTrie.LogProbs[index] = logProb;
            this.ngramTrie.ParentIndexes[index] = parentIndex;
            this.ngramTrie.Words[index] = word;

            // Only indexes below LogBOWeights.Count have backoff and followers slots; higher
            // indexes are leaves, matching the check in LM2.UpdateBackoffWeights.
            if (index < ngramTrie.LogBOWeights.Count)
            {
                ngramTrie.LogBOWeights[index] = logBOWeight;
                ngramTrie.FollowersList[index] = null;
            }
        }

        internal NGramNode(int count, int parentIndex, int word, NgramTrie ngramTrie)
            : this(ngramTrie)
        {
            int index = this.ngramTrie.NextIndex;

            this.Index = index;

            this.ngramTrie.Counts[index] = count;
            this.ngramTrie.ParentIndexes[index] = parentIndex;
            this.ngramTrie.Words[index] = word;

            if (index < ngramTrie.LogBOWeights.Count)
            {
                ngramTrie.FollowersList[index] = null;
            }
        }

        /// <summary>
        /// Does not touch the arrays: LM2 uses 0 for the root and -1 for "not found" or "set Index
        /// later".
        /// </summary>
        internal NGramNode(int index, NgramTrie ngramTrie)
            : this(ngramTrie)
        {
            this.Index = index;
        }

        private NGramNode(NgramTrie ngramTrie)
            : this()
        {
            this.ngramTrie = ngramTrie;
        }

        public int Index { get; set; }

        public int Count
        {
            get { return this.ngramTrie.Counts[this.Index]; }
            set { this.ngramTrie.Counts[this.Index] = value; }
        }

        public float LogBOWeight
        {
            get { return this.ngramTrie.LogBOWeights[this.Index]; }
            set { this.ngramTrie.LogBOWeights[this.Index] = value; }
        }

        public float LogProb
        {
            get { return this.ngramTrie.LogProbs[this.Index]; }
            set { this.ngramTrie.LogProbs[this.Index] = value; }
        }

        public NGramNode Parent
        {
            get { return new NGramNode(this.ngramTrie.ParentIndexes[this.Index], this.ngramTrie); }
            set { this.ngramTrie.ParentIndexes[this.Index] = value.Index; }
        }

        public int ParentIndex
        {
            get { return this.ngramTrie.ParentIndexes[this.Index]; }
            set { this.ngramTrie.ParentIndexes[this.Index] = value; }
        }

        public List<int> FollowersIndexes
        {
            get
            {
                // Past the end of FollowersList the node is a leaf, so this returns null; the
                // setter has no such guard.
                if (this.Index >= this.ngramTrie.FollowersList.Count)
                {
                    return null;
                }

                return this.ngramTrie.FollowersList[this.Index];
            }

            set
            {
                this.ngramTrie.FollowersList[this.Index] = value;
            }
        }

        public int Word
        {
            get { return this.ngramTrie.Words[this.Index]; }
            set { this.ngramTrie.Words[this.Index] = value; }
        }

        /// <summary>
        /// BinarySearch passes the list element, a node index, first and the searched word id
        /// second. The list must therefore be sorted by word id, which LM2.AddNGram maintains. For
        /// example, with words 3, 7 and 9, searching for 7 matches the middle entry.
        /// </summary>
        public int Compare(int index, int word)
        {
            return this.ngramTrie.Words[index].CompareTo(word);
        }
    }
}
