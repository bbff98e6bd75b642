using System;
using System.Collections.Generic;

namespace ZalriRex.Data
{
  public static class EnumExtension
  {
    /// <summary>
    /// The single-bit members set in a flags value, in ascending order (None and the
    /// combined members are not returned)
    /// </summary>
    public static IEnumerable<T> ToEnumerable<T>(this T value) where T : struct
    {
      ulong bits = Convert.ToUInt64(value);
      ulong done = 0;
      foreach (T item in Enum.GetValues(typeof(T)))
      {
        ulong v = Convert.ToUInt64(item);
        if (v != 0 && (v & (v - 1)) == 0 && (bits & v) == v && (done & v) == 0)
        {
          done |= v;
          yield return item;
        }
      }
    }
  }
}
