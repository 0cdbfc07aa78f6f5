/*
 * Renders a syntax tree or a parsed source back to text through a per-language set of delegates
 * and templates. Each public Print path wraps a TextWriter and the options in a WriterOutput, then
 * CreateContext pairs that output with the cached provider/template setup and lets the subclass
 * adjust the context in SetupContext. The context is then driven through Start, Traverse and
 * Finish in that order. The setup is either fixed at construction or solved lazily by a
 * SetupSolver, which merges every registered language's provider and template into aggregates
 * indexed by language id. Static helpers store per-node templates and comment-out messages as
 * decorations under two fixed keys.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Parser;
using Zenletia.Common.Visitor;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public abstract class PrettyPrinter : IPrettyPrinter
    {
        /// <summary>
        /// Fixed decoration keys that keep template decorations and comment-out decorations apart
        /// on the same decorable; changing either value makes lookups miss decorations saved under
        /// the old value.
        /// </summary>
        private const long TemplateKey = 635550149380112639L;
        private const long CommentOutKey = 637149743857808939L;
        /// <summary>
        /// Holds the provider, the template and the language count they were solved for, swapped as
        /// one object so a reader never sees a mixed triple. A setup passed to the constructor
        /// stores Int32.MaxValue as its count, so it is never re-solved and never cleared by
        /// ResetSetup.
        /// </summary>
        private Tuple<IDelegateProvider<AstKey, PrettyPrinterDelegate>, LanguageTemplate, int>? setup;
        /// <summary>
        /// Left null when a fixed setup is passed in; CreateContext only calls it when setup is
        /// null or stale.
        /// </summary>
        private readonly SetupSolver? setupSolver;

        public abstract string Language { get; }

        protected abstract void SetupContext(PrettyPrinterContext ctx);

        /// <summary>
        /// Used by CreateOutput only when the options carry no newline string of their own.
        /// </summary>
        protected string defaultNewLineStr = Environment.NewLine;
        #region Constructors
        protected PrettyPrinter(IDelegateProvider<AstKey, PrettyPrinterDelegate> provider, LanguageTemplate template)
        {
            setup = new(provider, template, Int32.MaxValue);
        }

        protected PrettyPrinter(SetupSolver setupResolver)
        {
            // A null argument falls back to the shared default solver.
            setupSolver = setupResolver ?? SetupSolver.Instance;
        }
        #endregion

        #region Setters and Getters
        /// <summary>
        /// The template is saved for one node on the decorable and read back later through the
        /// IDecorated overload of GetTemplateDecoration.
        /// </summary>
        public static void SetTemplate(IDecorable decorable, ICompound node, CompoundTemplate template)
        {
            GetTemplateDecoration(decorable).Save(node, template);
        }

        public static WritableDecoration<CompoundTemplate> GetTemplateDecoration(IDecorable decorable)
        {
            return decorable.GetDecoration<CompoundTemplate>(TemplateKey);
        }

        public static Decoration<CompoundTemplate> GetTemplateDecoration(IDecorated decorated)
        {
            return decorated.GetDecoration<CompoundTemplate>(TemplateKey);
        }

        /// <summary>
        /// When no message is given, the default ImmutableArray is saved as it is.
        /// </summary>
        public static void CommentOut(IDecorable decorable, ICompound node, ImmutableArray<string> message = default)
			=> GetCommentOutDecoration(decorable).Save(node, message);

        public static WritableDecoration<ImmutableArray<string>> GetCommentOutDecoration(IDecorable decorable)
			=> decorable?.GetDecoration<ImmutableArray<string>>(CommentOutKey);

		public static Decoration<ImmutableArray<string>> GetCommentOutDecoration(IDecorated decorated)
			=> decorated?.GetDecoration<ImmutableArray<string>>(CommentOutKey);
        #endregion

		/// <remarks>Its non virtual to not allow overriding. Is not allowed to be because it will be deprecated.</remarks>
		public void Print(ICompound ast, string filename, PrettyPrinterOptions options, IDecorated? decorated = null, AstLocatorToken locator = default)
        {
            // The using declaration disposes the writer when this method returns, including when
            // printing throws.
            using var output = new StreamWriter(filename);
            Print(ast, output, options, decorated, locator);
        }

        public void Print(ICompound ast, TextWriter output, PrettyPrinterOptions options, IDecorated? decorated = null, AstLocatorToken locator = default)
			=> Print(ast, CreateOutput(output, options, null), options, decorated, locator);

		public void Print(ICompound ast, PrettyPrinterOutput output, PrettyPrinterOptions options, IDecorated? decorated = null, AstLocatorToken locator = default)
		{
			// A bare AST has no parse errors, and Start gets no source indent string because there
			// is no source text whose indentation could be kept.
			var ctx = CreateContext(options, output, ImmutableArray<ParseError>.Empty);
			ctx.Decorated = decorated;
			ctx.Locator = locator;
			ctx.Start(null, ast.Services);
			ctx.Traverse(ast.Instance);
			ctx.Finish();
		}

		public void Print(IAstSource source, string filename, PrettyPrinterOptions options)
        {
            // The writer comes from the overridable CreateWriter and is disposed once printing
            // ends.
            using var output = CreateWriter(source, filename);
            Print(source, CreateContext(options, CreateOutput(output, options, source.IndentString), source.Errors));
        }

		protected virtual TextWriter CreateWriter(Store.IRepositoryItem source, string filename)
        {
			var dir = Path.GetDirectoryName(filename);
			// Creates any missing folders on the path; a bare file name yields an empty directory,
			// which is skipped.
			if (dir != null && dir.Length > 0) Directory.CreateDirectory(dir);
            if (source is Store.ITextItem t)
            {
                return new StreamWriter(filename, false, GetOutputEncoding(t.Encoding));
            }
			return new StreamWriter(filename);
		}

		private static Encoding GetOutputEncoding(Encoding sourceEncoding)
        {
            // Any UTF8Encoding, with or without a preamble, becomes UTF8WithoutBOM; other
            // encodings pass through, so a source read as UTF-16 is written back as UTF-16.
            if (sourceEncoding is UTF8Encoding)
            {
                return Common.Text.EncodingDetector.UTF8WithoutBOM;
            }
            return sourceEncoding;
        }

		public void Print(IAstSource source, TextWriter output, PrettyPrinterOptions options)
			=> Print(source, CreateContext(options, CreateOutput(output, options, source.IndentString), source.Errors));

		private PrettyPrinterOutput CreateOutput(TextWriter output, PrettyPrinterOptions options, string? sourceIndentStr)
            => new WriterOutput((!options.ForcePrettying && sourceIndentStr is not null) ? sourceIndentStr : options.IndentStr, options.NewLineStr ?? defaultNewLineStr, output);

        protected PrettyPrinterContext CreateContext(PrettyPrinterOptions options, PrettyPrinterOutput output, ImmutableArray<ParseError> errors)
        {
            // Read once so that the staleness check and the context both use the same triple even
            // if another thread swaps setup meanwhile.
            var current = setup;
            // Re-solves when no setup exists yet or when DispatchData.LastLangId has grown past
            // the count the cached setup was solved for.
            if (current is null || current.Item3 < DispatchData.LastLangId)
            {
                setupSolver!.GetPrettyPrinterSetup(out var provider, out var template, out var lastId);
                var previous = current;
                // Publishes the new triple only if no other thread replaced setup in the meantime;
                // either way this call goes on with the triple it just solved.
                Interlocked.CompareExchange(ref setup, current = new(provider!, template, lastId), previous);
            }

            var ctx = new PrettyPrinterContext(current.Item1, current.Item2, options, output, errors);
            // The subclass hook runs after the context is built and before Start.
            SetupContext(ctx);
            return ctx;
        }

        /// <summary>
        /// Useful for subclasses to dynamically update the `provider` and/or `template`.
        /// </summary>
        protected void ResetSetup()
        {
            // Only setups produced by SetupSolver carry a count below Int32.MaxValue, so only they
            // are dropped; the next CreateContext then solves a fresh one.
            if (setup is not null && setup.Item3 < Int32.MaxValue) //don't accidentally reset external setup source
				setup = null;
        }

        private void Print(IAstSource source, PrettyPrinterContext ctx)
        {
            ctx.Decorated = source;
            // Decorations and the locator come from the source itself rather than from the caller.
            ctx.Locator = source.GetLocatorToken();
            ctx.Start(source.IndentString, source.Services);
            ctx.Traverse(source.Root);
            ctx.Finish();
        }

        public static void Print(PrettyPrinter printer, IEnumerable<IAstSource> sources, Func<IAstSource, string> getTargetName, PrettyPrinterOptions options)
        {
	        foreach (IAstSource source in sources)
	        {
		        try
		        {
					// The first failing source stops the loop, and later sources are not printed;
					// the exception is wrapped with the item name so the failing file can be
					// identified.
					printer.Print(source, getTargetName(source), options);
				}
		        catch (Exception ex)
		        {
			        throw new InvalidOperationException("Exception printing: " + source.GetItemName(), ex);
		        }	        
	        }
        }

		/// <summary>
		/// Solves the setup settings for a printer, in particular the deduction of the
		/// `provider` and the `template`. 
		/// The resulting values are the following invariants during the lifecycle
		/// of the Printer.
		/// </summary>
		public class SetupSolver
        {
            /// <summary>
            /// Shared default, used whenever a null solver is passed to the printer's constructor.
            /// </summary>
            internal static readonly SetupSolver Instance = new();

            protected SetupSolver() { }

            /// <summary>Note: call this only once per instance</summary>
            internal void GetPrettyPrinterSetup(out IDelegateProvider<AstKey, PrettyPrinterDelegate>? provider, out LanguageTemplate template, out int lastLangId)
            {
                // Returns the registered services and, through the out parameter, the last
                // language id, which also sets how many services are read.
                var services = LanguageServices.GetAllServices(out lastLangId);
				// With a single language its provider and template are used directly, with no
				// aggregate wrapping.
				if (lastLangId == 1)
				{
                    GetPrettyPrinterSetup(services[0], out var provider0, out template);
					provider = provider0; //sadly we can't merge the declaration + cast
				}
                else
                {
                    int serviceCount = lastLangId;
                    // The arrays are indexed by each service's Id, hence one extra slot; with
                    // lastLangId 3 they have length 4, services[0..2] land at their own Ids and
                    // any slot without a service stays null.
                    int count = lastLangId + 1;
                    var providers = new AstDelegateProvider<PrettyPrinterDelegate, PrettyPrinterContext>?[count];
                    var templates = new LanguageTemplate[count];
                    bool allNull = true;
                    for (int i = 0; i < serviceCount; i++)
                    {
                        var ls = services[i];
                        int id = ls.Id;
                        GetPrettyPrinterSetup(ls, out providers[id], out templates[id]);
                        if (providers[id] is not null)
                            allNull = false;
                    }
                    // Stays null when no language supplies a provider, instead of an aggregate
                    // that would only ever return null.
                    provider = allNull ? null : new AggregateDelegateProvider(providers);
                    template = new MultiLanguageTemplate(templates);
                }
            }

            /// <remarks>Subclasses can override the retrieval of the resources</remarks>
            protected virtual void GetPrettyPrinterSetup(LanguageServices language, out AstDelegateProvider<PrettyPrinterDelegate, PrettyPrinterContext>? provider, out LanguageTemplate template)
            {
                // The default reads both resources from the language services; a subclass may
                // supply them from elsewhere.
                provider = language.GetPrettyPrinterDelegateProvider();
                template = language.GetPrettyPrinterTemplate();
            }
		}

        /// <summary>
        /// Adapts the untyped atom callbacks to typed overrides for one atom type; the compound
        /// callbacks throw NotSupportedException because this delegate handles atoms only.
        /// </summary>
        public abstract class AtomDelegate<T> : PrettyPrinterDelegate
            where T : Atom
        {
            protected abstract bool EnterAtom(T node, PrettyPrinterContext ctx);

            protected abstract void OnAtom(T node, PrettyPrinterContext ctx);

            protected abstract void ExitAtom(T node, PrettyPrinterContext ctx);

            /// <summary>
            /// Tells dispatch which node type this delegate is registered for.
            /// </summary>
            private protected override Type Delegator => typeof(T);

            /// <summary>
            /// Unsafe.As performs no type check, so this is correct only while dispatch hands this
            /// delegate nodes of type T, as keyed by Delegator.
            /// </summary>
            internal sealed override bool EnterAtom(Atom node, PrettyPrinterContext ctx) => EnterAtom(Unsafe.As<T>(node), ctx);

            internal sealed override void OnAtom(Atom node, PrettyPrinterContext ctx) => OnAtom(Unsafe.As<T>(node), ctx);

            internal sealed override void ExitAtom(Atom node, PrettyPrinterContext ctx) => ExitAtom(Unsafe.As<T>(node), ctx);

            internal override void EnterCompound(ICompound node, ref BaseCompoundTemplate template, PrettyPrinterContext ctx) => throw new NotSupportedException();

            internal override void ExitCompound(ICompound node, PrettyPrinterContext ctx) => throw new NotSupportedException();

            protected AtomDelegate() { }
        }

        /// <summary>
        /// Compound counterpart of AtomDelegate; the template is passed by ref so EnterNode can
        /// replace the template used for the node, and the atom callbacks throw
        /// NotSupportedException.
        /// </summary>
        public abstract class CompoundDelegate<T> : PrettyPrinterDelegate
            where T : Compound
        {
            protected abstract void EnterNode(T node, ref BaseCompoundTemplate template, PrettyPrinterContext ctx);

            protected abstract void ExitNode(T node, PrettyPrinterContext ctx);

            private protected override Type Delegator => typeof(T);

            internal sealed override void EnterCompound(ICompound node, ref BaseCompoundTemplate template, PrettyPrinterContext ctx) => EnterNode(Unsafe.As<T>(node), ref template, ctx);

            internal sealed override void ExitCompound(ICompound node, PrettyPrinterContext ctx) => ExitNode(Unsafe.As<T>(node), ctx);

            internal override bool EnterAtom(Atom node, PrettyPrinterContext ctx) => throw new NotSupportedException();

            internal override void OnAtom(Atom node, PrettyPrinterContext ctx) => throw new NotSupportedException();

            internal override void ExitAtom(Atom node, PrettyPrinterContext ctx) => throw new NotSupportedException();

            protected CompoundDelegate() { }
        }
    }

    /// <summary>
    /// The private protected constructor lets only classes in this assembly derive directly, so
    /// other code derives through AtomDelegate or CompoundDelegate.
    /// </summary>
    public abstract class PrettyPrinterDelegate : IWellKnownDelegate
    {
        private protected abstract Type Delegator { get; }

        Type IWellKnownDelegate.Delegator => Delegator;

        internal abstract bool EnterAtom(Atom node, PrettyPrinterContext ctx);

        internal abstract void OnAtom(Atom node, PrettyPrinterContext ctx);

        internal abstract void ExitAtom(Atom node, PrettyPrinterContext ctx);

        internal abstract void EnterCompound(ICompound node, ref BaseCompoundTemplate template, PrettyPrinterContext ctx);

        internal abstract void ExitCompound(ICompound node, PrettyPrinterContext ctx);

        private protected PrettyPrinterDelegate() { }
    }

    /// <summary>
    /// A language-indexed collection of specific
    /// <see cref="PrettyPrinterDelegate"/> providers.
    /// The collection has the advantage of being capable to work for different
    /// languages without being polluted.
    /// </summary>
    public class AggregateDelegateProvider : IDelegateProvider<AstKey, PrettyPrinterDelegate>
    {
        private readonly AstDelegateProvider<PrettyPrinterDelegate, PrettyPrinterContext>?[] providers;

        internal AggregateDelegateProvider(AstDelegateProvider<PrettyPrinterDelegate, PrettyPrinterContext>?[] providers)
            => this.providers = providers;


        public PrettyPrinterDelegate? GetDelegate(AstKey nodeKey)
        {
            int langId = nodeKey.LanguageId;
            var providers = this.providers;
            // An id beyond the array, or a slot with no provider, yields null; with four slots,
            // language 5 gets no delegate.
            return langId < providers.Length ? providers[langId]?.GetDelegate(nodeKey.Node) : null;
        }
    }
}
