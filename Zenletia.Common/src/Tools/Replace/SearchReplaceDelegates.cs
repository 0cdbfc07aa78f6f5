namespace Zenletia.Common.Tools.Replace;

using Zenletia.Common.AST;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;
using System;

/// <summary>
/// Representa un delegado cuya unica responsabilidad es Reemplazar y que depende de la función para realizar dicha labora.
/// No permite definir acciones a realizar en diferentes puntos del reemplazo.
/// Es un delegado que define reemplazo 1 a 1.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncSearchReplaceDelegate<TContext, T, TResult> : SearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Función que define el reemplazo
    /// </summary>
    private readonly Func<T, TContext, TResult> visitAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    internal FuncSearchReplaceDelegate(Func<T, TContext, TResult> visitAction)
        : this(visitAction, VisitorRequest.Visit)
    { }

    /// <summary>
    /// Inicializa una nueva instancia de FuncSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="request">Indica las acciones que se han definido a ejecutar el término de generación del delegado.</param>
    protected FuncSearchReplaceDelegate(Func<T, TContext, TResult> visitAction, VisitorRequest request)
        : base(request)
    {
        // The function is stored as given; a null function makes Replace throw when the visitor
        // calls it.
        this.visitAction = visitAction;
    }

    /// <summary>
    /// Ejecuta la función de reemplazo
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta el reemplazo</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    /// <returns>Nodo resultado del reemplazo</returns>
    protected override TResult Replace(T node, TContext ctx) => visitAction(node, ctx);
}

/// <summary>
/// Representa un delegado cuya responsabilidad es Reemplazar (puede no depender completamente de la función que define el reemplazo) y que tiene la posibilidad de
/// definir acciones a realizar al entrar y salir del reemplazo del nodo, así como al entrar y salir de los hijos del nodo si existieran.
/// Es un delegado que define reemplazo 1 a 1.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FullFuncSearchReplaceDelegate<TContext, T, TResult> : FuncSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Accion que se realiza antes de recorrer los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T, TContext> beforeChildrenAction;

    /// <summary>
    /// Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T, TContext> afterChildrenAction;

    /// <summary>
    /// Accion que se realiza antes de comenzar el reemplazo del nodo.
    /// </summary>
    private readonly Action<T, TContext> enterNodeAction;

    /// <summary>
    /// Accion que se realiza una vez terminado el reemplazo del nodo.
    /// </summary>
    private readonly Action<T, TContext> exitNodeAction;

    /// <summary>
    /// Inicializa una nueva instancia de FullFuncSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="beforeChildrenAction">Accion que se realiza antes de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="afterChildrenAction">Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="enterNodeAction">Accion que se realiza antes de comenzar el reemplazo del nodo.</param>
    /// <param name="exitNodeAction">Accion que se realiza una vez terminado el reemplazo del nodo.</param>
    internal FullFuncSearchReplaceDelegate(Func<T, TContext, TResult> visitAction,
                                            Action<T, TContext> beforeChildrenAction,
                                            Action<T, TContext> afterChildrenAction,
                                            Action<T, TContext> enterNodeAction,
                                            Action<T, TContext> exitNodeAction)
        : base(visitAction, GetRequest(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction))
    {
        // The hooks are stored as given, and only those that are not null were flagged by
        // GetRequest, so the visitor only calls overrides whose action exists.
        this.beforeChildrenAction = beforeChildrenAction;
        // A null hook here is never called, because its flag was left out of the request built in
        // the base constructor call.
        this.afterChildrenAction = afterChildrenAction;
        // Enter runs before the node is replaced, per the field's own description.
        this.enterNodeAction = enterNodeAction;
        // Exit runs once the node's replacement is done.
        this.exitNodeAction = exitNodeAction;
    }

    /// <summary>
    /// Ejecuta la función Action de beforeChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta beforeChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void BeforeChildren(T node, TContext ctx) => beforeChildrenAction(node, ctx);

    /// <summary>
    /// Ejecuta la función AfterChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta afterChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void AfterChildren(T node, TContext ctx) => afterChildrenAction(node, ctx);

    /// <summary>
    /// Ejecuta la función EnterNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta enterNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void EnterNode(T node, TContext ctx) => enterNodeAction(node, ctx);

    /// <summary>
    /// Ejecuta la función ExitNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta exitNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void ExitNode(T node, TContext ctx) => exitNodeAction(node, ctx);
}

