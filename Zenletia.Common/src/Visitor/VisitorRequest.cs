/*
 * Bit flags for visitor callbacks, in which All sets all five bits, giving 0b11111 or 31, and
 * Default is Visit alone.
 */
using System;

namespace Zenletia.Common.Visitor;

[Flags]
public enum VisitorRequest : int
{
	BeforeChildren  = 0b_00001,
	Visit           = 0b_00010,
	AfterChildren	= 0b_00100,
	EnterNode       = 0b_01000,
	ExitNode        = 0b_10000,
	All             = BeforeChildren | Visit | AfterChildren | EnterNode | ExitNode,
	Default			= Visit
}
