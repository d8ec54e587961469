/*
 * Casts a value to T through ChangeType, parsing with the invariant culture rather than the
 * machine's.
 */
using System.Globalization;

namespace QuaraNo.Common.Convert;

public static class ConvertValue
{
  public static T To<T>(object value)
  {
    return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
  }
}
