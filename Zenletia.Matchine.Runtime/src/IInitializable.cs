/*
 * Declares a parameterless value-producing delegate and an interface that takes untyped
 * initialisation arguments.
 */
namespace Zenletia.Matchine.Runtime
{
	public delegate T SchematorDelegate<out T>();

	public interface IInitializable
	{
		void Init(params object[] prms);
	}
}
