/*
 * Breaks an object into schematic items and clones it with one item replaced.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime
{
	public interface ISchematizer
	{
		IEnumerable<SchItem<TParam>> Schematize<TParam>(object toSchematize);

		object? CloneAndReplace<TParam>(object toClone, SchItem<TParam> item);
	}
}
