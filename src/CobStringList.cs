/*
 * Holds a list of strings and turns it into one comma-separated line and back. The CommaText
 * getter quotes just those items the setter would otherwise split or misread, and the setter
 * undoes that quoting, so a list can travel as one text. AddPair builds name=value items for such
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brilara.Common
{
    /// <summary>
    /// List of strings read and written in the comma text format of the main program
    /// </summary>
    public class CobStringList : List<string>
    {
        public void AddPair(String Name, String Value)
        {
            Add(Name + "=" + Value);
        }

        public String CommaText
        {
            get
            {
                // A lone empty item is written as two quotes, because the loop would give an empty
                // text, which the setter reads back as an empty list.
                if (Count == 1 && this[0].Length == 0)
                    return "\"\"";

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < Count; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    // An item holding a blank, a control character, a comma or a quote is quoted
                    // and its quotes doubled, so say "hi" becomes "say ""hi""".
                    sb.Append(needsQuotes(this[i]) ? "\"" + this[i].Replace("\"", "\"\"") + "\"" : this[i]);
                }
                return sb.ToString();
            }
            set
            {
                // Assigning replaces the whole list, and leading blanks are skipped, so text made
                // only of blanks gives no items.
                Clear();
                int p = skipBlanks(value, 0);
                while (p < value.Length)
                {
                    StringBuilder item = new StringBuilder();
                    if (value[p] == '"')
                    {
                        // a quoted item runs to its closing quote, a doubled quote is one quote
                        p++;
                        // A quote followed by a second quote is kept as one quote and both are
                        // skipped. A quote with no closing quote takes the rest of the text.
                        while (p < value.Length && (value[p] != '"' || (p + 1 < value.Length && value[p + 1] == '"')))
                        {
                            item.Append(value[p]);
                            p += value[p] == '"' ? 2 : 1;
                        }
                        p++;
                    }
                    else
                    {
                        // An unquoted item ends at the first blank, control character or comma, so
                        // a b gives the two items a and b.
                        while (p < value.Length && value[p] > ' ' && value[p] != ',')
                            item.Append(value[p++]);
                    }
                    Add(item.ToString());

                    p = skipBlanks(value, p);
                    if (p < value.Length && value[p] == ',')
                    {
                        // A comma that is the last character stands for a trailing empty item, so
                        // IPC_CLOSE, gives two items.
                        if (p == value.Length - 1)
                            Add(String.Empty);
                        p = skipBlanks(value, p + 1);
                    }
                }
            }
        }

        private static bool needsQuotes(String s)
        {
            foreach (char c in s)
                if (c <= ' ' || c == ',' || c == '"')
                    return true;
            return false;
        }

        private static int skipBlanks(String s, int p)
        {
            while (p < s.Length && s[p] <= ' ')
                p++;
            return p;
        }
    }
}
