/*
 * Maps a key to a delegate, and its in and out variance allow wider keys and narrower delegates to
 * be substituted.
 */
namespace Zenletia.Common.Visitor;

public interface IDelegateProvider<in TKey, out TDelegate>
{
	TDelegate GetDelegate(TKey key);
}
