/*
 * Treats a null sequence the same as one with no items.
 */
namespace QuaraNo.Common.Collections;

public static class EnumerableExtensions
{
  public static bool IsEmpty<T>(this IEnumerable<T>? items)
  {
    return items == null || !items.Any();
  }
}
