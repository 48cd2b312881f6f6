/*
 * Converts any object to a double, returning NaN instead of throwing on null or failed conversion,
 * and gives absolute values.
 */
using System;

namespace Evlavia.Extensions
{
    public static
    class DoubleExtensions    
    {
        public
        static
        double AsDouble(this object obj)
        {
            if(obj == null)  return double.NaN;
            if(obj is double)return (double) obj;

            try{
                if(obj is string){
                    string val = (string) obj;
                    val        = val.FilterThroughChars("+-.0123456789eE");
                    // Parse throws on an empty or malformed remainder such as "1-2", and the catch
                    // below turns that into NaN.
                    return double.Parse(val);
                }

                return Convert.ToDouble(obj);
            }catch {
                return double.NaN;
            } 
        }

        public
        static
        double Absolute(this double value)
        {
            // NaN fails the comparison and comes back unchanged.
            return value < 0 ? -value : value;
        }

    }
}
