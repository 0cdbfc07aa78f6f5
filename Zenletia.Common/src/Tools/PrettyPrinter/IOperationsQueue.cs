/*
 * An internal queue that accepts print operations either one at a time or as an array.
 */
namespace Zenletia.Common.Tools.PrettyPrinter;

internal interface IOperationsQueue
{
	void Post(PrintOp[] ops);
	void Post(PrintOp op);
}
