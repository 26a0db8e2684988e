/*
 * Parses configuration text into enum values or primitive numbers, trying decimal first and then
 * hexadecimal.
 */
using System;
using System.Linq;

namespace Communication.Devices
{
  public static class EnumUtils
  {
    public static T? Parse<T>(string input) where T : struct
    {
      if (!typeof(T).IsEnum)
      {
        throw new ArgumentException("Generic Type 'T' must be an Enum");
      }

      // Names match ignoring case and outer spaces; an empty or unknown name returns null rather
      // than throwing.
      if (!string.IsNullOrEmpty(input) && Enum.GetNames(typeof(T)).Any(e => e.Trim().ToUpperInvariant() == input.Trim().ToUpperInvariant()))
      {
        return (T)Enum.Parse(typeof(T), input, true);
      }

      return null;
    }
  }

  public static class NumericUtils
  {
    public static T Parse<T>(string s)
    {
      bool success = false; T value = default(T);

      if (!typeof(T).IsPrimitive) { throw new ArgumentException("Target type must be primitive"); }
      foreach (int @base in (new int[] { 10, 16 }))
      {
        try
        {
          // For int this calls Convert.ToInt32(s, 10), then ToInt32(s, 16) if that throws, so 10
          // stays ten, 1F gives 31, and failure in both bases returns default. Types without a
          // conversion by base (double, float, bool, char) take the invariant text form.
          string method = "To" + typeof(T).Name;
          var by_base = typeof(Convert).GetMethod(method, new Type[] { typeof(string), typeof(int) });
          value = by_base != null ? (T)by_base.Invoke(null, new object[] { s, @base }) : (T)Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
          success = true;
        }
        catch (Exception) { success = false; }
        if (success) { break; }
      }
      return value;
    }
  }
}