/// <summary>
/// Representa un delegado cuya unica responsabilidad es Reemplazar y que depende de la función para realizar dicha labora,
/// sin interactuar con el estado.
/// No permite definir acciones a realizar en diferentes puntos del reemplazo.
/// Es un delegado que define reemplazo 1 a 1.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncWoStateSearchReplaceDelegate<TContext, T, TResult> : SearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Función que define el reemplazo
    /// </summary>
    private readonly Func<T, TResult> visitAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncWoStateSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    internal FuncWoStateSearchReplaceDelegate(Func<T, TResult> visitAction)
        : this(visitAction, VisitorRequest.Visit)
    { }

    /// <summary>
    /// Inicializa una nueva instancia de FuncWoStateSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="request">Indica las acciones que se han definido a ejecutar el término de generación del delegado.</param>
    protected FuncWoStateSearchReplaceDelegate(Func<T, TResult> visitAction, VisitorRequest request)
        : base(request)
    {
        // The function gets only the node; the context is ignored, so this replacement cannot read
        // or change the replace state.
        this.visitAction = visitAction;
    }

    /// <summary>
    /// Ejecuta la función de reemplazo
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta el reemplazo</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    /// <returns>Nodo resultado del reemplazo</returns>
    protected override TResult Replace(T node, TContext ctx) => visitAction(node);
}

/// <summary>
/// Representa un delegado cuya responsabilidad es Reemplazar (puede no depender completamente de la función que define el reemplazo) y que tiene la posibilidad de
/// definir acciones a realizar al entrar y salir del reemplazo del nodo, así como al entrar y salir de los hijos del nodo si existieran.
/// Es un delegado que define reemplazo 1 a 1.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FullFuncWoStateSearchReplaceDelegate<TContext, T, TResult> : FuncWoStateSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Accion que se realiza antes de recorrer los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T> beforeChildrenAction;

    /// <summary>
    /// Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T> afterChildrenAction;

    /// <summary>
    /// Accion que se realiza antes de comenzar el reemplazo del nodo.
    /// </summary>
    private readonly Action<T> enterNodeAction;

    /// <summary>
    /// Accion que se realiza una vez terminado el reemplazo del nodo.
    /// </summary>
    private readonly Action<T> exitNodeAction;

    /// <summary>
    /// Inicializa una nueva instancia de FullFuncWoStateSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="beforeChildrenAction">Accion que se realiza antes de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="afterChildrenAction">Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="enterNodeAction">Accion que se realiza antes de comenzar el reemplazo del nodo.</param>
    /// <param name="exitNodeAction">Accion que se realiza una vez terminado el reemplazo del nodo.</param>
    internal FullFuncWoStateSearchReplaceDelegate(Func<T, TResult> visitAction,
                                                    Action<T> beforeChildrenAction,
                                                    Action<T> afterChildrenAction,
                                                    Action<T> enterNodeAction,
                                                    Action<T> exitNodeAction)
        : base(visitAction, GetRequest(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction))
    {
        // Stateless hooks: each one receives the node only, and a null hook is left out of the
        // request flags.
        this.beforeChildrenAction = beforeChildrenAction;
        this.afterChildrenAction = afterChildrenAction;
        this.enterNodeAction = enterNodeAction;
        this.exitNodeAction = exitNodeAction;
    }

    /// <summary>
    /// Ejecuta la función Action de beforeChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta beforeChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void BeforeChildren(T node, TContext ctx) => beforeChildrenAction(node);

    /// <summary>
    /// Ejecuta la función AfterChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta afterChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void AfterChildren(T node, TContext ctx) => afterChildrenAction(node);

    /// <summary>
    /// Ejecuta la función EnterNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta enterNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void EnterNode(T node, TContext ctx) => enterNodeAction(node);

    /// <summary>
    /// Ejecuta la función ExitNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta exitNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void ExitNode(T node, TContext ctx) => exitNodeAction(node);
}

