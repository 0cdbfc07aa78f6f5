/*
 * Bit flags in which Around combines Above and Below, and All combines all three.
 */
namespace Zenletia.Common.Tools;

[Flags]
public enum ExtractOptions
{
	None    = 0b000,
	Above   = 0b001,
	Inside  = 0b010,
	Below   = 0b100,
	Around  = 0b101,
	All     = 0b111,
}
