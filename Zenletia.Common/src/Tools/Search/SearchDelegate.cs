namespace Zenletia.Common.Tools.Search;

using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;
using System.Linq;

/// <summary>
/// Define un delegado asociado a las acciones que se realizan en un recorrido de busqueda y/o reemplazo de nodos.
/// </summary>
/// <typeparam name="T">Tipo de Nodo tratado</typeparam>
/// <typeparam name="TContext">Contexto de ejecución</typeparam>
public abstract class SearchDelegate<T, TContext> : AstDelegate<T, TContext>
    where T : class, IAst
{
    /// <summary>
    /// Inicializa una nueva instancia de la clase SearchDelegate.
    /// </summary>
    /// <param name="request">Indica las acciones que se han definido a ejecutar el término de generación del delegado.</param>
    internal SearchDelegate(VisitorRequest request)
        : base(request)
    { }

    /// <summary>
    /// Builds the set of hook points the visitor will call, one flag per delegate that is not null,
    /// so hooks left null are never requested and never invoked.
    /// </summary>
    protected static VisitorRequest GetRequest(
        Delegate visitAction,
        Delegate beforeChildrenAction,
        Delegate afterChildrenAction,
        Delegate enterNodeAction,
        Delegate exitNodeAction)
    {
        // Starts with no flags; if every delegate is null the request is empty and the visitor is
        // asked for nothing.
        VisitorRequest request = 0;
        if (visitAction != default)
            request |= VisitorRequest.Visit;
        if (beforeChildrenAction != default)
            request |= VisitorRequest.BeforeChildren;
        if (afterChildrenAction != default)
            request |= VisitorRequest.AfterChildren;
        if (enterNodeAction != default)
            request |= VisitorRequest.EnterNode;
        if (exitNodeAction != default)
            request |= VisitorRequest.ExitNode;

        return request;
    }

    /// <summary>
    /// Define un operador para poder agregar delgados de búsqueda.
    /// </summary>
    /// <param name="spec">Delegado base para la agregación</param>
    /// <param name="d">Instancia de SearchDelegate que será agregada</param>
    /// <returns>Devuelve el delegado de especificación resultante</returns>
    public static SpecDef<TContext> operator |(SpecDef<TContext> spec, SearchDelegate<T, TContext> d)
    {
        // Appends to the spec passed in and returns that same instance, so chained "a | b | c"
        // grows one spec in order of the operands.
        spec.Append(d);
        return spec;
    }

    /// <summary>
    /// Convierte implícitamente un delegado de búsqueda a un delegado de especificación para la búsqueda.
    /// </summary>
    /// <param name="d">Instancia de delegado que será convertido.</param>
    public static implicit operator SpecDef<TContext>(SearchDelegate<T, TContext> d)
    {
        // Wraps a single delegate so that it can start a chain built with the | operator.
        return SpecDef<TContext>.Create(d, null);
    }
}
