using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using Zenletia.Common.Tools.PrettyPrinter;

namespace Zenletia.Common.AST
{
    /// <summary>Class to encapsulates language-specific node queries.</summary>
    public abstract class LanguageServices
    {
        /// <summary>
        /// The low 16 bits of a packed descendant entry hold the AST constant and the bits above
        /// hold the language extent, e.g. 0x0002_0005 is extent 2, constant 5.
        /// </summary>
        public const int ExtentShift = 16;
        /// <summary>
        /// Equals 0xFFFF, so an AST constant must be below 65536 to survive packing next to an
        /// extent.
        /// </summary>
        internal const int AstConstantMask = (1 << ExtentShift) - 1;

        /// <summary>Internal initialization setup.</summary>
        protected struct LanguageSetup
        {
            public LanguageServices Parent;
            public byte Extent;
            public int LastNodeType;
            public int[][] CompoundSets;         // by AST type -> [..SBR type ids..]
            /// <summary>
            /// A flat run of records: a packed target entry, a count n, then n packed source
            /// entries whose descendant sets are appended to the target.
            /// </summary>
            public int[] DescendantsInfo;             // from [LangServicesRef, AstNodeCount] -> [LangServicesRef, AstNodeCount]+
            public string[] CompoundNames;
            public Dictionary<string, int> CompoundMap;
            public string Prefix;
        }

        private readonly LanguageServices parent;
        private readonly byte languageExtent;
        private readonly int id;
        internal readonly int AstNodeCount;
        /// <summary>
        /// Indexed first by language extent, so a language sees its own sets and those of every
        /// ancestor, whose extents are smaller.
        /// </summary>
        private readonly int[][][] compoundDescendantsByLanguage;       // [LangServicesRef, ReadonlyAstConstant, AstNodeTypeIndex] -> SBR type ids
        private readonly string[] compoundNames;
        private readonly Dictionary<string, int> compoundMap;
        private readonly string prefix;
        private Miberia.Common.Text.EolFinder eolFinder;
        private static System.Action onLanguageSetUpdated;

        private string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="LanguageServices"/> class.
        /// </summary>
        protected LanguageServices(ref LanguageSetup setup)
        {
            this.parent = setup.Parent;
            this.languageExtent = setup.Extent;
            // Registration runs before the compound tables are built, so languages already
            // registered are told about this one while its fields are still unset.
            this.id = RegisterLanguage(this);
            this.AstNodeCount = setup.LastNodeType + 1;
            // One slot per extent from 0 up to this language's own; slots of extents not on the
            // parent chain stay null.
            this.compoundDescendantsByLanguage = new int[this.languageExtent + 1][][];
            this.compoundDescendantsByLanguage[this.languageExtent] = setup.CompoundSets;
            // Ancestor slots are shared by reference with the parent until
            // LoadCompoundDescendantsInfo clones the ones it changes.
            if (this.parent != null)
                this.parent.LoadCompoundSets(this.compoundDescendantsByLanguage);
            // Must run after the ancestor sets are loaded, because the records may read the
            // descendant sets of any ancestor.
            this.LoadCompoundDescendantsInfo(setup.DescendantsInfo);
            this.compoundNames = setup.CompoundNames;
            this.compoundMap = setup.CompoundMap;
            this.prefix = setup.Prefix;
        }

        /// <summary>Registers a language service instance.</summary>
        private static int RegisterLanguage(LanguageServices service)
        {
            lock (lck)
            {
                // get its language id
                int id = DispatchData.GetLanguageId();
                // Language ids start at 1, so id 1 takes slot 0.
                int i = id - 1, n;
                // The array only doubles once, so this assumes ids are handed out one at a time in
                // increasing order.
                if (i >= (n = allServices.Length))
                    Array.Resize(ref allServices, n *= 2);
                allServices[i] = service;
                
                // update services in other instances
                onLanguageSetUpdated?.Invoke();
                onLanguageSetUpdated += service.OnLanguageSetUpdated;

                return id;
            }
        }

