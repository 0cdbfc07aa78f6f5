/*
 * Maps a compound AST node to the compound template that prints it. SingleLanguageTemplate looks
 * up a template by the node's TypeId and prefers a one-shot override. When that template has
 * several cases, it picks one with a selector method. Selectors are methods of a class loaded by
 * name, optionally from an assembly path; the class is instantiated once, and its methods are
 * bound to delegates cached by template name under a lock. MultiLanguageTemplate forwards each
 * node to a per-language template chosen by the node's Services.Id.
 */
using System;
using System.Collections.Generic;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public abstract class LanguageTemplate
    {
        internal abstract BaseCompoundTemplate GetTemplate(ICompound node, TemplateOverrides overrides);
    }

    public class SingleLanguageTemplate : LanguageTemplate
    {
        readonly Template[] templates;
        readonly string selectorClassName;
        readonly string selectorAssembly;
        /// <summary>
        /// Selector delegates cached by template name, created on the first selector lookup.
        /// </summary>
        Dictionary<string, Func<ICompound, int>> selectors;
        object selectorInstance;

        static readonly Type SelectorDelegateType = typeof(Func<ICompound, int>);

        internal SingleLanguageTemplate(Template[] templates, string selectorClassName, string selectorAssembly)
        {
            this.templates = templates;
            this.selectorClassName = selectorClassName;
            this.selectorAssembly = selectorAssembly;
        }

        internal override BaseCompoundTemplate GetTemplate(ICompound node, TemplateOverrides overrides)
        {
            var type = node.TypeId;
            // Reading the override also removes it, so it applies to this lookup only.
            var template = overrides[type] ?? templates[type];
            if (template == null)
                return null;
            // Several cases need a selector: for a template with two cases whose selector returns
            // 1, cases[1] is used.
            return template.CaseCount == 1 ? 
                template[0] : 
                template[GetSelector(template.Name)(node)]; 
        }

        Func<ICompound, int> GetSelector(string name)
        {
            // The templates array serves as the lock object, guarding the lazy setup and the cache
            // across threads.
            lock (templates)
            {
                Func<ICompound, int> selector;
                if (selectors == null)
                {
                    Init();
                    selectors.Add(name, selector = LoadSelector(name));
                }
                else if (!selectors.TryGetValue(name, out selector))
                    selectors.Add(name, selector = LoadSelector(name));
                return selector;
            }
        }

        Func<ICompound, int> LoadSelector(string name)
        {
            if (selectorInstance == null)
                throw new InvalidOperationException("There are no selectors registered");

            try
            {
                // Binds the named instance method of the selector object. A missing method, or one
                // that doesn't match int(ICompound), raises ArgumentException, which is rewrapped
                // below with the method and type names.
                return (Func<ICompound, int>) Delegate.CreateDelegate(SelectorDelegateType, selectorInstance, name);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException(
                    $"Failed to load selector '{name}' from '{selectorInstance.GetType().FullName}'", ex);
            }
        }

        void Init()
        {
            if (selectorClassName == null) return;

            selectors = new Dictionary<string, Func<ICompound, int>>();

            System.Reflection.Assembly assembly = null;
            Type assemblyType = null;

            // Load from the specified assembly
            if (selectorAssembly is not null)
            {
                // Loads the path into the load context of this assembly, or into the default
                // context when it has none.
                var parentCtx = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(SingleLanguageTemplate).Assembly) ?? System.Runtime.Loader.AssemblyLoadContext.Default;
                assembly = parentCtx.LoadFromAssemblyPath(selectorAssembly);
                assemblyType = assembly.GetType(selectorClassName);
            }
            else
            {
                // Search all loaded assemblies
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Without a path, the first loaded assembly that defines the class name is
                    // used.
                    assemblyType = asm.GetType(selectorClassName);
                    if (assemblyType != null)
                    {
                        break;
                    }
                }
            }

            if (assemblyType == null)
                throw new InvalidOperationException(
                    $"Class '{selectorClassName}' could not be loaded from '{selectorAssembly ?? AppDomain.CurrentDomain.FriendlyName}'");

            // The selector class needs a public parameterless constructor; one instance serves all
            // of its selectors.
            selectorInstance = Activator.CreateInstance(assemblyType);
        }
    }

    public class MultiLanguageTemplate : LanguageTemplate
    {
        readonly LanguageTemplate[] templates;

        internal MultiLanguageTemplate(LanguageTemplate[] templates)
        {
            this.templates = templates;
        }

        internal override BaseCompoundTemplate GetTemplate(ICompound node, TemplateOverrides overrides)
        {
            // Services.Id indexes the per-language array, so each language's Id must be a valid
            // index into it.
            return templates[node.Services.Id].GetTemplate(node, overrides);
        }
    }
}
