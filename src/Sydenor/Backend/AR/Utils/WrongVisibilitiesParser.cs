/*
 * Reads a text file of integers, one per line, sorts them, and merges each run of consecutive
 * values into an inclusive Vector2Int range from start to end. An empty file yields an empty list.
 */
using System.Collections.Generic;
using System.IO;
using SydenorLib.Utils;
using UnityEngine;

namespace Sydenor.Backend.AR.Utils
{
    public static class WrongVisibilitiesParser
    {
        public static List<Vector2Int> ParseFromFile(string path)
        {
            List<int> values = new List<int>();
            string[] lines = File.ReadAllLines(path);
            foreach (var line in lines)
            {
                // int.Parse throws on a blank or non-numeric line, so one bad line aborts the
                // whole read.
                values.Add(int.Parse(line));
            }

            values.Sort();
            var result = CreateRanges(values);
            return result;
        }

        private static List<Vector2Int> CreateRanges(List<int> values)
        {
            if (values.IsNullOrEmpty())
                return new List<Vector2Int>();

            List<Vector2Int> result = new List<Vector2Int>();
            int start = values[0];
            int end = values[0];
            for (int i = 1; i < values.Count; i++)
            {
                // Example: 3,4,5,9 yields (3,5) and (9,9). A duplicate such as 3,3,4 yields (3,3)
                // and then (3,4), because the second 3 is not end + 1.
                if (values[i] == end + 1)
                {
                    end = values[i];
                }
                else
                {
                    result.Add(new Vector2Int(start, end));
                    start = values[i];
                    end = values[i];
                }
            }
            
            // The last open run is closed only here, after the loop ends.
            result.Add(new Vector2Int(start, end));
            return result;
        }
    }
}
