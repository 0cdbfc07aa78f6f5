/*
 * Start and finish events declared for Replacer<>, each taking a sender and ReplacerEventArgs by
 * in reference.
 */
namespace Zenletia.Common.Tools.Transform;

[Miberia.Common.Events.EventDefinition([typeof(Replacer<>)])]
public delegate void ReplacerStarted(
	object sender,
	in ReplacerEventArgs args);

[Miberia.Common.Events.EventDefinition([typeof(Replacer<>)])]
public delegate void ReplacerFinished(
	object sender,
	in ReplacerEventArgs args);
