/*
 * Holds one shared static map from string keys to integer counts.
 */
using System.Collections.Generic;

internal class ItemCounts
{
  internal static Dictionary<string, int> Counts;
}
