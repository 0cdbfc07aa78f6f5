/*
 * Internal owners that are given a Buffer through a write-only property.
 */
namespace Zenletia.Parsers.Coco;

internal interface IBufferOwner
{
	Buffer Buffer { set; }
}
