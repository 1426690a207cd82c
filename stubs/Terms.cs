// Stand-in for the host program's API: a math expression as an array of terms in postfix order.
using System;

namespace SMath.Manager
{
    public enum TermType
    {
        Operator,
        Function,
        Bracket,
        Variable
    }

    public class Term
    {
        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ChildCount { get; }
    }

    public static class Functions
    {
        public const string Sqrt = "sqrt";
        public const string Nthroot = "nthroot";
        public const string Int = "int";
        public const string Abs = "abs";
        public const string Det = "det";
        public const string Mat = "mat";
    }

    public static class GlobalParams
    {
        public static char DecimalSymbol = '.';
        public static char ArgumentsSeparator = ',';
    }

    public static class Expression
    {
        /// <summary>
        /// Returns the operands of the term at index, left to right, each as its own postfix array,
        /// and sets count to the number of terms that they hold.
        /// </summary>
        public static Term[][] Split(Term[] terms, int index, out int count)
        {
            Term[][] operands = new Term[terms[index].ChildCount][];
            int end = index;
            for (int k = operands.Length - 1; k >= 0; k--)
            {
                // Walks left until the terms met so far form one whole operand.
                int start = end, open = 1;
                while (open > 0)
                {
                    start--;
                    open += terms[start].ChildCount - 1;
                }
                operands[k] = new Term[end - start];
                Array.Copy(terms, start, operands[k], 0, end - start);
                end = start;
            }
            count = index - end;
            return operands;
        }
    }
}
