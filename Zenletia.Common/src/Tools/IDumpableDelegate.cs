/*
 * Internal delegates that can write a dump to a TextWriter given by the caller.
 */
using System.IO;

namespace Zenletia.Common.Tools;

internal interface IDumpableDelegate
{
	void Dump(TextWriter output);
}
