/*
 * Lists the access and override modifiers an action can apply, and defines an action that rewrites
 * a method declaration to carry the chosen one. The Modifier property picks which Make helper
 * transforms the method, and validation accepts any instance without inspecting its settings.
 */
using Zenletia.CSharp;
using Zenletia.CSharp.AST;
using System.Windows.Markup;
using Zenletia.CSharp.Mapping;
using Miberia.Mappers.Extensibility.Code.Compilation;
using Zenletia.CSharp.CSParser.ExtensionMethods;
using Zenletia.Winph2UAP;
using System.Xaml.Schema;


namespace Miberia.Mappers.Extensibility.Code
{
    public enum MemberModifier
    {
        Public,
        Private,
        Internal,
        Protected,
        Override
    }
    public class SetModifier : BaseCodeAction
    {
        /// <summary>
        /// When never set, this is Public, because Public is the enum's first member with value 0.
        /// </summary>
        public MemberModifier Modifier { get; set; }

        public override CodeMapResult<CSMethod> ExecuteMethodDeclaration(CSMethod method, IMapContext context)
        {
            switch (this.Modifier)
            {
                case MemberModifier.Public:
                    return CodeMapResult<CSMethod>.Transform(method.MakePublic());
                case MemberModifier.Private:
                    return CodeMapResult<CSMethod>.Transform(method.MakePrivate());
                case MemberModifier.Protected:
                    return CodeMapResult<CSMethod>.Transform(method.MakeProtected());
                case MemberModifier.Override:
                    return CodeMapResult<CSMethod>.Transform(method.MakeOverride());
                case MemberModifier.Internal:
                    return CodeMapResult<CSMethod>.Transform(method.MakeInternal());
                // This branch is reached only for values outside the five named members, such as
                // (MemberModifier)7 cast from an integer, and it leaves the method unchanged.
                default:
                    return CodeMapResult<CSMethod>.NoOp();
            }
        }

        public override Zenletia.Winph2UAP.XamlLoadResult<BaseCodeAction> Validate(BaseCodeAction obj)
        {
            // The only way validation fails is if this cast throws for an action that is not a
            // SetModifier.
            var action = (SetModifier)obj;
            return XamlLoadResult<BaseCodeAction>.Success(obj);
        }
    }
}
