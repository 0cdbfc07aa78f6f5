namespace Zenletia.Common.Tools.Replace;

using Zenletia.Common.AST;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;

/// <summary>
/// Delegado de búsqueda que reemplaza el nodo visitado por el que devuelve <see cref="Replace"/> (1 a 1).
/// Un resultado nulo elimina el nodo; devolver el mismo nodo lo deja como estaba.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
public abstract class SearchReplaceDelegate<TContext, T, TResult> : SearchDelegate<T, TContext>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    internal SearchReplaceDelegate(VisitorRequest request)
        : base(request)
    { }

    protected abstract TResult Replace(T node, TContext ctx);

    /// <summary>
    /// The result is handed to the replace state, which the replacer visitor reads after the visit.
    /// </summary>
    protected override void Visit(T node, TContext ctx) => ctx.ReplaceState.NewNode = Replace(node, ctx);
}

/// <summary>
/// Delegado de búsqueda que reemplaza el nodo visitado por los que devuelve <see cref="Replace"/> (1 a N).
/// Un arreglo vacío o nulo elimina el nodo.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo de los nodos resultado del reemplazo</typeparam>
public abstract class MSearchReplaceDelegate<TContext, T, TResult> : SearchDelegate<T, TContext>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    internal MSearchReplaceDelegate(VisitorRequest request)
        : base(request)
    { }

    protected abstract TResult[] Replace(T node, TContext ctx);

    protected override void Visit(T node, TContext ctx) => ctx.ReplaceState.NewNodes = Replace(node, ctx);
}