        /// <summary>Called when a new language has been registered.</summary>
        protected abstract void OnLanguageSetUpdated();

        /// <summary>Static dispatch id.</summary>
        public int Id => this.id;

        /// <summary>The language name e.g. <c>"C#"</c>.</summary>
        public string Name => this.name ?? (this.name = this.InitName);
        protected abstract string InitName { get; }

        /// <summary>An AST prefix used to select language services.</summary>
        public string Prefix => this.prefix;

        /// <summary>Language services are created when needed and can be accessed by all threads. This method must only be called when the parser has finished.</summary>
        internal static LanguageServices[] GetAllServices(out int lastLangId)
        {
            // Taking the same lock as RegisterLanguage keeps the returned array and lastLangId
            // from one consistent state.
            lock (lck)
            {
                lastLangId = DispatchData.LastLangId;
                return allServices;
            }
        }

        /// <summary>Loads all AST constant's compound descendants (in the form of SBR ids) from this instance and its ancestors.</summary>
        /// <param name="sets">An array to be populated by-AST and by-language.</param>
        /// <remarks>Language services are initialized from base to derived languages.</remarks>
        internal void LoadCompoundSets(int[][][] sets)
        {
            // Copies this language's sets, including the ancestor sets it has extended, into the
            // caller's slots that are still empty, then walks up the parent chain.
            for (int e = 0; e <= this.languageExtent; e++)
                if (sets[e] == null)
                    sets[e] = this.compoundDescendantsByLanguage[e];

            if (this.parent != null)
                this.parent.LoadCompoundSets(sets);
        }

        /// <summary>Loads incremental descendant updates.</summary>
        private void LoadCompoundDescendantsInfo(int[] descendantsInfo)
        {
            if (descendantsInfo != null)
            {
                // Tracks which extents have been cloned already, so each ancestor table is copied
                // at most once and the shared parent array is never changed.
                var usedLanguages = new HashSet<int>();
                int i = 0, n = descendantsInfo.Length;
                // Each record needs at least a target entry and a count; a single trailing value
                // is left unread and caught by the check below.
                while (i + 1 < n)
                {
                    var info = descendantsInfo[i++];
                    var n2 = descendantsInfo[i++];

                    int
                        langExtent = info >> ExtentShift,
                        astConstant = info & AstConstantMask;

                    int[][] entries;
                    if (!usedLanguages.Contains(langExtent))
                    {
                        // The clone is shallow, but rows are replaced through Array.Resize and
                        // never written in place, so the parent's rows stay intact.
                        entries = this.compoundDescendantsByLanguage[langExtent] = (int[][])(this.compoundDescendantsByLanguage[langExtent].Clone());
                        usedLanguages.Add(langExtent);
                    }
                    else entries = this.compoundDescendantsByLanguage[langExtent];

                    while (n2-- > 0)
                    {
                        var info2 = descendantsInfo[i++];
                        var langExtent2 = info2 >> ExtentShift;
                        var astConstant2 = info2 & AstConstantMask;
                        int[]
                            current = entries[astConstant],
                            info3 = this.compoundDescendantsByLanguage[langExtent2][astConstant2];
                        int k = current.Length;
                        Array.Resize(ref current, k + info3.Length);
                        Array.Copy(info3, 0, current, k, info3.Length);
                        entries[astConstant] = current;
                    }
                }

                // Fires when a count runs past the end of the array, or when a single value is
                // left over after the last full record.
                if (i != n)
                    throw new InvalidOperationException("Inconsistent compound descendants from parent language");
            }
        }

        /// <summary>Provides support for editor script creation.</summary>
        #region EditorScript   


