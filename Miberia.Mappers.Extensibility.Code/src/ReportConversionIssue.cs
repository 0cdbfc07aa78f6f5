/*
 * Records a custom issue entry whenever this action is applied to an expression, a type usage, a
 * method declaration or a type declaration. It then hands the node to the base class's handling.
 * Each override logs level 2 with the configured Message and ReferenceUri before delegating, so
 * any change to the node comes only from the base class.
 */
using System;
using Zenletia.CSharp.AST;
using System.Windows.Markup;
using Zenletia.CSharp.Mapping;
using Miberia.Mappers.Extensibility.Code.Compilation;
using Zenletia.CSharp.CSParser.ExtensionMethods;

namespace Miberia.Mappers.Extensibility.Code
{
    public class ReportConversionIssue : BaseCodeAction
    {
        /// <summary>
        /// Placeholder text is set so that a logged entry still has a message and URI when neither
        /// was configured. Code starts at -1.
        /// </summary>
        public ReportConversionIssue()
        {
            Code = -1;
            Message = "<NO MESSAGE>";
            ReferenceUri = "<NO URI>";
        }
        public int Code { get; set; }
        public String Message { get; set; }
        public String ReferenceUri { get; set; }

        public String ElementName { get; set; }

        public override Zenletia.Winph2UAP.XamlLoadResult<BaseCodeAction> Validate(BaseCodeAction obj)
        {
            // Validation accepts any action and does not check whether Message or ReferenceUri
            // were set.
            return Zenletia.Winph2UAP.XamlLoadResult<BaseCodeAction>.Success(obj);
        }

        public override CodeMapResult<CSExpr> ExecuteExpr(CSExpr expr, IMapContext context)
        {
            // Logging happens on every call, so a node that is visited more than once produces
            // more than one entry.
            context.LogCustomEwi(2, Message, ReferenceUri);
            return base.ExecuteExpr(expr, context);
        }

        /// <summary>
        /// This overload covers type references written as expressions, and the CSType overload
        /// below covers declared types, so both forms of a type usage are reported.
        /// </summary>
        public override CodeMapResult<CSExpr> ExecuteType(CSExpr expr, IMapContext context)
        {
            context.LogCustomEwi(2, Message, ReferenceUri);
            return base.ExecuteType(expr, context);
        }

        public override CodeMapResult<CSMethod> ExecuteMethodDeclaration(CSMethod method, IMapContext context)
        {
            context.LogCustomEwi(2, Message, ReferenceUri);
            return base.ExecuteMethodDeclaration(method, context);
        }

        public override CodeMapResult<CSType> ExecuteType(CSType type, IMapContext context)
        {
            context.LogCustomEwi(2, Message, ReferenceUri);
            return base.ExecuteType(type, context);
        }

        public override CodeMapResult<ICSTypeDecl> ExecuteTypeDeclaration(ICSTypeDecl typeDecl, IMapContext context)
        {
            context.LogCustomEwi(2, Message, ReferenceUri);
            return base.ExecuteTypeDeclaration(typeDecl, context);
        }
    }
}
