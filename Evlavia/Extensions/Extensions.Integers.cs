/*
 * Extension methods that turn loosely typed values into whole numbers and spell whole numbers out
 * in words. The object overload sends strings and doubles to their own overloads and gives
 * everything else to Convert.ToInt32. The string overload tries a strict parse first and falls
 * back to reading leading digits, calling itself for sign and padding. ToWords works by recursion,
 * breaking a number into millions, thousands, hundreds, tens and the words for numbers below
 * twenty.
 */
using System;


namespace Evlavia.Extensions
{
    public static partial class Extensions 
    {
        #region AsInt

        public static int AsInt(this object obj)
        {
                 // Strings and doubles are checked before the Convert fallback, so a string uses
                 // the lenient digit reading and a double is truncated (2.5 gives 2). A float
                 // still goes to Convert, which rounds, so 3.5f gives 4.
                 if (obj == null)    return 0;
            else if (obj is int)     return (int)obj;
            else if (obj is string)  return ((string)obj).AsInt();
            else if (obj is double)  return ((double)obj).AsInt();
            else
            {
                try 
                {
                    // A value that Convert can't handle, or one out of int range, throws here and
                    // ends as 0.
                    return Convert.ToInt32(obj);
                }
                
                catch 
                {
                    return 0; 
                }   
            }
        }

        public static int AsInt(this double value)
        {
            // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
            return (int)value;
        }

        public static int AsInt(this string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            try
            {
                // int.Parse uses the current culture and already accepts surrounding whitespace
                // and a leading sign, so the fallback only sees text that isn't a clean int.
                return int.Parse(text);
            }
            
            catch // Not a well-formed int, so fall back on VB6 semantics...
            {                
                char firstLetter = text[0];

                if (firstLetter == '-') // support negative numbers
                    return -(text.Substring(1)).AsInt();

                if (char.IsWhiteSpace(firstLetter))
                {
                    // Trimming and calling again lets padded text like " 12abc" reach the digit
                    // loop as "12abc".
                    return text.Trim().AsInt();
                }

                if (!(char.IsDigit(firstLetter)))
                {
                    // Text that starts with any other character, including '+' as in "+5x", gives
                    // 0.
                    return 0;
                }

                int result = firstLetter - '0';

                // Digits build up left to right until the first non-digit, so "12abc" goes 1, then
                // 12, and stops at 'a'.
                for (int i = 1; i < text.Length; i++)
                {
                    char letter = text[i];

                    if (!(char.IsDigit(letter)))
                    {
                        break;
                    }

                    result *= 10;    // base-10
                    result += (letter - '0'); 
                }

                return result;
            }
            
        }
        
        #endregion

        public static int OrIfLarger(this int number, int otherNumber)
        {
            // On a tie the first argument is returned, and it equals the second anyway.
            return number >= otherNumber ? number : otherNumber;
        }

        public static string ToWords(this int number)
        {
            if (number < 20)
            {
                if (number < 0)
                {
                    // int.MinValue has no positive int, so its millions and the rest are spelled
                    // apart.
                    if (number == int.MinValue)
                        return "minus " + ToWords(-(number / 1000000)) + " million " + ToWords(-(number % 1000000));
                    return "minus " + ToWords(-number);
                }

                switch (number)
                {
                    case  0: return "zero";
                    case  1: return "one";
                    case  2: return "two";
                    case  3: return "three";
                    case  4: return "four";
                    case  5: return "five";
                    case  6: return "six";
                    case  7: return "seven";
                    case  8: return "eight";
                    case  9: return "nine";
                    case 10: return "ten";
                    case 11: return "eleven";
                    case 12: return "twelve";
                    case 13: return "thirteen";
                    case 14: return "fourteen";
                    case 15: return "fifteen";
                    case 16: return "sixteen";
                    case 17: return "seventeen";
                    case 18: return "eighteen";
                    // Only 19 can reach default, because negatives were handled above and the
                    // value is below 20.
                    default: return "nineteen";
                }
            }


            string words;

            if (number < 100)
            {
                int rest;

                if      (number < 30) {words = "twenty";  rest = number - 20;}
                else if (number < 40) {words = "thirty";  rest = number - 30;}
                else if (number < 50) {words = "forty";   rest = number - 40;}
                else if (number < 60) {words = "fifty";   rest = number - 50;}
                else if (number < 70) {words = "sixty";   rest = number - 60;}
                else if (number < 80) {words = "seventy"; rest = number - 70;}
                else if (number < 90) {words = "eighty";  rest = number - 80;}
                else                  {words = "ninety";  rest = number - 90;}

                // The units are added only when they are not zero, so 50 gives "fifty" and 57
                // gives "fifty seven".
                if  (rest > 0)
                    words = words + " " + ToWords(rest);

            }

            else if (number < 1000)
            {
                int hundreds = number / 100;
                int rest = number % 100; 

                words = ToWords(hundreds) + " hundred";

                // 305 gives "three hundred and five" and 300 gives "three hundred".
                if (rest > 0)
                    words = words + " and " + ToWords(rest);
            }

            else if (number < 1000000)
            {
                int thousands = number / 1000;
                // This is the hundreds digit of the last three digits. For 2345 it gives "two
                // thousand three hundred and forty five", and for 2005 it gives "two thousand and
                // five".
                int hundreds = (number / 100) % 10;
                int rest = number % 100;

                words = ToWords(thousands) + " thousand";

                if (hundreds > 0)
                    words = words + " " + ToWords(hundreds) + " hundred";
                if (rest > 0)
                    words = words + " and " + ToWords(rest);
            }

            else
            {
                int millions = number / 1000000;
                int rest = number % 1000000;

                // The part above a million is spelled by the same method, so 1234567 gives "one
                // million" followed by the words for 234567.
                words = ToWords(millions) + " million";

                if (rest > 0)
                    words = words + " " + ToWords(rest);
            }

            return words;
        }
    }
}
