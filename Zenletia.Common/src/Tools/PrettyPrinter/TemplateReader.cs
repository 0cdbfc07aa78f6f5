/*
 * Turns pretty-printer template text into a SingleLanguageTemplate. ReadTokens lazily splits the
 * text into identifier, number and single-character tokens, skipping whitespace and '//' comments.
 * A chain of recursive-descent parsers, from ReadTemplates down to ParseSubslot and
 * ParseOperation, walks those tokens with cursors that Save, Commit, Rollback or Restore so that a
 * failed alternative can be retried. While parsing, each slot is recorded by name in slots, and
 * untagged delayed-newline ops are cached per case through delayedNewLines and caseCounter. Read
 * then places each template by id using the single and multi name maps, and hangs any leftover
 * template on the slots that share its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Matchine.Runtime;
using System.Collections;
using Miberia.Common.Collections;
using FailOps = Zenletia.Matchine.Runtime.FailTest.AnyTypeButStructMatch.MatcherOps;
using NullableFailOps = Zenletia.Matchine.Runtime.FailTest.Nullable.MatcherOps;
using Matcher = Zenletia.Matchine.Runtime.Matcher;


namespace Zenletia.Common.Tools.PrettyPrinter
{
	/// <summary>
	/// Subclasses supply Setup and may override ParseOperation to accept more operation characters.
	/// Parse state lives in instance fields, so Read calls on one instance must not overlap.
	/// </summary>
	public abstract class TemplateReader
	{
		/// <summary>
		/// Token categories made by ReadTokens: Ident for names (which may carry a backtick and
		/// digits), Number for digit runs, and Char for any other single non-space character.
		/// </summary>
		protected enum Kind
		{
			Ident = 0,
			Number = 1,
			Char = 2,
		}

		/// <summary>
		/// Every parsed slot, grouped by the identifier written inside it; Read uses it to attach
		/// leftover templates as SlotOverrideTemplate.
		/// </summary>
		private readonly Dictionary<string, List<AstTemplate>> slots = new Dictionary<string, List<AstTemplate>>();
		/// <summary>
		/// Untagged delayed-newline ops for the current case, keyed by the '%' number; ResetCase
		/// clears it.
		/// </summary>
		private readonly Dictionary<int, PrintOp> delayedNewLines = new Dictionary<int, PrintOp>();
		/// <summary>
		/// Incremented once per case and shifted into the high bits of delayed-newline ids, so the
		/// same '%n' in different cases gives different ids.
		/// </summary>
		private int caseCounter;

		protected TemplateReader()
		{
		}

		/// <summary>
		/// Maps a template name to every AST part id it applies to; called once per Read, before
		/// any template is placed.
		/// </summary>
		protected abstract Dictionary<string, int[]> Setup();

		/// <summary>
		/// Value1 holds the character of a Char token and is 0 otherwise; Value2 holds the text of
		/// Ident and Number tokens and is null for Char. Line and Column are 1-based and mark the
		/// token's first character.
		/// </summary>
		protected class Token
		{
			public readonly char Value1;
			public readonly string Value2;
			public readonly TemplateReader.Kind Kind;
			public readonly int Line;
			public readonly int Column;

			public Token(char value1, string value2, TemplateReader.Kind kind, int line, int column)
			{
				Value1 = value1;
				Value2 = value2;
				Kind = kind;
				Line = line;
				Column = column;
			}
		};

		/// <summary>
		/// Written by every token check (Ident, Semicolon and the rest), so after a failed parse
		/// they describe the last check made, which ReadTemplates puts into its error.
		/// </summary>
		Token tested;
		string expected;

		internal SingleLanguageTemplate Read(TextReader input, string assemblyPath, Dictionary<string, int> singleMapper, int astPartsCount)
		{
			// Cleared first so that slots from an earlier Read cannot receive this input's
			// templates.
			slots.Clear();
			Dictionary<string, int[]> multiMapper = Setup();
			// Sized to astPartsCount up front so templates[id] can be assigned in any order.
			ArrayList<Template> templates = new ArrayList<Template>(astPartsCount, false) { Count = astPartsCount };
			List<Template> unused = null;
			// Marks ids filled through singleMapper. A template named for that exact id always
			// wins over a shared one from multiMapper, whatever their order in the input: a later
			// direct name overwrites, and an earlier one makes the shared assignment skip that id.
			BitArray specificTemplateSet = new BitArray(astPartsCount);
			string selectorClass;
			string selectorAssembly;
			var tks = ReadTokens(input);
			var ts = ReadTemplates(tks, out selectorClass, out selectorAssembly);
			// ReadTemplates gives null when no template was parsed (the list is only created by
			// the first add), and Read passes that on.
			if (ts == null) return null;

			foreach (var t in ts)
			{
				bool used = false;
				int id;
				string name = t.Name;
				if (singleMapper.TryGetValue(name, out id))
				{
					templates[id] = t;
					if (id >= specificTemplateSet.Length)
						specificTemplateSet.Length = id + 1;
					specificTemplateSet.Set(id, true);
					used = true;
				}

				int[] ids;
				// For example, if multiMapper maps "Expr" to {4, 7} and id 7 was named directly,
				// only id 4 gets this template. Among shared templates, a later one replaces an
				// earlier one on overlapping ids.
				if (multiMapper.TryGetValue(name, out ids))
				{
					used = true;
					for (int j = ids.Length - 1; j >= 0; j--)
					{
						id = ids[j];
						if (!IsSpecificTemplate(id, specificTemplateSet))
							templates[id] = t;
					}
				}

				// A template matched by neither map is kept for the slot-override pass below.
				if (!used)
				{
					if (unused == null)
						unused = new List<Template>();
					unused.Add(t);
				}
			}

			// Each leftover template must share its name with at least one slot in the parsed
			// cases. It becomes the SlotOverrideTemplate of every such slot, and a later leftover
			// of the same name replaces an earlier one. A name with no slot throws.
			if (unused != null)
				foreach (var item in unused)
				{
					List<AstTemplate> list;
					bool res = false;
					if (slots.TryGetValue(item.Name, out list))
					{
						foreach (var slot in list)
						{
							slot.SlotOverrideTemplate = item;
							res = true;
						}
					}
					if (!res)
						throw new InvalidOperationException(string.Format("Template '{0}' is never used", item.Name));
				}
			// The selector assembly name is combined with the directory of assemblyPath, so it is
			// resolved next to that assembly; with no selector clause it stays null.
			return new SingleLanguageTemplate(templates.ToArray(), selectorClass, (selectorAssembly == null) ? null : Path.Combine(Path.GetDirectoryName(assemblyPath), selectorAssembly));
		}

		/// <summary>
		/// Grows the bit set to cover id before testing it, so an id past the set's length counts
		/// as not specific instead of making BitArray.Get throw.
		/// </summary>
		private static bool IsSpecificTemplate(int id, BitArray specificTemplateSet)
		{
			if (id >= specificTemplateSet.Length)
			{
				specificTemplateSet.Length = id + 1;
				return false;
			}
			return specificTemplateSet.Get(id);
		}

		/// <summary>
		/// Appends rather than replaces, so every slot that uses the same name stays listed for the
		/// override pass.
		/// </summary>
		private void SaveSlot(string name, AstTemplate slot)
		{
			List<AstTemplate> list;
			if (!slots.TryGetValue(name, out list))
				slots.Add(name, list = new List<AstTemplate>());
			list.Add(slot);
		}

		/// <summary>
		/// Run before each case so that its delayed-newline ops get fresh ids and the cache from
		/// the previous case is not reused.
		/// </summary>
		private void ResetCase()
		{
			delayedNewLines.Clear();
			caseCounter++;
		}

		/// <summary>
		/// Reads one operation from the start of tks and appends its PrintOp to ops, creating the
		/// list on first use. Returns true on a match and null when the first token is not a known
		/// operation, which is the result ParseOperations treats as the end of a run. With a null
		/// tag, shared PrintOp instances are used; with a tag, a new instance is made, because the
		/// tag is written into the op below.
		/// </summary>
		protected virtual bool? ParseOperation(in Fragment<Token> tks, string tag, ref List<PrintOp> ops)
		{
			var enm = tks.GetEnumerator();
			if (enm.MoveNext())
			{
				PrintOp op;
				var tk = enm.Current;
				if (tk.Kind == Kind.Char)
				{
					int amount, n;
					switch (tk.Value1)
					{
						case '~':
							// Each accepted token is followed by SyncParent, the same step every
							// parser here uses to hand its progress back to the parent cursor.
							enm.SyncParent();
							// amount is the run length: "~~~" gives 3. Only a lone '~' may take a
							// following number, so "~4" gives 4, while "~~4" gives 2 and leaves
							// the number unread here.
							amount = ParseConsecutiveOperation(ref enm, '~') + 1;
							if (amount == 1 && ParseNumber(ref enm, out n))
								amount = n;
							op = tag == null && amount == 1 ? PrintOp.OptSpace : new PrintOp(PrintOpCode.OptSpace, amount);
							break;
						case '#':
							enm.SyncParent();
							// Same counting rule as '~', but for fixed spaces: "##" gives 2 and
							// "#3" gives 3.
							amount = ParseConsecutiveOperation(ref enm, '#') + 1;
							if (amount == 1 && ParseNumber(ref enm, out n))
								amount = n;
							op = tag == null && amount == 1 ? PrintOp.Space : new PrintOp(PrintOpCode.Space, amount);
							break;
						case '^':
							enm.SyncParent();
							op = tag == null ? PrintOp.NewLine : new PrintOp(PrintOpCode.NewLine, 1);
							break;
						case '$':
							enm.SyncParent();
							// '$' takes an optional number, so "$" gives 1 and "$2" gives 2.
							if (!ParseNumber(ref enm, out amount))
								amount = 1;
							op = tag == null && amount == 1 ? PrintOp.OptNewLine : new PrintOp(PrintOpCode.OptNewLine, amount);
							break;
						case '+':
							enm.SyncParent();
							op = tag == null ? PrintOp.IncIndent : new PrintOp(PrintOpCode.IncIndent, 1);
							break;
						case '-':
							enm.SyncParent();
							op = tag == null ? PrintOp.DecIndent : new PrintOp(PrintOpCode.DecIndent, 1);
							break;
						case '>':
							enm.SyncParent();
							op = tag == null ? PrintOp.Indent : new PrintOp(PrintOpCode.Indent, 1);
							break;
						case '<':
							enm.SyncParent();
							op = tag == null ? PrintOp.Unindent : new PrintOp(PrintOpCode.Unindent, 1);
							break;
						// A single '|' sets an anchor; a second '|' right after it turns the op
						// into a margin reset instead.
						case '|':
							enm.SyncParent();
							amount = 1;
							if (enm.MoveNext() && (enm.Current.Kind == Kind.Char && enm.Current.Value1 == '|'))
							{
								enm.SyncParent();
								amount++;
							}
							op = tag == null ? (amount == 2 ? PrintOp.ResetMargin : PrintOp.Anchor) : (amount == 2 ? new PrintOp(PrintOpCode.ResetMargin, 0) : new PrintOp(PrintOpCode.Anchor, 0));
							break;
						// '%' takes an optional number, defaulting to 0; GetSpaceOrNewLine decides
						// whether the op is shared or new.
						case '%':
							enm.SyncParent();
							if (!ParseNumber(ref enm, out amount))
								amount = 0;
							op = GetSpaceOrNewLine(amount, tag != null);
							break;
						case '*':
							// A failed flag parse rejects the whole operation, so the '*' is not
							// taken.
							if (!ParseFlag(ref enm, out op, tag != null))
								return default;
							break;
						default:
							return default;
					}

					// op is null when ParseFlag accepted the tokens without building an op;
					// nothing is added then, but the call still counts as a match.
					if (op != null)
					{
						op.Tag = tag;
						if (ops == null)
							ops = new List<PrintOp>();
						ops.Add(op);
					}
					return true;
				}
			}
			return default;
		}


		// '*' ( '*'
		// 	| ( 'NL' | 'MLL' ) '.' ( 'on' | 'off' ) )
		private bool ParseFlag(ref Cursor<Token> e, out PrintOp op, bool hasTag)
		{
			// Entered with the cursor on '*'. A second '*' gives RestoreFlags; otherwise the flag
			// must be Ident '.' on/off, so "*NL.off" gives DisableNewLines and "*MLL.on" gives
			// EnableMaxLineLength. Returns false at end of input or for a flag name other than NL
			// or MLL.
			op = null;
			bool status = default;
			if (e.MoveNext())
			{
				Token tk = e.Current;
				if (tk.Kind == Kind.Char && tk.Value1 == '*')
				{
					op = !hasTag ? PrintOp.RestoreFlags : new PrintOp(PrintOpCode.RestoreFlags, 0);
				}
				else
				{
					Token flag = tk;
					if (flag.Kind is Kind.Ident && e.MoveNext() && (tk = e.Current).Kind is Kind.Char && tk.Value1 is '.' && e.MoveNext() && (tk = e.Current).Kind is Kind.Ident && GetFlagValue(tk, out status))
					{
						switch (flag.Value2)
						{
							case "MLL":
								op = !status ? (!hasTag ? PrintOp.DisableMaxLineLength : new PrintOp(PrintOpCode.DisableMaxLineLength, 0)) : (!hasTag ? PrintOp.EnableMaxLineLength : new PrintOp(PrintOpCode.EnableMaxLineLength, 0));
								break;
							case "NL":
								op = !status ? (!hasTag ? PrintOp.DisableNewLines : new PrintOp(PrintOpCode.DisableNewLines, 0)) : (!hasTag ? PrintOp.EnableNewLines : new PrintOp(PrintOpCode.EnableNewLines, 0));
								break;
							default:
								return false;
						}
					}
				}
				e.SyncParent();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Accepts only "on" and "off"; status is true only for "on". Any other word returns false
		/// with status false.
		/// </summary>
		private bool GetFlagValue(Token tk, out bool status)
		{
			status = false;
			if (tk.Value2 == "on")
			{
				status = true;
				return true;
			}
			else
				return tk.Value2 == "off";
		}

		/// <summary>
		/// The DelayedNewLine id puts caseCounter above bit 16 and n below it: caseCounter 3 with
		/// "%2" gives (3 &lt;&lt; 16) | 2 = 196610. The case stays distinct in the id only while n
		/// fits in 16 bits. Tagged ops are new on each call; untagged ones are cached per case, so
		/// every "%2" in one case returns the same op.
		/// </summary>
		private PrintOp GetSpaceOrNewLine(int n, bool hasTag = false)
		{
			if (hasTag)
				return PrintOp.DelayedNewLine((caseCounter << 16) | n);
			else
			{
				PrintOp op;
				if (!delayedNewLines.TryGetValue(n, out op))
					delayedNewLines.Add(n, op = PrintOp.DelayedNewLine((caseCounter << 16) | n));
				return op;
			}
		}

		/// <summary>
		/// Counts further tokens equal to op after the first one, which the caller has already
		/// taken; returns 0 when the next token differs or input ends.
		/// </summary>
		protected static int ParseConsecutiveOperation(ref Cursor<Token> tks, char op)
		{
			int amount = 0;
			while (tks.MoveNext() && tks.Current.Kind == Kind.Char && tks.Current.Value1 == op)
			{
				tks.SyncParent();
				amount++;
			}
			return amount;
		}

		/// <summary>
		/// Takes a following Number token as n; a digit run too large for int makes int.Parse
		/// throw. On no match, n is 0.
		/// </summary>
		protected static bool ParseNumber(ref Cursor<Token> tks, out int n)
		{
			if (tks.MoveNext() && tks.Current.Kind == Kind.Number)
			{
				tks.SyncParent();
				n = int.Parse(tks.Current.Value2);
				return true;
			}
			else
			{
				n = 0;
			}
			return false;
		}

		/// <summary>
		/// String form of the run counter. Unlike the token form, it counts from i itself: "~~~#"
		/// from i = 0 returns 3 and leaves i at 3.
		/// </summary>
		protected static int ParseConsecutiveOperation(string operations, char op, ref int i, int len)
		{
			int amount = 0;
			while (i < len && operations[i] == op)
			{
				amount++;
				i++;
			}
			return amount;
		}

		/// <summary>
		/// Reads the digit run that starts at i and leaves i just past it: "12x" from 0 gives n =
		/// 12 and i = 2. With no digit at i, it returns false and i is unchanged.
		/// </summary>
		protected static bool ParseNumber(string operations, ref int i, int len, out int n)
		{
			n = 0;
			int j = i;
			while (i < len && char.IsNumber(operations[i]))
				i++;
			if (j == i)
				return false;
			n = int.Parse(operations.Substring(j, i - j));
			return true;
		}

		/// <summary>
		/// "Found" shows ch when it is not '\0', else str, else "EOF" when str is null too; ??
		/// binds tighter than ?:, so "EOF" is only the fallback for str.
		/// </summary>
		protected void ThrowException(string msg, int line, int col, string str, char ch)
		{
			string s = "Error: '{0}' at ({1}, {2}). Found '{3}'";
			object[] args = { msg, line, col, ch != 0 ? ch : (object)str ?? "EOF" };
			throw new InvalidOperationException(string.Format(s, args));
		}

		/// <summary>
		/// A lazy iterator: tokens are read only as the parser pulls them, so a reader error shows
		/// up during parsing. The column counts the characters read on the current line.
		/// </summary>
		private IEnumerable<Token> ReadTokens(TextReader input)
		{
			// The buffer starts at 20 chars and Append doubles it as needed; it is reused across
			// tokens because each token copies its text into a new string.
			char[] buf = new char[20];
			int currLine = 1, currCol = 0;
			while (true)
			{
				int ch2 = input.Read();
				currCol++;
				if (ch2 < 0) yield break;
				char ch = (char)ch2;
				// An identifier starts with a letter or '_'; the characters after it must be
				// letters or digits.
				if (char.IsLetter(ch) || (ch == '_'))
				{
					int line = currLine, col = currCol, pos = 0;
					Append(ch, ref buf, ref pos);
					while (char.IsLetterOrDigit((ch = (char)input.Peek())))
					{
						Append(ch, ref buf, ref pos);
						input.Read();
						currCol++;
					}
					// A backtick and the digits after it stay in the identifier, so "List`2" is
					// one token.
					if (ch == '`')
					{

						Append(ch, ref buf, ref pos);
						input.Read();
						currCol++;
						while (char.IsDigit((ch = (char)input.Peek())))
						{
							Append(ch, ref buf, ref pos);
							input.Read();
							currCol++;
						}
					}
					// ch still holds the peeked character, which has not been consumed; clearing
					// it keeps the line-end check below from counting a newline that the next pass
					// will read.
					ch = '\0';
					yield return new Token((char)0, new string(buf, 0, pos), Kind.Ident, line, col);
				}
				else if (char.IsDigit(ch))
				{
					int pos = 0, line = currLine, col = currCol;

					Append(ch, ref buf, ref pos);

					while (char.IsDigit((ch = (char)input.Peek())))
					{
						Append(ch, ref buf, ref pos);
						input.Read();
						currCol++;
					}

					ch = '\0';
					yield return new Token((char)0, new string(buf, 0, pos), Kind.Number, line, col);
				}
				else if (!char.IsWhiteSpace(ch))
				{
					// "//" skips to the end of the line. For "\r\n" the loop passes the '\r' and
					// stops on '\n'; a lone '\r' also ends it. ch is then the line end, so the
					// check below moves to the next line.
					if (ch == '/' && input.Peek() == '/')
					{
						while ((ch2 = input.Read()) > 0 && (ch = (char)ch2) != '\n' && (ch != '\r' || input.Peek() == '\n')) ;
						// End of input inside a comment ends the token stream.
						if (ch2 < 0) yield break;
					}
					else
					{
						// Any other non-space character is a one-character token; continue skips
						// the line-end check, since it cannot be a line break.
						yield return new Token(ch, null, Kind.Char, currLine, currCol);
						continue;
					}
				}
				// '\n' and a lone '\r' each advance the line; in "\r\n" only the '\n' counts, so
				// the pair adds one line.
				if (ch == '\n' || (ch == '\r' && input.Peek() != '\n'))
				{
					currLine++;
					currCol = 0;
				}
			}
		}

		/// <summary>
		/// buf is passed by ref because Array.Resize replaces it with a larger array when pos
		/// reaches its end.
		/// </summary>
		private static void Append(char ch, ref char[] buf, ref int pos)
		{
			if (pos >= buf.Length)
				Array.Resize(ref buf, buf.Length * 2);
			buf[pos++] = ch;
		}

		/// <summary>
		/// Each check below returns the token on a match and null otherwise; that null is what the
		/// FailOps.MλIsFail tests in the parsers see.
		/// </summary>
		private Token Ident(Token tk)
		{
			tested = tk;
			expected = "Ident";
			return tk.Kind == Kind.Ident ? tk : null;
		}

		private Token Assign(Token tk)
		{
			tested = tk;
			expected = "=";
			return tk.Kind == Kind.Char && tk.Value1 == '=' ? tk : null;
		}

		private Token Comma(Token tk)
		{
			tested = tk;
			expected = ",";
			return tk.Kind == Kind.Char && tk.Value1 == ',' ? tk : null;
		}

		private Token Semicolon(Token tk)
		{
			tested = tk;
			expected = ";";
			return tk.Kind == Kind.Char && tk.Value1 == ';' ? tk : null;
		}

		private Token LBracket(Token tk)
		{
			tested = tk;
			expected = "[";
			return tk.Kind == Kind.Char && tk.Value1 == '[' ? tk : null;
		}

		private Token RBracket(Token tk)
		{
			tested = tk;
			expected = "]";
			return tk.Kind == Kind.Char && tk.Value1 == ']' ? tk : null;
		}

		private Token Dot(Token tk)
		{
			tested = tk;
			expected = ".";
			return tk.Kind == Kind.Char && tk.Value1 == '.' ? tk : null;
		}

		private Token At(Token tk)
		{
			tested = tk;
			expected = "@";
			return tk.Kind == Kind.Char && tk.Value1 == '@' ? tk : null;
		}

		// selector template*
		private IList<Template> ReadTemplates(IEnumerable<Token> tks, out string selectorClass, out string selectorAssembly)
		{
			selectorClass = null;
			selectorAssembly = null;
			// Every parser below follows one pattern: Save before trying a sub-rule on a fragment,
			// then Sync and Commit when it succeeds, Rollback when it fails, and Reset(rootIndex)
			// when the whole rule fails.
			var cr = default(CursorForEnum<Token>);
			int rootIndex = 0;
			IList<Template> templates = null;
			if (Matcher.AllocOps.MλAlloc<Token>(tks, ref cr))
			{
				rootIndex = cr.c.RootIndex;
				cr.c.Save();
				var fragment = cr.c.CreateFragment();
				// The selector clause is optional: ParseSelector returns true whether or not it
				// finds one.
				if (NullableFailOps.MλIsFail(ParseSelector(in fragment, out selectorClass, out selectorAssembly)))
				{
					cr.c.Rollback();
				}
				else
				{
					cr.c.Sync();
					cr.c.Commit();
					int count = 0;
					// Templates are read until one fails to parse; a failed attempt is rolled
					// back, not reported here.
					while (true)
					{
						cr.c.Save();
						fragment = cr.c.CreateFragment();
						Template template = ParseTemplate(in fragment);
						if (FailOps.MλIsFail(template))
						{
							cr.c.Rollback();
							break;
						}
						cr.c.Sync();
						cr.c.Commit();
						MatcherOps.AddBinding<Template, Template>(ref templates, template);
						count = templates == null ? 0 : templates.Count;
					}
					// count is the list size after the last successful add, so the list is trimmed
					// to the templates actually parsed.
					MatcherOps.SetLength<Template>(templates, count);
					// All tokens must be used up. Leftover tokens that do not form a template fall
					// through to the error below.
					if (!cr.c.MoveNext())
					{
						cr.c.SyncParent();
						return templates;
					}
				}
			}
			cr.c.Reset(rootIndex);
			// The message uses tested and expected, which hold the last token check made inside
			// the failed attempt.
			throw new InvalidOperationException(string.Format("Error parsing template at ({0}, {1}) '{2}' expected", tested.Line, tested.Column, expected));
		}

		// [ 'SELECTORS' dottedName [ '@' dottedName ] ';' ]
		private bool? ParseSelector(in Fragment<Token> tks, out string selectorClass, out string selectorAssembly)
		{
			// Matches only when the first token is the identifier "SELECTORS"; otherwise it resets
			// and still returns true, which keeps the clause optional.
			selectorClass = null;
			selectorAssembly = null;
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				if (cr.c.MoveNext() && !FailOps.MλIsFail(Ident(cr.c.Value)) && cr.c.Value.Value2 == "SELECTORS")
				{
					cr.c.Save();
					var fragment = cr.c.CreateFragment();
					string className = ParseDottedName(in fragment);
					if (FailOps.MλIsFail(className))
					{
						cr.c.Rollback();
					}
					else
					{
						cr.c.Sync();
						cr.c.Commit();
						selectorClass = className;
						// This Save marks the point before a possible '@', so Restore can go back
						// and retry with just ';', and previousAssembly undoes selectorAssembly.
						string previousAssembly = selectorAssembly;
						cr.c.Save();
						bool matched = false;
						if (cr.c.MoveNext())
						{
							if (!FailOps.MλIsFail(At(cr.c.Value)))
							{
								cr.c.Save();
								fragment = cr.c.CreateFragment();
								string assemblyName = ParseDottedName(in fragment);
								if (FailOps.MλIsFail(assemblyName))
								{
									cr.c.Rollback();
								}
								else
								{
									cr.c.Sync();
									cr.c.Commit();
									selectorAssembly = assemblyName;
									matched = cr.c.MoveNext() && !FailOps.MλIsFail(Semicolon(cr.c.Value));
								}
							}
							if (!matched)
							{
								cr.c.Restore();
								selectorAssembly = previousAssembly;
							}
						}
						// With no usable '@' part, the class name must be followed directly by
						// ';'.
						if (!matched)
							matched = cr.c.MoveNext() && !FailOps.MλIsFail(Semicolon(cr.c.Value));
						if (matched)
						{
							cr.c.SyncParent();
							return true;
						}
						cr.c.Rollback();
					}
				}
			}
			cr.c.Reset(rootIndex);
			return true;
		}

		// Ident ( '.' Ident )*
		private string ParseDottedName(in Fragment<Token> tks)
		{
			// Joins the names with dots, so "A.B.C" gives "A.B.C".
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			IList<Token> rest = null;
			int count = 0;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				Token start;
				if (cr.c.MoveNext() && !FailOps.MλIsFail(start = Ident(cr.c.Value)))
				{
					bool atEnd = false;
					while (true)
					{
						cr.c.Save();
						if (!cr.c.MoveNext())
						{
							atEnd = true;
							break;
						}
						// count keeps the list length from before this pair. A '.' with no
						// identifier after it is trimmed away below, so "A.B." gives "A.B".
						count = rest == null ? 0 : rest.Count;
						Token dot = Dot(cr.c.Value);
						if (FailOps.MλIsFail(dot))
							break;
						MatcherOps.AddBinding<Token, Token>(ref rest, dot);
						if (!cr.c.MoveNext())
							break;
						Token part = Ident(cr.c.Value);
						if (FailOps.MλIsFail(part))
							break;
						MatcherOps.AddBinding<Token, Token>(ref rest, part);
						cr.c.Commit();
					}
					// When input ended at the loop head, no partial pair was added, so nothing is
					// trimmed.
					if (!atEnd)
						MatcherOps.SetLength<Token>(rest, count);
					cr.c.Rollback();
					cr.c.SyncParent();
					// rest alternates '.' Char tokens and Ident tokens, appended in order after
					// the first name.
					var sb = new StringBuilder(start.Value2);
					if (rest != null)
						foreach (var item in rest)
							if (item.Kind == Kind.Char)
								sb.Append(item.Value1);
							else
								sb.Append(item.Value2);
					return sb.ToString();
				}
			}
			cr.c.Reset(rootIndex);
			return null;
		}

		// Ident '=' templateBody
		private Template ParseTemplate(in Fragment<Token> tks)
		{
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				Token name;
				// Needs a name followed by '='; the name becomes the base tag for every op in the
				// template.
				if (cr.c.MoveNext() && !FailOps.MλIsFail(name = Ident(cr.c.Value))
					&& cr.c.MoveNext() && !FailOps.MλIsFail(Assign(cr.c.Value)))
				{
					cr.c.Save();
					var fragment = cr.c.CreateFragment();
					IList<BaseCompoundTemplate> cases = ParseTemplateBody(in fragment, name.Value2);
					if (FailOps.MλIsFail(cases))
					{
						cr.c.Rollback();
					}
					else
					{
						cr.c.Sync();
						cr.c.Commit();
						cr.c.SyncParent();
						var body = new BaseCompoundTemplate[cases.Count];
						cases.CopyTo(body, 0);
						return new Template(name.Value2, body);
					}
				}
			}
			cr.c.Reset(rootIndex);
			return null;
		}

		// case ( ',' case )* ';'
		private IList<BaseCompoundTemplate> ParseTemplateBody(in Fragment<Token> tks, string tag)
		{
			// c numbers the cases, so template "Foo" tags them "Foo.0", "Foo.1", and so on.
			int c = 0;
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			IList<BaseCompoundTemplate> list = null;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				cr.c.Save();
				var fragment = cr.c.CreateFragment();
				BaseCompoundTemplate first = ParseCase(in fragment, GetTag(tag, ref c));
				if (FailOps.MλIsFail(first))
				{
					cr.c.Rollback();
				}
				else
				{
					cr.c.Sync();
					cr.c.Commit();
					MatcherOps.AddBinding<BaseCompoundTemplate, BaseCompoundTemplate>(ref list, first);
					int count = 0;
					bool atEnd = false;
					while (true)
					{
						cr.c.Save();
						if (!cr.c.MoveNext())
						{
							atEnd = true;
							break;
						}
						count = list == null ? 0 : list.Count;
						// A missing comma ends the case list; after that a ';' is required.
						if (FailOps.MλIsFail(Comma(cr.c.Value)))
							break;
						cr.c.Save();
						fragment = cr.c.CreateFragment();
						BaseCompoundTemplate next = ParseCase(in fragment, GetTag(tag, ref c));
						if (FailOps.MλIsFail(next))
						{
							cr.c.Rollback();
							break;
						}
						cr.c.Sync();
						cr.c.Commit();
						MatcherOps.AddBinding<BaseCompoundTemplate, BaseCompoundTemplate>(ref list, next);
						cr.c.Commit();
					}
					if (!atEnd)
						MatcherOps.SetLength<BaseCompoundTemplate>(list, count);
					cr.c.Rollback();
					if (cr.c.MoveNext() && !FailOps.MλIsFail(Semicolon(cr.c.Value)))
					{
						cr.c.SyncParent();
						return list;
					}
				}
			}
			cr.c.Reset(rootIndex);
			return null;
		}

		/// <summary>
		/// Appends x and then increments it: baseName "Foo.0" with x = 2 gives "Foo.0.2" and leaves
		/// x at 3.
		/// </summary>
		private string GetTag(string baseName, ref int x)
		{
			return baseName + "." + (x++);
		}

		/// <summary>
		/// Used for fixed part names such as "pre", "enter" and "exit".
		/// </summary>
		private string GetTag(string baseName, string partName)
		{
			return baseName + "." + partName;
		}

		private BaseCompoundTemplate ParseCase(in Fragment<Token> tks, string tag)
		{
			// ResetCase runs first, so each case gets a new caseCounter value and an empty
			// delayed-newline cache.
			ResetCase();
			return ParseCase2(in tks, tag);
		}

		// '[' slot+ operations ']'
		private BaseCompoundTemplate ParseCase2(in Fragment<Token> tks, string tag)
		{
			// Slots are tagged "<case>.0", "<case>.1", and so on, and the case's trailing ops are
			// tagged "<case>.exit". At least one slot is required before them.
			int c = 0;
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			IList<BaseSlotTemplate> items = null;
			PrintOp[] exits = null;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				if (cr.c.MoveNext() && !FailOps.MλIsFail(LBracket(cr.c.Value)))
				{
					bool foundSlot = false;
					int count = 0;
					while (true)
					{
						cr.c.Save();
						var fragment = cr.c.CreateFragment();
						BaseSlotTemplate slot = ParseSlot(in fragment, GetTag(tag, ref c));
						if (FailOps.MλIsFail(slot))
						{
							cr.c.Rollback();
							break;
						}
						cr.c.Sync();
						cr.c.Commit();
						MatcherOps.AddBinding<BaseSlotTemplate, BaseSlotTemplate>(ref items, slot);
						foundSlot = true;
						count = items == null ? 0 : items.Count;
					}
					if (foundSlot)
					{
						MatcherOps.SetLength<BaseSlotTemplate>(items, count);
						if (TryParseOperations(ref cr, GetTag(tag, "exit"), out exits)
							&& cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value)))
						{
							cr.c.SyncParent();
							var body = new BaseSlotTemplate[items.Count];
							items.CopyTo(body, 0);
							return new CompoundTemplate(exits, body);
						}
					}
				}
			}
			cr.c.Reset(rootIndex);
			return null;
		}

		/// <summary>
		/// Operations are optional: ParseOperations accepts zero ops and gives null. This returns
		/// false only when ParseOperations fails.
		/// </summary>
		private bool TryParseOperations(ref CursorForFragment<Token> cr, string tag, out PrintOp[] ops)
		{
			cr.c.Save();
			var fragment = cr.c.CreateFragment();
			if (NullableFailOps.MλIsFail(ParseOperations(in fragment, tag, out ops)))
			{
				cr.c.Rollback();
				return false;
			}
			cr.c.Sync();
			cr.c.Commit();
			return true;
		}

		// operation*, where an operation is
		// '~' [n]
		// | '#' [n]
		// | '^'
		// | '$' [n]
		// | '+'
		// | '-'
		// | '>'
		// | '<'
		// | '|'[|]
		// | '%' [n]
		// | '*' ( '*' | ( ( 'NL' | 'MLL' ) '.' ( 'on' | 'off' ) ) )
		private Nullable<bool> ParseOperations(in Fragment<Token> tks, string tag, out PrintOp[] ops)
		{
			// c numbers every attempt, so ops under "Foo.0.1.pre" are tagged "Foo.0.1.pre.0",
			// "Foo.0.1.pre.1", and so on.
			int c = 0;
			ops = null;
			List<PrintOp> list = null;
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			if (tks.MλAlloc(ref cr))
			{
				while (true)
				{
					cr.c.Save();
					var fragment = cr.c.CreateFragment();
					if (NullableFailOps.MλIsFail(ParseOperation(in fragment, GetTag(tag, ref c), ref list)))
					{
						cr.c.Rollback();
						break;
					}
					cr.c.Sync();
					cr.c.Commit();
				}
				cr.c.SyncParent();
				// An empty run gives null, not an empty array.
				ops = list == null || list.Count == 0 ? null : list.ToArray();
				return true;
			}
			cr.c.Reset(rootIndex);
			return default;
		}

		// operations '[' operations Ident [ subslot ] operations ']'
		private BaseSlotTemplate ParseSlot(in Fragment<Token> tks, string tag)
		{
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			PrintOp[] pre, enter;
			PrintOp[] exit = null;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				Token name;
				// Grammar: pre ops, '[', enter ops, the slot identifier, an optional subslot, exit
				// ops, ']'.
				if (TryParseOperations(ref cr, GetTag(tag, "pre"), out pre)
					&& cr.c.MoveNext() && !FailOps.MλIsFail(LBracket(cr.c.Value))
					&& TryParseOperations(ref cr, GetTag(tag, "enter"), out enter)
					&& cr.c.MoveNext() && !FailOps.MλIsFail(name = Ident(cr.c.Value)))
				{
					// This outer Save marks the point right after the slot name; Restore returns
					// there for the second try without a subslot.
					cr.c.Save();
					PrintOp[] enterItem, exitItem, enterSep, exitSep;
					bool? isSubslot = null;
					bool matched = false;
					cr.c.Save();
					var fragment = cr.c.CreateFragment();
					// The subslot uses the slot's tag as its base, so its ops get tags such as
					// "<slot>.enterItem.0".
					bool? subslot = ParseSubslot(in fragment, tag, out enterItem, out exitItem, out enterSep, out exitSep);
					if (NullableFailOps.MλIsFail(subslot))
					{
						cr.c.Rollback();
					}
					else
					{
						cr.c.Sync();
						cr.c.Commit();
						isSubslot = subslot;
						matched = TryParseOperations(ref cr, GetTag(tag, "exit"), out exit)
							&& cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value));
					}
					// The subslot failed, or it matched but the closing exit ops and ']' did not.
					// The subslot outputs are dropped and the rest is parsed again without one.
					if (!matched)
					{
						cr.c.Restore();
						isSubslot = null;
						enterItem = null;
						exitItem = null;
						enterSep = null;
						exitSep = null;
						matched = TryParseOperations(ref cr, GetTag(tag, "exit"), out exit)
							&& cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value));
					}
					if (matched)
					{
						cr.c.SyncParent();
						AstTemplate node;
						// A matched subslot makes a SequenceTemplate with item and separator ops;
						// otherwise a plain AstTemplate is built.
						if (isSubslot.HasValue)
							node = new SequenceTemplate(pre, enter, exit, enterItem, exitItem, enterSep, exitSep);
						else
							node = new AstTemplate(pre, enter, exit);

						// Registered under its identifier, so Read can attach a leftover template
						// of that name to this slot.
						SaveSlot(name.Value2, node);
						return node;
					}
					cr.c.Rollback();
				}
			}
			cr.c.Reset(rootIndex);
			return null;
		}

		// '[' operations Ident operations ']' '[' operations [ Ident operations ] ']'
		private Nullable<bool> ParseSubslot(in Fragment<Token> tks, string tag, out PrintOp[] enterItem, out PrintOp[] exitItem, out PrintOp[] enterSep, out PrintOp[] exitSep)
		{
			// Reads an item part '[' ops Ident ops ']' and then a separator part '[' ops [Ident
			// ops] ']'. The identifiers' text is not kept. Returns true on a match and null
			// otherwise.
			enterItem = null;
			exitItem = null;
			enterSep = null;
			exitSep = null;
			var cr = default(CursorForFragment<Token>);
			int rootIndex = 0;
			if (tks.MλAlloc(ref cr))
			{
				rootIndex = cr.c.RootIndex;
				if (cr.c.MoveNext() && !FailOps.MλIsFail(LBracket(cr.c.Value))
					&& TryParseOperations(ref cr, GetTag(tag, "enterItem"), out enterItem)
					&& cr.c.MoveNext() && !FailOps.MλIsFail(Ident(cr.c.Value))
					&& TryParseOperations(ref cr, GetTag(tag, "exitItem"), out exitItem)
					&& cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value))
					&& cr.c.MoveNext() && !FailOps.MλIsFail(LBracket(cr.c.Value))
					&& TryParseOperations(ref cr, GetTag(tag, "enterSep"), out enterSep))
				{
					// Saved before the optional separator identifier, so Restore can fall back to
					// a part that holds only enterSep ops, such as "[ ~ ]".
					cr.c.Save();
					bool matched = false;
					if (cr.c.MoveNext())
					{
						matched = !FailOps.MλIsFail(Ident(cr.c.Value))
							&& TryParseOperations(ref cr, GetTag(tag, "exitSep"), out exitSep)
							&& cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value));
						if (!matched)
							cr.c.Restore();
					}
					if (!matched)
						matched = cr.c.MoveNext() && !FailOps.MλIsFail(RBracket(cr.c.Value));
					if (matched)
					{
						cr.c.SyncParent();
						return true;
					}
					cr.c.Rollback();
				}
			}
			cr.c.Reset(rootIndex);
			return default;
		}
	}
}
