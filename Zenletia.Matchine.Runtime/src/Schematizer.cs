/*
 * Flattens lists and strings into a stream of SchItem leaves of a requested type, and rebuilds a
 * copy with chosen positions replaced. Each schematizer yields a length header with data -1, then
 * one item per element with its position as data. An item whose value is not of the requested type
 * is flattened again by Schematizer, and dropped if its type has no schematizer. CloneAndReplace
 * writes item values back at their positions and skips the header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenletia.Matchine.Runtime
{
  /// <summary>
  /// Holds either a finished value of type T or, in toSchematize, an object still to be flattened;
  /// a null toSchematize marks a leaf.
  /// </summary>
  public abstract class SchItem<T>
  {
    public T value;
    public object toSchematize;

    protected SchItem()
    {
    }
  }

  public sealed class SchItem<T, U> : SchItem<T>
  {
    public U data;

    internal SchItem(T value, U data)
    {
      this.value = value;
      this.data = data;
    }

    internal SchItem(object toSchematize, U data)
    {
      this.toSchematize = toSchematize;
      this.data = data;
    }
  }

  public class StringSchItem : SchItem<string>
  {
    public int id;
  }

  public class Schematizer
  {
    public IEnumerable<SchItem<T>> Schematize<T>(object o)
    {
      // o must not be null, since its runtime type selects the schematizer.
      var sch = GetSchematizer(o);
      // An object with no schematizer holds no items of its own.
      return sch == null ? Enumerable.Empty<SchItem<T>>() : sch.Schematize<T>(o);
    }

    private static readonly ConcurrentDictionary<Type, ISchematizer> schematizers = new();

    /// <summary>
    /// Strings get Schematizer2 and List&lt;T&gt; gets Schematizer1&lt;T&gt;; other types get null.
    /// </summary>
    private ISchematizer GetSchematizer(object o)
    {
      // The cache is static and keyed by runtime type, so all Schematizer instances share it.
      // Types with no schematizer are cached as null too.
      return schematizers.GetOrAdd(o.GetType(), static type =>
        type == typeof(string) ? new Schematizer2()
        : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
          ? (ISchematizer)Activator.CreateInstance(typeof(Schematizer1<>).MakeGenericType(type.GetGenericArguments()))
          : null);
    }
  }

  public abstract partial class BaseSchematizer<T> : ISchematizer
  {
    /// <summary>
    /// A new Schematizer is passed in to flatten nested values.
    /// </summary>
    IEnumerable<SchItem<TParam>> ISchematizer.Schematize<TParam>(object toSchematize) => Schematize<TParam>(new Schematizer(), toSchematize);

    /// <summary>
    /// The single item is wrapped in an array so the list overload handles it.
    /// </summary>
    object ISchematizer.CloneAndReplace<TParam>(object toClone, SchItem<TParam> item) => CloneAndReplace<TParam>(toClone, new[] { item });

    /// <summary>
    /// A value that is a TParam gives a leaf; any other value is left for Schematizer to flatten.
    /// </summary>
    protected static SchItem<TParam> SchResult<TParam, TValue, TData>(TValue value, TData data)
      => value is TParam v ? new SchItem<TParam, TData>(v, data) : new SchItem<TParam, TData>((object)value, data);

    protected abstract IEnumerable<SchItem<TParam>> Schematize<TParam>(T toSchematize);

    /// <summary>
    /// Leaves pass through in order; any other item is replaced, depth-first, by what its object
    /// flattens to. A null element fails the TParam test in SchResult, so it arrives with a null
    /// toSchematize and is yielded as a leaf holding default. toSchematize must be a T, or the cast
    /// throws.
    /// </summary>
    public IEnumerable<SchItem<TParam>> Schematize<TParam>(Schematizer sch, object toSchematize)
    {
      foreach (var item in Schematize<TParam>((T)toSchematize))
      {
        if (item.toSchematize == null)
          yield return item;
        else
          foreach (var item2 in sch.Schematize<TParam>(item.toSchematize))
            yield return item2;
      }
    }

    protected abstract T CloneAndReplace<TParam>(T toClone, IList<SchItem<TParam>> items);

    public object CloneAndReplace<TParam>(object toClone, IList<SchItem<TParam>> items)
    {
      return CloneAndReplace<TParam>((T)toClone, items);
    }
  }

  public class Schematizer1<T> : BaseSchematizer<List<T>>
  {
    protected override IEnumerable<SchItem<TParam>> Schematize<TParam>(List<T> s)
    {
      // Example: List<int> {7, 8} with TParam int yields (2, -1), (7, 0), (8, 1). With TParam
      // string, none of these are strings, so each goes to Schematizer, finds no schematizer for
      // int, and nothing is yielded.
      yield return SchResult<TParam, int, int>(s.Count, -1);

      var i = 0;
      foreach (var item in s)
      {
        int position = i;
        i = position + 1;
        yield return SchResult<TParam, T, int>(item, position);
      }
    }

    protected override List<T> CloneAndReplace<TParam>(List<T> toClone, IList<SchItem<TParam>> items)
    {
      List<T> result = new List<T>(toClone);
      // Every item must be SchItem<TParam, int>, otherwise the foreach cast throws; the count
      // header (data -1) has no element slot and is skipped.
      foreach (SchItem<TParam, int> item in items)
        if (item.data >= 0)
          result[item.data] = (T)(object)item.value;

      return result;
    }
  }

  public class Schematizer2 : BaseSchematizer<string>
  {
    protected override string CloneAndReplace<TParam>(string toClone, IList<SchItem<TParam>> items)
    {
      // The builder is made only on the first positional item, so with none the same string
      // instance comes back. Example: "abc" with ('x', 1) gives "axc".
      StringBuilder builder = null;
      foreach (SchItem<TParam, int> item in items)
      {
        if (item.data >= 0)
        {
          if (builder == null)
            builder = new StringBuilder(toClone);

          builder[item.data] = (char)(object)item.value;
        }
      }

      return builder == null ? toClone : builder.ToString();
    }

    protected override IEnumerable<SchItem<TParam>> Schematize<TParam>(string toSchematize)
    {
      // With TParam char, "hi" yields only ('h', 0) and ('i', 1), because the int header is not a
      // char and flattens to nothing.
      yield return SchResult<TParam, int, int>(toSchematize.Length, -1);

      var i = 0;
      foreach (char item in toSchematize)
      {
        int position = i;
        i = position + 1;
        yield return SchResult<TParam, char, int>(item, position);
      }
    }
  }
}
