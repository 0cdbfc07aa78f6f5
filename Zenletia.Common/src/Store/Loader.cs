/*
 * Wraps an IRepoLoader so an item can be loaded by name either way round. Load prefers the
 * loader's synchronous path and falls back to blocking on its asynchronous one. LoadAsync prefers
 * the asynchronous path and falls back to the synchronous one. Static helpers read an item's
 * flavor or encoding from a LoaderHost, and the nested structs turn such settings into metadata
 * key and value pairs.
 */
using System.Text;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
  /// <summary>
  /// Instances of this class represent a loading strategy.
  /// </summary>
  public struct Loader
  {
    public const long EncodingKey = 637284361890943808L;
    public const long DefaultEncodingKey = 637908154927348023L;
    public const long FlavorKey = 637284361899247989L;

    private readonly IRepoLoader loader;

    internal Loader (IRepoLoader loader) => this.loader = loader;
    /// <summary>
    /// A default Loader wraps nothing, and Load and LoadAsync dereference the wrapped loader, so
    /// they need a non-default instance.
    /// </summary>
    public bool IsDefault => loader == null;

    static Exception NullLoader(string itemName) => new NullReferenceException ("null result loading '" + itemName + "'.");

    internal readonly LoaderResult Load(string itemName, in LoadContext context)
    {
      // When the synchronous path declines, the caller blocks on the asynchronous result; an empty
      // result from either path throws.
      if (!loader.Load (itemName, in context, out var result))
        result = loader.LoadAsync(itemName, in context).Result;
      if (result.IsEmpty) throw NullLoader (itemName);
      return result;
    }

    internal readonly Task<LoaderResult> LoadAsync(string itemName, in LoadContext context)
    {
      var resultTask = loader.LoadAsync(itemName, in context);
      // A null task means no asynchronous path: a declined synchronous load then throws, and a
      // non-empty synchronous result is wrapped in a completed task.
      if (resultTask == null)
      {
        if (!loader.Load (itemName, in context, out var result)) throw NullLoader(itemName);
        if (!result.IsEmpty) resultTask = Task.FromResult (result);
      }
      return resultTask;
    }

    /// <summary>
    /// Each helper returns null when the host is null or the stored value is not of the expected
    /// type.
    /// </summary>
    public static string? GetFlavor(LoaderHost? host, string itemName) => host?.GetValue(itemName, FlavorKey) as string;
    public static System.Text.Encoding? GetEncoding(LoaderHost? host, string itemName) => host?.GetValue(itemName, EncodingKey) as System.Text.Encoding;
    public static System.Text.Encoding? GetDefaultEncoding(LoaderHost? host) => host?.GetValue (null, DefaultEncodingKey) as System.Text.Encoding;

    public struct Flavor(string? name, string? extensionOrPath)
    {
      internal readonly string? name = name;
      internal readonly string? path = extensionOrPath;

      /// <summary>
      /// Reuses FlavorKey with its name set to the extension or path, and makes the flavor name the
      /// value.
      /// </summary>
      public static implicit operator (ItemMetadata.Key key, object? value)(Flavor f) => ((ItemMetadata.Key) FlavorKey with { name = f.path }, f.name);
    }

    public struct Encoding(System.Text.Encoding? value, string? extensionOrPath)
    {
      internal readonly System.Text.Encoding? value = value;
      internal readonly string? path = extensionOrPath;

      public static implicit operator (ItemMetadata.Key key, object? value)(Encoding e) => ((ItemMetadata.Key) EncodingKey with { name = e.path }, e.value);
    }

    public struct DefaultEncoding (System.Text.Encoding? value)
    {
      internal readonly System.Text.Encoding? value = value;

      /// <summary>
      /// Uses DefaultEncodingKey with no name, which GetDefaultEncoding reads.
      /// </summary>
      public static implicit operator (ItemMetadata.Key key, object? value)(DefaultEncoding e) => ((ItemMetadata.Key) DefaultEncodingKey with { name = null }, e.value);
    }
  }

}
