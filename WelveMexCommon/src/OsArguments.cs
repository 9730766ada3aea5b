/*
 * Turns a command-line argument array into a dictionary keyed by switch name. An argument that
 * starts with the prefix opens a key, and the plain arguments after it become that key's value.
 */
using System;
using System.Collections.Generic;

namespace WelveMex.Common
{
    public static class OsArguments
    {
        public static Dictionary<string, object> Parse(string[] args, string prefix = @"/")
        {
            if (args is null)  return null;

            var result = new Dictionary<string, object>();

            var keyString = string.Empty;
            foreach (var arg in args)
            {
                if (arg.StartsWith(prefix))
                {
                    keyString = arg.Substring(prefix.Length);
                    if (!result.ContainsKey(keyString))
                        result.Add(keyString, null);
                    continue;
                }

                // Before the first prefixed argument, keyString is empty and not yet a key, so
                // leading plain arguments are dropped. A bare prefix such as "/" does create the
                // empty-string key.
                if (!result.ContainsKey(keyString)) continue;

                if (result[keyString] is null)
                {
                    result[keyString] = arg;
                    continue;
                }

                // A second value turns the stored string into a List<string>. For example, "/f a"
                // gives f → "a", "/f a b" gives f → ["a","b"], and "/f" alone gives f → null. A
                // repeated "/f a /f b" also collects ["a","b"], because the existing key is kept.
                List<string> valueList = null;
                var value = result[keyString] as string;
                if (value != null)
                {
                    valueList = new List<string> { value };
                    result[keyString] = valueList;
                }
                else if (result[keyString] is List<string>) valueList = result[keyString] as List<string>;
                else throw new Exception();
                valueList.Add(arg);
            }

            return result;
        }
    }
}
