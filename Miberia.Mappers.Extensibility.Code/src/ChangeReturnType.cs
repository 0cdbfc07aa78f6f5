/*
 * Changes a method declaration's return type by passing the declared type through the inherited
 * type-replacement logic and returning a copy of the method that carries the replaced type.
 */
using System;
using Zenletia.CSharp.AST;
using System.Windows.Markup;
using Zenletia.CSharp.Mapping;
using Miberia.Mappers.Extensibility.Code.Compilation;
using Zenletia.CSharp.CSParser.ExtensionMethods;

namespace Miberia.Mappers.Extensibility.Code
{
    [ContentProperty ("NewReturnType")]
    public class ChangeReturnType : ReplaceClassUsage
    {
        public override CodeMapResult<CSMethod> ExecuteMethodDeclaration(CSMethod method, IMapContext context)
        {
            // The return type takes the same ExecuteType path as any other type usage, so the
            // replacement rules are shared rather than repeated here.
            var rt = ExecuteType(method.Type, context);
            return CodeMapResult<CSMethod>.Transform(
                method.Copy(typeParam: rt.TransformedNode)
            );
        }

        public override Zenletia.Winph2UAP.XamlLoadResult<BaseCodeAction> Validate(BaseCodeAction obj)
        {
            // The cast throws InvalidCastException when a different action type is passed, before
            // base validation runs.
            var action = (ChangeReturnType)obj;
            return base.Validate(action);
        }
    }
}