        /// <summary>Collects line comment delimiters.</summary><remarks>Behind the curtain this calls the <see cref="InitLineCommentMarks"/>, which is the overridable instance method.</remarks>
        internal string GetLineCommentMark(uint index)
        {
            var commentMarks = lineCommentMarks;
            // Initialization happens on first use; if two threads race, both compute the marks and
            // the last one stored wins.
            if (commentMarks.IsDefault)
            {
                commentMarks = InitLineCommentMarks();
                if (commentMarks.IsDefaultOrEmpty)
                    throw new InvalidOperationException("No line comment marks defined for " + this.Name + ".");
                this.lineCommentMarks = commentMarks;
            }

            // An index beyond the defined marks falls back to the first mark, e.g. index 5 with
            // two marks gives mark 0.
            return index >= commentMarks.Length ? commentMarks[0] : commentMarks[(int)index];
        }
        private ImmutableArray<string> lineCommentMarks;
        /// <summary>Initializes <see cref="lineCommentMarks"/>.</summary>
        protected abstract ImmutableArray<string> InitLineCommentMarks();

        /// <summary>Collects block comment delimiters.</summary><remarks>Behind the curtain this calls the <see cref="InitBlockCommentMarks"/>, which is the overridable instance method.</remarks>
        internal (string open, string close) GetBlockCommentMarks(uint index)
        {
            var commentMarks = this.blockCommentMarks;
            if (commentMarks.IsDefault)
            {
                commentMarks = this.InitBlockCommentMarks();
                if (commentMarks.IsDefaultOrEmpty)
                    throw new InvalidOperationException("No block comment marks defined for " + this.Name + ".");
                this.blockCommentMarks = commentMarks;
            }

            // Same fallback to the first pair as for line comments when the index is out of range.
            return index >= commentMarks.Length ? commentMarks[0] : commentMarks[(int)index];
        }
        private ImmutableArray<(string open, string close)> blockCommentMarks;
        /// <summary>Initializes <see cref="blockCommentMarks"/>.</summary>
        protected abstract ImmutableArray<(string open, string close)> InitBlockCommentMarks();

        /// <summary>Collects AST node delimiters.</summary><remarks>Behind the curtain this calls the <see cref="InitCommentedAstMarks"/> first time, which is an overridable instance method.</remarks>
        internal void GetCommentedAstMarks(out string open, out string middle, out string close)
        {
            // The open mark is the flag for initialization, which is why it is assigned last,
            // after middle and close.
            if (this.commentedAstOpenMark == null)
            {
                (open, middle, close) = InitCommentedAstMarks();
                if (open == null)
                    throw new InvalidOperationException("No commented AST marks defined for " + this.Name + ".");
                // A missing middle mark defaults to the open mark.
                if (middle == null)
                    middle = open;

                this.commentedAstCloseMark = close;
                this.commentedAstMiddleMark = middle;
                this.commentedAstOpenMark = open;
            }
            else
            {
                open = this.commentedAstOpenMark;
                middle = this.commentedAstMiddleMark;
                close = this.commentedAstCloseMark;
            }
        }
        private string commentedAstOpenMark;
        private string commentedAstMiddleMark;
        private string commentedAstCloseMark;
        /// <summary>Initializes the commented AST marks.</summary>
        protected abstract (string open, string middle, string close) InitCommentedAstMarks();

        /// <summary>EOL character detector. <see cref="CreateEolFinder"/> is called the first time.</summary>
        public Miberia.Common.Text.EolFinder EolFinder => this.eolFinder ?? (this.eolFinder = this.CreateEolFinder());
        /// <summary>Initializes <see cref="EolFinder"/>.</summary>
        protected abstract Miberia.Common.Text.EolFinder CreateEolFinder();
        public char[] NewLineChars { get; internal set; }
        #endregion

        /// <summary>Provides support for pretty printing.</summary>
        #region PrettyPrinter
        /// <summary>Answer a non-null object if this language supports pretty printing.</summary>
        public virtual AstDelegateProvider<PrettyPrinterDelegate, PrettyPrinterContext> GetPrettyPrinterDelegateProvider() => null;

        public abstract IPrettyPrinter PrettyPrinter { get; }

        /// <summary>Answer the pretty printer template of this language.</summary>
        public abstract SingleLanguageTemplate GetPrettyPrinterTemplate();

        /// <summary>Answer a template reader, or an exception if this language doesn't provide pretty printing.</summary>
        protected abstract TemplateReader GetTemplateReader();

