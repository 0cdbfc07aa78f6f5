using System.Threading.Tasks;
using Zenletia.Common.AST;

namespace Zenletia.Common.Store;

public partial class CompositeItem
{
    /// <summary>
    /// A stored composite reads its parts into empty content.
    /// </summary>
    protected override ConsumerContainer.Content CreateEmptyContent() => new Content();

    public partial class Part
    {
        /// <summary>
        /// Registers the accessors of the part entries: the typed and plain references and the
        /// item tasks.
        /// </summary>
        private static unsafe Nil Init()
        {
            Toolkits.SetRefAccessor<ItemRef<IAstSource>, ItemRef<IAstSource>>(&GetTypedRef);
            Toolkits.SetRefAccessor<ItemRef<IAstSource>, ItemRef>(&ItemRef<IAstSource>.GetSimpleRef);
            Toolkits.SetResultAccessor<ItemRef<IAstSource>, ItemRef<IAstSource>, Task<IAstSource>>(&GetSourceTask);
            Toolkits.SetResultAccessor<ItemRef<IAstSource>, ItemRef<IAstSource>, Task<IRepositoryItem>>(&GetRepositoryItemTask);
            return default;
        }
    }
}
