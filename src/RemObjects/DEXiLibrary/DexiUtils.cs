/*
 * Small helpers for bit flags held in ints, culture-invariant integer text, decimal formatting of
 * doubles, and counting lists that may be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DexiUtils
{
  // *** Utils ***
  public static class Utils
  {
    public static int AddFlag(int aFlags, int aFlag) => aFlags | aFlag;

    /// <summary>
    /// Clears only aFlag's bits; for example, RemoveFlag(17, 16) is 1.
    /// </summary>
    public static int RemoveFlag(int aFlags, int aFlag) => aFlags & ~aFlag;

    /// <summary>
    /// True if any bit is shared; for example, HasFlag(17, 3) is true through bit 1.
    /// </summary>
    public static bool HasFlag(int aFlags, int aFlag) => (aFlags & aFlag) != 0;

    public static string IntToStr(int aValue) => aValue.ToString(CultureInfo.InvariantCulture);

    // aDecimals < 0: as many decimals as needed
    public static string FltToStr(double aValue, int aDecimals, IFormatProvider aFormat) =>
      aDecimals < 0 ? aValue.ToString(aFormat) : aValue.ToString("F" + IntToStr(aDecimals), aFormat);

    /// <summary>
    /// A null list counts as zero.
    /// </summary>
    public static int ListCount<T>(List<T> aList) => aList == null ? 0 : aList.Count;
  }
}
