/*
 * Tests the string, number and command-line helpers by feeding them small inputs and comparing
 * exact results. The cases cover quoting rules, lenient number parsing, number words, substring
 * editing, code-point handling and a cursor-based StringParser whose calls are made in order over
 * one string.
 */
using System.Linq;
using System.Text;
using Evlavia.CommandLine;
using Evlavia.Extensions;
using Xunit;

namespace DradaRio.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void ArgumentsSplitWithQuotes()
        {
            // Quotes group spaces, and "" yields an empty argument. In a"b c"d the closing quote
            // ends the argument "ab c", so "d" becomes a separate one.
            Assert.Equal(new[] { "src", "my folder", "", "ab c", "d", "/o:v" }, Arguments.List("  src \"my folder\" \"\" a\"b c\"d   /o:v "));
        }

        [Fact]
        public void Conversions()
        {
            // Leading digits are read and the rest is ignored. A leading space or "-" is accepted,
            // while "+" gives 0.
            Assert.Equal(12, "12abc".AsInt());
            Assert.Equal(-7, "-7x".AsInt());
            Assert.Equal(12, " 12abc".AsInt());
            Assert.Equal(0, "+5x".AsInt());
            // A boxed double is truncated, so 2.9 gives 2, and null gives 0.
            Assert.Equal(2, ((object)2.9).AsInt());
            Assert.Equal(0, ((object)null).AsInt());
            // The number may sit inside other text. "1-2" is not one number, so the result is NaN.
            Assert.Equal(-1.5e2, "x-1.5e2y".AsDouble());
            Assert.True(double.IsNaN("1-2".AsDouble()));
            Assert.Equal(3.5, (-3.5).Absolute());
            Assert.Equal(9, 4.OrIfLarger(9));
            Assert.Equal("two thousand three hundred and forty five", 2345.ToWords());
            Assert.Equal("one million two hundred and thirty four thousand five hundred and sixty seven", 1234567.ToWords());
            Assert.Equal("minus fifty", (-50).ToWords());
            // int.MinValue has no positive int counterpart, yet its words are still expected.
            Assert.Equal("minus two thousand one hundred and forty seven million four hundred and eighty three thousand six hundred and forty eight", int.MinValue.ToWords());
        }

        [Fact]
        public void StringHelpers()
        {
            // Cut(2, 2) removes two characters starting at index 2, removing "cd".
            Assert.Equal("abef", "abcdef".Cut(2, 2));
            // The separator is not doubled when the text already ends with it.
            Assert.Equal("a/b", "a/".Append("/", "b"));
            Assert.Equal("x", ((string)null).Append("x"));
            Assert.Equal("a,c", "a".AppendIfNotContained("c", ","));
            Assert.Equal("key", "key=value".AllTextUpTo("="));
            Assert.Equal("value", "key=value".AllTextAfter("="));
            Assert.Null("key".AllTextAfter("="));
            Assert.Equal("Today is", "Today is sunday".AllButLastWord(" "));
            Assert.Equal("sunday", "Today is sunday".LastWord(" "));
            Assert.True("a=b=c".SplitInTwo("=", out string before, out string after));
            Assert.Equal(("a", "b=c"), (before, after));
            Assert.Equal("ab", "a1b2".FilterThroughChars("ab"));
            Assert.Equal("12", "a1b2".FilterOutChars("ab"));
            Assert.Equal("Hello World", "HELLO world".ToTitleCase());
            Assert.Equal(3, "kitten".LevenshteinDistance("sitting"));
            Assert.True("Hello".Contains("ELL", System.StringComparison.OrdinalIgnoreCase));
            Assert.Equal("ababab", "ab".Repeat(3));
            Assert.Equal("hEYo", "hello".ReplaceAt(1, 3, "EY"));
            Assert.Equal("X", "abc".ReplaceAt(0, 10, "X"));
            // The end index is inclusive: indexes 1 to 3 cover "bcd".
            Assert.Equal("aXef", "abcdef".ReplaceBetween(1, 3, "X"));
            // The result, ellipsis included, is 5 characters long.
            Assert.Equal("ab...", "abcdefgh".TruncateAfter(5, "..."));
            Assert.Equal("a-b", "a1b".RegexReplace(@"\d", "-"));
            Assert.Equal("abc".JenkinsOneTimeHash(), "abc".JenkinsOneTimeHash());
            Assert.NotEqual("abc".JenkinsOneTimeHash(), "abd".JenkinsOneTimeHash());
            // With no characters, the hash is expected to be 0.
            Assert.Equal(0u, "".JenkinsOneTimeHash());

            var builder = new StringBuilder("  text\t\n");
            builder.Trim();
            Assert.Equal("text", builder.ToString());
            Assert.True(builder.EndsWith("xt") && builder.StartsWith('t') && !builder.IsNullOrEmpty());
            Assert.Equal("text+more", builder.Append("+", "more").ToString());

            string pair = "a\U0001F600b";
            // The emoji is a surrogate pair, so the string has 4 UTF-16 units but 3 code points.
            Assert.Equal(3, pair.Utf32Length());
            Assert.Equal(0x1F600, pair.Substring(1).Utf32());
            Assert.Equal(new[] { "a", "\U0001F600", "b" }, pair.Utf32Codepoints().ToArray());
            Assert.Equal("a\uD83D,\uDE00", pair.Utf32Left(2));
        }

        [Fact]
        public void StringParserReadsFields()
        {
            // Each read advances one shared cursor, so the calls below must stay in this order.
            var parser = new StringParser("name: (a,b),c -- rest");
            Assert.Equal("name", parser.ReadToConsume(':'));
            parser.SkipWhiteSpace();
            // The comma inside the parentheses does not end the field, and the parentheses are
            // left out of the result.
            Assert.Equal("a,b", parser.ReadTo(",", "(", ")"));
            parser.Skip(',');
            Assert.Equal('c', parser.PeekChar());
            // The result keeps the trailing space before "--", and "--" is consumed, leaving "
            // rest".
            Assert.Equal("c ", parser.ReadToWordConsume("--"));
            Assert.True(parser.StartsWith(" re"));
            parser.Skip(' ', '\t');
            // Peek and PeekChar look ahead without moving the cursor, so ReadTo still returns all
            // of "rest".
            Assert.Equal("re", parser.Peek(2));
            // When the stop character is absent, ReadTo returns everything left.
            Assert.Equal("rest", parser.ReadTo('!'));
            Assert.True(parser.EOS);
            // Past the end, ReadTo gives null and ReadChar gives '\0'.
            Assert.Null(parser.ReadTo('x'));
            Assert.Equal('\0', parser.ReadChar());
        }
    }
}
