/*
 * Holds one context's state keyed by strings: its parent context's name, its child names, a log
 * probability per word, and an optional backoff weight. Setting BOWeight also marks it as present,
 * and RemoveBOWeight clears both the value and the flag.
 */
namespace LMLib
{
    using System.Collections.Generic;

    internal class LMContext
    {
        /// <summary>
        /// Kept apart from the value because 0.0 is a real weight and also the default, so only
        /// this flag tells "set to zero" from "never set".
        /// </summary>
        private bool BOWeightSet = false;
        private double BOWeightValue = 0.0;

        public double BOWeight 
        {
            get
            {
                return this.BOWeightValue;
            }

            set
            {
                this.BOWeightValue = value;
                this.BOWeightSet = true;
            }
        }

        public bool HasBOWeight
        {
            get
            {
                return this.BOWeightSet;
            }
        }

        public void RemoveBOWeight()
        {
            this.BOWeightValue = 0.0;
            this.BOWeightSet = false;
        }

        public string Parent;
        public HashSet<string> Children;

        public Dictionary<string, double> LogProbs;

        public LMContext(string ParentContext)
        {
            this.Children = new HashSet<string>();
            this.LogProbs = new Dictionary<string, double>();

            this.BOWeightValue = 0.0;
            this.BOWeightSet = false;

            this.Parent = ParentContext;
        }
    }
}
