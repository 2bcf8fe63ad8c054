using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShopToolkit.Core
{
    /// <summary>One letter/number from a G-code block. Macro variables (#101, #1=5) keep Value null.</summary>
    public sealed class Word
    {
        public char Letter;
        public string Raw;
        public double? Value;

        /// <summary>
        /// A word counts as a macro exactly when it has no numeric value.
        /// </summary>
        public bool IsMacro => Value == null;

        /// <summary>Code key for lookup: "G01", "G81", "G5.1", "M03"; letter plus raw text when there is no value.</summary>
        public string CodeKey()
        {
            // Macro words keep their raw text, e.g. G#1 gives "G#1".
            if (Value == null) return Letter + Raw;
            double v = Value.Value;
            // Whole values are padded to two digits so G1 and G01 share one key; fractional values
            // keep one to three decimals, e.g. 5.1 gives "G5.1".
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
                return Letter + ((int)Math.Round(v)).ToString("00", CultureInfo.InvariantCulture);
            return Letter + v.ToString("0.0##", CultureInfo.InvariantCulture);
        }
    }

    public sealed class Block
    {
        public int LineNumber;       // 1-based
        public string Text;          // comments removed, blank lines dropped
        public readonly List<Word> Words = new List<Word>();
        public string Comment;       // first comment — usually the tool/op description
        public bool BlockDelete;     // starts with /

        public IEnumerable<Word> All(char letter)
        {
            foreach (var w in Words) if (w.Letter == letter) yield return w;
        }

        public Word First(char letter)
        {
            foreach (var w in Words) if (w.Letter == letter) return w;
            return null;
        }

        public bool Has(char letter) => First(letter) != null;
    }
}
