/*
 * Bit flags in which the order sits in the low two bits, followed by Manual and then the
 * direction; the combined members each join one order with one direction.
 */
using System;

namespace Zenletia.Common.Visitor;

[Flags]
public enum Traversal : int
{
	PreOrder = 0b_0001,
	PostOrder = 0b_0010,
	Manual = 0b_0100,
	LeftRight = 0b_1000,
	RightLeft = 0b_1_0000,
	PreOrderLeftRight = 0b_0000_1001,
	PreOrderRightLeft = 0b_0001_0001,
	PostOrderLeftRight = 0b_0000_1010,
	PostOrderRightLeft = 0b_0001_0010,
}
