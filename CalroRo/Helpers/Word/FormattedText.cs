/*
 * Holds a run of text with styling flags, a colour and a font size, plus TablePoint, a pair of
 * integer coordinates X and Y.
 */
namespace CalroRo.Helpers.Word
{
    public class FormattedText
    {
        public string text;
        public bool bold;
        public bool itallic;
        public bool underline;
        public string colour;
        public double fontSize;

        public FormattedText(string text)
        {
            this.text = text;
        }
    }

    public struct TablePoint
    {
        public int X;
        public int Y;
    }
}
