namespace Zenletia.Common.Tools.Matching;

/// <summary>
/// Environment passed along while matching; the matchers only hand it on.
/// </summary>
public interface IMatchContext
{
}
