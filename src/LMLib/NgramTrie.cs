namespace LMLib
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The n-gram trie: parallel arrays indexed by node index.
    /// Index 0 is the root, whose followers are the unigrams.
    /// </summary>
    internal class NgramTrie
    {
        private int lastIndex;

        /// <summary>
        /// Creates a trie with room for the root and every n-gram
        /// </summary>
        /// <param name="numNgramsPerOrder">The number of (k+1)-grams at index k</param>
        /// <param name="includeNgramCounts">Set to true to hold n-gram counts</param>
        public NgramTrie(List<int> numNgramsPerOrder, bool includeNgramCounts)
        {
            this.NumNgramsPerOrder = new List<int>(numNgramsPerOrder);

            int numNodes = 1 + numNgramsPerOrder.Sum();

            // only the n-grams below the top order have followers and back-off weights
            int numContexts = numNodes - numNgramsPerOrder[numNgramsPerOrder.Count - 1];

            this.LogProbs = new float[numNodes];
            this.ParentIndexes = new int[numNodes];
            this.Words = new int[numNodes];
            if (includeNgramCounts)
            {
                this.Counts = new int[numNodes];
            }

            this.LogBOWeights = new List<float>(new float[numContexts]);
            this.FollowersList = new List<List<int>>(new List<int>[numContexts]);
            this.TrieLevelList = new List<List<List<int>>>();
        }

        /// <summary>
        /// Hands out the next free node index
        /// </summary>
        public int NextIndex
        {
            get { return ++this.lastIndex; }
        }

        public float[] LogProbs { get; private set; }

        public int[] ParentIndexes { get; private set; }

        public int[] Words { get; private set; }

        public int[] Counts { get; private set; }

        public List<float> LogBOWeights { get; private set; }

        public List<List<int>> FollowersList { get; private set; }

        public List<int> NumNgramsPerOrder { get; private set; }

        /// <summary>
        /// Copies of the follower lists of the nodes at each depth, breadth first
        /// </summary>
        public List<List<List<int>>> TrieLevelList { get; private set; }

        /// <summary>
        /// Rebuilds TrieLevelList and NumNgramsPerOrder from the n-grams reachable from the root
        /// </summary>
        public void RefreshMetaData()
        {
            this.TrieLevelList = new List<List<List<int>>>(this.NumNgramsPerOrder.Count);

            List<List<int>> level = new List<List<int>>();
            this.AddFollowersCopy(level, 0);

            for (int k = 0; k < this.NumNgramsPerOrder.Count; k++)
            {
                this.TrieLevelList.Add(level);

                List<List<int>> nextLevel = new List<List<int>>();
                int numNgrams = 0;
                foreach (var followers in level)
                {
                    numNgrams += followers.Count;
                    foreach (var index in followers)
                    {
                        this.AddFollowersCopy(nextLevel, index);
                    }
                }

                this.NumNgramsPerOrder[k] = numNgrams;
                level = nextLevel;
            }
        }

        /// <summary>
        /// Drops the arrays and lists so that their memory can be freed
        /// </summary>
        public void CleanObject()
        {
            this.LogProbs = null;
            this.ParentIndexes = null;
            this.Words = null;
            this.Counts = null;
            this.LogBOWeights = null;
            this.FollowersList = null;
            this.NumNgramsPerOrder = null;
            this.TrieLevelList = null;
        }

        private void AddFollowersCopy(List<List<int>> level, int index)
        {
            if (index < this.FollowersList.Count && this.FollowersList[index] != null)
            {
                level.Add(new List<int>(this.FollowersList[index]));
            }
        }
    }
}
