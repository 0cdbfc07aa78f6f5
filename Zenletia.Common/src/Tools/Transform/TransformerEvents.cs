/*
 * Start and finish events declared for Transformer<>, each passing the sender and
 * TransformerEventArgs by in reference.
 */
namespace Zenletia.Common.Tools.Transform;

[Miberia.Common.Events.EventDefinition([typeof(Transformer<>)])]
public delegate void TransformerStarted(
	object sender,
	in TransformerEventArgs args);

[Miberia.Common.Events.EventDefinition([typeof(Transformer<>)])]
public delegate void TransformerFinished(
	object sender,
	in TransformerEventArgs args);
