namespace Zenletia.Common.AST
{
	/// <summary>
	/// Values of <see cref="Choice{T1, T2}.Kind"/>: 0 is an empty choice, 1 on the position of the
	/// value's type.
	/// </summary>
	public static class ChoiceKind
	{
		public const byte None = 0;
	}
}
