/*
 * Parses multi-line key=value text into a dictionary. A line without '=' continues the value of
 * the previous key, and '\=' stands for a literal '=' that does not split.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MicrosoftDynamicsConnector
{
    public class MultilineParameters
    {
        public static Dictionary<string,string> ExtractParameters(string processedParams)
        {
            Dictionary<string, string> paramsTable = new Dictionary<string, string>();
            if (processedParams != null)
            {
                // The escaped '\=' is hidden behind a placeholder so that it neither splits a key
                // from its value nor makes a line look like a new key. It is turned back into '='
                // in the value.
                processedParams = processedParams.Replace(@"\=", "[[equals]]");
            }
            if (!string.IsNullOrWhiteSpace(processedParams))
            {
                string[] parameters = processedParams.Split('\n');
                string lastKey = "";
                for (int i = 0; i < parameters.Length; i++)
                {
                    string param = parameters[i];
                    // Only the first '=' splits, so 'a=b=c' gives key 'a' and value 'b=c'. A
                    // repeated key makes Add throw.
                    if (param.Contains('='))
                    {
                        string key = param.Substring(0, param.IndexOf('=')).Trim();
                        string val = param.Substring(param.IndexOf('=') + 1, param.Length - param.IndexOf('=') - 1)
                            .TrimStart(new char[] { ' ' })
                            .TrimEnd(new char[] { '\r' })
                            .Replace("[[equals]]", "=");


                        val = val.Replace("<text>", "").Replace("</text>", "");
                        paramsTable.Add(key, val);
                        // Remembered so that following lines without '=' are appended to this key,
                        // joined by a newline. Such lines are dropped if no key has appeared yet.
                        lastKey = key;
                    }
                    else if (!string.IsNullOrWhiteSpace(lastKey))
                    {
                        //Put the original value back in (with the \= replaced with '='
                        paramsTable[lastKey] += "\n" + parameters[i].TrimStart(new char[] { ' ' })
                            .TrimEnd(new char[] { '\r' })
                            .Replace("[[equals]]", "=")
                            .Replace("<text>", "")
                            .Replace("</text>", "");
                    }
                }
            }

            return paramsTable;
        }
    }
}
