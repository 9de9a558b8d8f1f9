namespace LMExample
{
    using System;
    using System.Globalization;
    using System.Linq;
    using LMLib;

    /// <summary>
    /// Scores a sentence with an ARPA model; with a threshold, prunes the model and writes it out
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LMExample model.arpa \"sentence\" [threshold]");
                return 1;
            }

            LM2 lm = new LM2();
            lm.LoadModel(args[0]);

            string[] words = args[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double total = 0;
            for (int i = 0; i < words.Length; i++)
            {
                if (!lm.FInVocab(words[i]))
                {
                    Console.WriteLine(words[i] + "\tnot in the model, skipped");
                    continue;
                }

                // up to Order-1 words before it, the nearest first, stopping at a word not in the model
                string[] context = words.Take(i).Reverse().Take(lm.Order - 1).TakeWhile(lm.FInVocab).ToArray();
                double logProb = lm.Lgprb(words[i], context);
                total += logProb;
                Console.WriteLine(words[i] + "\t" + logProb.ToString("F6", CultureInfo.InvariantCulture));
            }

            Console.WriteLine("total\t" + total.ToString("F6", CultureInfo.InvariantCulture));

            if (args.Length > 2)
            {
                lm.Prune(double.Parse(args[2], CultureInfo.InvariantCulture));
                lm.SaveModelARPA(Console.Out);
            }

            return 0;
        }
    }
}
