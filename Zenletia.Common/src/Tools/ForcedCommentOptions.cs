/*
 * Three choices, None, StartToken and EndToken, numbered 0 to 2.
 */
namespace Zenletia.Common.Tools;

public enum ForcedCommentOptions
{
	None = 0,
	StartToken = 1,
	EndToken = 2,
}
