/*
 * Defines text subfields that store only the first length characters of their input and return
 * them from ToString.
 */
namespace com.bratanix
{
    using System;

    public abstract class SubField
    {
    }

    public class TextSubField : SubField
    {
        private string Text { get; }

        public TextSubField(string text, int length) => Text = text.Substring(0, Math.Min(length, text.Length));

        public override string ToString() => Text;
    }

    public class TextWithoutSpacesSubField : SubField
    {
        private string Text { get; }

        /// <summary>
        /// Const.SWhitespace matches are removed before cutting, so length counts only the
        /// remaining characters.
        /// </summary>
        public TextWithoutSpacesSubField(string text, int length)
        {
            text = Const.SWhitespace.Replace(text, string.Empty);
            Text = text.Substring(0, Math.Min(length, text.Length));
        }

        public override string ToString() => Text;
    }
}
