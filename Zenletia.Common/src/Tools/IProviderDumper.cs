/*
 * Internal providers that produce a dump when given only a name string.
 */
namespace Zenletia.Common.Tools;

internal interface IProviderDumper
{
	void Dump(string name);
}
