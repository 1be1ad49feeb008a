/*
 * Splits a command on spaces but keeps double-quoted text as one token with its quotes removed, so
 * load "a b" 7 gives load, a b and 7.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Emulated.Lib
{
    public static class Parsing
    {
        public static string[] parseStringToArray(string inputCommand)
        {
            List<string> myList = new List<string>();
            foreach (Match match in Regex.Matches(inputCommand, @"[\""].+?[\""]|[^ ]+"))
            {
                myList.Add(match.Value.Trim('"'));
            }

            return myList.ToArray();

        }
    }
}