/// <summary>
/// Representa un delegado cuya unica responsabilidad es Reemplazar y que depende de la función para realizar dicha labora.
/// No permite definir acciones a realizar en diferentes puntos del reemplazo.
/// Es un delegado que define reemplazo 1 a N.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncMSearchReplaceDelegate<TContext, T, TResult> : MSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Función que define el reemplazo
    /// </summary>
    private readonly Func<T, TContext, TResult[]> visitAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncMSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    public FuncMSearchReplaceDelegate(Func<T, TContext, TResult[]> visitAction)
        : this(visitAction, VisitorRequest.Visit)
    { }

    /// <summary>
    /// Inicializa una nueva instancia de FuncMSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="request">Indica las acciones que se han definido a ejecutar el término de generación del delegado.</param>
    protected FuncMSearchReplaceDelegate(Func<T, TContext, TResult[]> visitAction, VisitorRequest request)
        : base(request)
    {
        // The 1-to-N function returns an array of result nodes for each input node.
        this.visitAction = visitAction;
    }

    /// <summary>
    /// Ejecuta la función de reemplazo
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta el reemplazo</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    /// <returns>Nodo resultado del reemplazo</returns>
    protected override TResult[] Replace(T node, TContext ctx) => visitAction(node, ctx);
}

/// <summary>
/// Representa un delegado cuya responsabilidad es Reemplazar (puede no depender completamente de la función que define el reemplazo) y que tiene la posibilidad de
/// definir acciones a realizar al entrar y salir del reemplazo del nodo, así como al entrar y salir de los hijos del nodo si existieran.
/// Es un delegado que define reemplazo 1 a N.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncMFullSearchReplaceDelegate<TContext, T, TResult> : FuncMSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Accion que se realiza antes de recorrer los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T, TContext> beforeChildrenAction;

    /// <summary>
    /// Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T, TContext> afterChildrenAction;

    /// <summary>
    /// Accion que se realiza antes de comenzar el reemplazo del nodo.
    /// </summary>
    private readonly Action<T, TContext> enterNodeAction;

    /// <summary>
    /// Accion que se realiza una vez terminado el reemplazo del nodo.
    /// </summary>
    private readonly Action<T, TContext> exitNodeAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncMFullSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="beforeChildrenAction">Accion que se realiza antes de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="afterChildrenAction">Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="enterNodeAction">Accion que se realiza antes de comenzar el reemplazo del nodo.</param>
    /// <param name="exitNodeAction">Accion que se realiza una vez terminado el reemplazo del nodo.</param>
    public FuncMFullSearchReplaceDelegate(Func<T, TContext, TResult[]> visitAction,
                                          Action<T, TContext> beforeChildrenAction,
                                          Action<T, TContext> afterChildrenAction,
                                          Action<T, TContext> enterNodeAction,
                                          Action<T, TContext> exitNodeAction)
        : base(visitAction, GetRequest(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction))
    {
        // Same hook rule as the 1-to-1 form: only hooks that are not null are flagged, so a null
        // one is never called.
        this.beforeChildrenAction = beforeChildrenAction;
        this.afterChildrenAction = afterChildrenAction;
        this.enterNodeAction = enterNodeAction;
        this.exitNodeAction = exitNodeAction;
    }

    /// <summary>
    /// Ejecuta la función Action de beforeChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta beforeChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void BeforeChildren(T node, TContext ctx) => beforeChildrenAction(node, ctx);

    /// <summary>
    /// Ejecuta la función AfterChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta afterChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void AfterChildren(T node, TContext ctx) => afterChildrenAction(node, ctx);

    /// <summary>
    /// Ejecuta la función EnterNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta enterNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void EnterNode(T node, TContext ctx) => enterNodeAction(node, ctx);

    /// <summary>
    /// Ejecuta la función ExitNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta exitNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void ExitNode(T node, TContext ctx) => exitNodeAction(node, ctx);
}

