/*
 * Extracts the class name, method, params and id from a URL-decoded request string using regular
 * expressions instead of a JSON parser. JsonRequest combines the three Try methods and returns
 * null unless all of them succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using GarravanInterface_DataModel.JSON;

namespace BravaTia.JSON_RPC
{
    public static class JSONHelper
    {
        public static bool TryClassAndMethodeName         (string url, out string className, out string methodeName)
        {
            var result          = String.Empty;
            className           = result;
            methodeName         = result;

            // Requires exactly one whitespace character after the colon, as in "method":
            // "Ike.DisplayText", and stops lazily at the next quote.
            var match           = Regex.Match(url, "\"method\":\\s\".+?\"");
            
            if(match.Success)
            {
                result        = match.Value;
                result        = Regex.Replace(result, "\"method\":\\s\"", "", RegexOptions.None).Replace("\"","");
                // Splits at the first dot, so "Ike.DisplayText" gives class "Ike" and method
                // "DisplayText", while "a.b.c" gives "a" and "b.c". Without a dot both stay empty
                // and the method returns false.
                if (result.Contains('.'))
                {
                    className       = result.Remove(result.IndexOf('.') );
                    methodeName     = result.Remove(0, result.IndexOf('.') + 1);
                }
                
            }
            return className != String.Empty;
        }

        public static bool TryParamsList                 (string url,out List<string> paramsList)
        {

            paramsList = new List<string>();
            // Captures from "params": { up to the first closing brace, so nested objects are cut
            // short.
            var match           = Regex.Match(url, "(\"params\":\\s{.+?})");

            if (match.Success)
            {
                var result      = match.Value;
                result          = Regex.Replace(result, "(\"params\":\\s{)", "",   RegexOptions.None).Replace("}","");
                // Strips the "Property": labels, but the quotes around values stay:
                // {"Property":"Hi"} becomes the element "Hi" with its quotes.
                result          = Regex.Replace(result, "\"Property\":"  , "",   RegexOptions.None);

                paramsList      = result.Split(new[]{','}).ToList();
            }
            // Split always returns at least one element, so any match yields true, even {} with
            // one empty entry.
            return paramsList.Count > 0;
        }   
        
        public static bool TryID                        (string url, out int id)
        {
            var result          = String.Empty;
            id                  = -1;

            // The digits must be followed directly by the closing brace, as in "id": 5}.
            var match           = Regex.Match(url, "\"id\":\\s\\d+?}");

            if (match.Success)
            {
                result          = match.Value;
                result          = Regex.Replace(result, "\"id\":\\s", "", RegexOptions.None).Replace("\"","").Replace("}","");
                // int.TryParse fails on values outside the int range, leaving id 0 and returning
                // false.
                return int.TryParse(result, out id);
            }
            return false;
        }

      
        public static JSONRequest       JsonRequest             (string url)
        {
            string methode;
            string className;
            List<string> paramz;
            int id;

            // The checks short-circuit, so the later parses are skipped once one of them fails.
            if (!TryClassAndMethodeName(url, out className,out methode) || !TryParamsList(url,out paramz ) || !TryID(url,out id))
            {
                return null;
            }
            return new JSONRequest( url, className, methode, paramz, id);
        }
    }
}