        /// <summary>Load a pretty printer template from a flat file at assembly path, or at <typeparamref name="T"/> namespace.</summary>
        public SingleLanguageTemplate ReadTemplate<T>(string templateFile)
            where T : PrettyPrinter
        {
            var type = typeof(T);
            var assembly = type.Assembly;
            var location = new Uri(assembly.Location);
            var templateReader = GetTemplateReader();
            string filePath;
            // A template file beside the assembly takes priority over the embedded resource, so it
            // can be replaced without a rebuild.
            if (location.IsFile && File.Exists(filePath = Path.Combine(Path.GetDirectoryName(location.LocalPath), templateFile)))
            {
                using (var reader = new StreamReader(filePath, System.Text.Encoding.UTF8))
                    return ReadTemplate<T>(filePath, templateReader.Read(reader, filePath, compoundMap, this.CompoundCount));
            }
            else
            {
                // The resource name is the namespace of T plus the file name, e.g. "A.B" and
                // "x.tpl" give "A.B.x.tpl".
                var fullName = type.Namespace + "." + templateFile;
                using (var stream = assembly.GetManifestResourceStream(fullName))
                {
                    if (stream == null)
                        throw new InvalidOperationException("Missing template resource '" + fullName + "'.");
                    return ReadTemplate<T>(fullName, templateReader.Read(new StreamReader(stream), fullName, compoundMap, this.CompoundCount));
                }
            }

            // Turns a null result from the reader into an error that names the source path.
            static SingleLanguageTemplate ReadTemplate<T>(string templatePath, SingleLanguageTemplate template)
                where T : PrettyPrinter
            {
                if (template == null)
                    throw new InvalidOperationException("No templates could be read from '" + templatePath + "'.");
                return template;
            }
        }
        #endregion

        /// <summary>Provides support for terminal ids (internal) and compound ids (external).</summary>
        #region DispatchIds
        private static LanguageServices[] allServices = new LanguageServices[4];
        private static readonly object lck = new object();
        protected static void RegisterNonCompoundCount(int count) => DispatchData.RegisterNonCompoundCount(count);

        /// <summary>The dispatchable descendants of an SBR compound type.</summary>
        /// <param name="languageExtent">static dispatch id for this langauge or any of its ancestors.</param>
        /// <param name="astConstant">An AST constant defined in the grammar of this language.</param>
        /// <returns>
        /// The set of all SBR visitor method ids, these are not instance-independent and thus limited to the <see cref="DispatchData.MaxLanguages"/> set.
        /// </returns>
        /// <remarks>Compound AST node types are only visited through the dynamic type of their subtree.</remarks>
        internal int[] GetCompoundDescendants(int languageExtent, int astConstant) => this.compoundDescendantsByLanguage[languageExtent][astConstant];

        /// <summary>Number of non-nonterminal SBR visitor methods of AST nodes.</summary>
        internal int CompoundCount => this.compoundNames.Length;

        /// <summary>The name of an SBR visitor method for a given AST node type.</summary>
        /// <param name="typeId">Zero-based index in the language's set. According to <see cref="ConstantIds.NonCompoundNodeTypeIdOffset"/>, parsed names aren't prefixed by language or given a suffix.</param>
        public string GetCompoundName(int typeId) => this.compoundNames[typeId];

        /// <summary>ID-based String mapping of compound AST nodes.</summary>
        public bool GetCompoundTypeId(string compoundName, out int typeId) => this.compoundMap.TryGetValue(compoundName, out typeId);

        /// <summary>Create an instance of <see cref="LanguageServices"/> for a language class and return it.</summary>
        /// <param name="langId">Identifies a <see cref="LanguageServices"/> in the range <c>[1..<see cref="DispatchData.LanguageCount"/>]</c> (inclusive).</param>
        /// <returns>The corresponding language services object managing a unique language.</returns>
        public static LanguageServices GetLanguageServices(uint langId) => allServices[langId - 1];
        #endregion
    }
}
