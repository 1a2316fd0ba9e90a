/*
 * Holds a field's letter and subfields, plus static helpers to fit strings to fixed widths and
 * keep a number's trailing digits.
 */
using System;
using System.Runtime.InteropServices;

namespace com.bratanix
{
    [Guid("753C73B3-74E8-4B10-A95B-2B404EFF6BB5")]
    public class Field
    {
        public char? Letter;
        public string[] Subfields;
        /// <summary>
        /// Indexes straight into Subfields, so a null array or a bad index throws.
        /// </summary>
        public string this[int index] => Subfields[index];
        public int Length => Subfields.Length;

        /// <summary>
        /// Order: null becomes empty, whitespace is removed unless spaces is set, padding is
        /// applied up to minLength, then the result is cut to maxLength. For example, Adjust("7",
        /// 3, 3, paddingChar: '0') gives "007", and left=true would give "700".
        /// </summary>
        public static string Adjust(string input, int maxLength, int minLength = 0, bool spaces = false, char paddingChar = ' ', bool left = false)
        {
            if (maxLength <= 0)
                input = string.Empty;
            else if (input == null)
                input = string.Empty;

            if (!spaces)
                input = Const.SWhitespace.Replace(input, string.Empty);
            if (minLength > input.Length)
                input = left ? input.PadRight(minLength, paddingChar) : input.PadLeft(minLength, paddingChar);

            return maxLength >= input.Length ? input : input.Substring(0, maxLength);
        }

        public static decimal LastDigits(decimal value, int digits)
        {
            decimal factor = (decimal)Math.Pow(10.0, digits);
            // Drops the fraction and keeps the low digits, e.g. value 12345.67 with digits 3 gives
            // 345.
            return Math.Floor(value) % factor;
        }
    }
}