/// <summary>
/// Representa un delegado cuya unica responsabilidad es Reemplazar y que depende de la función para realizar dicha labora.
/// No permite definir acciones a realizar en diferentes puntos del reemplazo.
/// Es un delegado que define reemplazo 1 a N.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncWoStateMSearchReplaceDelegate<TContext, T, TResult> : MSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Función que define el reemplazo
    /// </summary>
    private readonly Func<T, TResult[]> visitAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncWoStateMSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    public FuncWoStateMSearchReplaceDelegate(Func<T, TResult[]> visitAction)
        : this(visitAction, VisitorRequest.Visit)
    { }

    /// <summary>
    /// Inicializa una nueva instancia de FuncWoStateMSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="request">Indica las acciones que se han definido a ejecutar el término de generación del delegado.</param>
    protected FuncWoStateMSearchReplaceDelegate(Func<T, TResult[]> visitAction, VisitorRequest request)
        : base(request)
    {
        // Stateless 1-to-N replacement; the context is ignored.
        this.visitAction = visitAction;
    }

    /// <summary>
    /// Ejecuta la función de reemplazo
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta el reemplazo</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    /// <returns>Nodo resultado del reemplazo</returns>
    protected override TResult[] Replace(T node, TContext ctx) => visitAction(node);
}

/// <summary>
/// Representa un delegado cuya responsabilidad es Reemplazar (puede no depender completamente de la función que define el reemplazo) y que tiene la posibilidad de
/// definir acciones a realizar al entrar y salir del reemplazo del nodo, así como al entrar y salir de los hijos del nodo si existieran.
/// Es un delegado que define reemplazo 1 a N.
/// </summary>
/// <typeparam name="TContext">Tipo del contexto de ejecución</typeparam>
/// <typeparam name="T">Tipo del nodo tratado</typeparam>
/// <typeparam name="TResult">Tipo del nodo resultado del reemplazo</typeparam>
internal class FuncWoStateMFullSearchReplaceDelegate<TContext, T, TResult> : FuncWoStateMSearchReplaceDelegate<TContext, T, TResult>
    where TContext : IReplaceState
    where T : class, IAst
    where TResult : class, IAst
{
    /// <summary>
    /// Accion que se realiza antes de recorrer los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T> beforeChildrenAction;

    /// <summary>
    /// Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.
    /// </summary>
    private readonly Action<T> afterChildrenAction;

    /// <summary>
    /// Accion que se realiza antes de comenzar el reemplazo del nodo.
    /// </summary>
    private readonly Action<T> enterNodeAction;

    /// <summary>
    /// Accion que se realiza una vez terminado el reemplazo del nodo.
    /// </summary>
    private readonly Action<T> exitNodeAction;

    /// <summary>
    /// Inicializa una nueva instancia de FuncWoStateMFullSearchReplaceDelegate
    /// </summary>
    /// <param name="visitAction">función que define el reemplazo</param>
    /// <param name="beforeChildrenAction">Accion que se realiza antes de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="afterChildrenAction">Accion que se realiza después de recorrer a los hijos del nodo a reemplazar.</param>
    /// <param name="enterNodeAction">Accion que se realiza antes de comenzar el reemplazo del nodo.</param>
    /// <param name="exitNodeAction">Accion que se realiza una vez terminado el reemplazo del nodo.</param>
    public FuncWoStateMFullSearchReplaceDelegate(Func<T, TResult[]> visitAction,
                                                    Action<T> beforeChildrenAction,
                                                    Action<T> afterChildrenAction,
                                                    Action<T> enterNodeAction,
                                                    Action<T> exitNodeAction)
        : base(visitAction, GetRequest(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction))
    {
        // Hooks receive only the node; a null hook is never flagged, so it is never invoked.
        this.beforeChildrenAction = beforeChildrenAction;
        this.afterChildrenAction = afterChildrenAction;
        this.enterNodeAction = enterNodeAction;
        this.exitNodeAction = exitNodeAction;
    }

    /// <summary>
    /// Ejecuta la función Action de beforeChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta beforeChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void BeforeChildren(T node, TContext ctx) => beforeChildrenAction(node);

    /// <summary>
    /// Ejecuta la función AfterChildren.
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta afterChildrenAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void AfterChildren(T node, TContext ctx) => afterChildrenAction(node);

    /// <summary>
    /// Ejecuta la función EnterNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta enterNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void EnterNode(T node, TContext ctx) => enterNodeAction(node);

    /// <summary>
    /// Ejecuta la función ExitNode
    /// </summary>
    /// <param name="node">Nodo sobre el cual se ejecuta exitNodeAction</param>
    /// <param name="ctx">Conjunto de datos relevantes a la ejecución y resultado del algoritmo.</param>
    protected override void ExitNode(T node, TContext ctx) => exitNodeAction(node);
}
