/*
 * Splits a string into arguments in one pass with two flags. The parameterless overload feeds in
 * the process's own command line and drops its first token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evlavia.CommandLine
{
  public static class Arguments
  {
    public static List<String> List(string argumentLine)
    {
      var items = new List<String>();
      var item = new StringBuilder();
      var quoted = false;
      var itemOpen = false;
      // itemOpen means an item has begun; quoted means whitespace is kept as part of it.
      foreach (char c in argumentLine)
      {
        if (itemOpen)
        {
          if (c == '"')
          {
            // A closing quote ends the item at once, so "" yields an empty argument, and a"b c"d
            // gives "ab c" then "d".
            if (quoted)
            {
              items.Add(item.ToString());
              item.Clear();
              quoted = false;
              itemOpen = false;
            }
            else
            {
              quoted = true;
            }
          }
          else if (Char.IsWhiteSpace(c) && !quoted)
          {
            items.Add(item.ToString());
            item.Clear();
            itemOpen = false;
          }
          else
          {
            item.Append(c);
          }
        }
        else
        {
          if (Char.IsWhiteSpace(c)) continue;

          if (c == '"')
          {
            quoted = true;
            itemOpen = true;
          }
          else
          {
            itemOpen = true;
            item.Append(c);
          }
        }
      }

      // Only a non-empty pending item is added, so an unclosed empty quote yields nothing.
      if (item.Length > 0) items.Add(item.ToString());
      return items;
    }


    public static List<String> List()
    {
      var items = List(System.Environment.CommandLine);
      items.RemoveAt(0);
      return items;
    }
  }
}
