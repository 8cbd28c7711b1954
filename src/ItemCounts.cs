using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal class ItemCounts
{
  /// <summary>
  /// Shared static map from name to count.
  /// </summary>
  internal static Dictionary<string, int> Counts;
}
