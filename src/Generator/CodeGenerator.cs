/*
 * Turns an XML description of code into CodeDom objects and then into C# or Visual Basic source
 * text, in two passes. The first pass walks the XML with XPath and builds a compile unit, a type
 * or an expression. Constructs CodeDom has no form for are emitted as marker comments, fake method
 * calls or prefixed names: foreach, using, lock, break, continue, var, shifts, type tests,
 * negations and AddressOf. The provider then prints the tree, and the second pass rewrites that
 * text with the static regular expressions at the bottom, turning each marker into real syntax and
 * tidying the layout. During the first pass, a stack of statement contexts tells nested builders
 * which collection they are filling and which loop encloses them.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;

namespace VelsaLia.Generator {
	/// <summary>
	/// Holds the state of one generation run over one XML document. The static Generate overloads
	/// create an instance, build its tree, print it with the provider and refine the printed text.
	/// </summary>
	public class CodeGenerator {
		/// <summary>
		/// This namespace is bound to the prefix c in the constructor, and every XPath query in the
		/// class uses that prefix, so elements in any other namespace are never read.
		/// </summary>
		public const string DefaultCodeDomNamespace = "http://www.velsalia.com/2008/codedom-compiler";

		/// <summary>
		/// Set only by the string constructor and null for the XPathDocument one. A null name skips
		/// the hosted VB namespace trimming, and string.Format prints it as empty in error
		/// comments.
		/// </summary>
		private string _fileName;
		private XPathDocument _document;
		/// <summary>
		/// The document's root element; CreateCodeObject dispatches on its name.
		/// </summary>
		private XPathNavigator _navigator;
		private XmlNamespaceManager _namespaceManager;
		/// <summary>
		/// One entry for each statement collection being filled, pushed and popped by
		/// CreateStatements. The top entry gives CurrentStatements, and break and continue walk the
		/// stack from innermost outwards to find the enclosing loop.
		/// </summary>
		private Stack<StatementContext> _context;
		private ProjectBuilder _builder;
		/// <summary>
		/// Set by CreateMemberProperty when a property had neither getter nor setter statements.
		/// CreateTypeDeclaration reads and clears it right after that member is built, so the
		/// backing field is declared just ahead of the property.
		/// </summary>
		private bool _memberPropertyRequiresSetterAndGetter;

		/// <summary>
		/// Builders for using, lock, foreach, while and C# increments add marker statements here,
		/// ahead of the statement they return. Reading it is only valid while CreateStatements has
		/// a context pushed; on an empty stack Peek throws.
		/// </summary>
		public CodeStatementCollection CurrentStatements {
			[DebuggerStepThrough]
			get { return _context.Peek().Statements; }
		}

		public XmlNamespaceManager NamespaceManager {
			[DebuggerStepThrough]
			get { return _namespaceManager; }
		}

		/// <summary>
		/// Creates a fresh provider for the current builder on every read and returns its
		/// extension, for example cs for CSharp.
		/// </summary>
		public static string ProviderFileExtension {
			get { return CodeDomProvider.CreateProvider(ProjectBuilder.Current.ProviderName).FileExtension; }
		}

		/// <summary>
		/// Parses the XML text with default reader settings and chains to the document constructor.
		/// The file name is stored only after that constructor has run, so nothing during
		/// construction can see it.
		/// </summary>
		public CodeGenerator(ProjectBuilder builder, string fileName, string codedomDocument)
			: this(builder, new XPathDocument(XmlReader.Create(new StringReader(codedomDocument), new XmlReaderSettings()))) {
			_fileName = fileName;
		}

		public CodeGenerator(ProjectBuilder builder, XPathDocument document) {
			_context = new Stack<StatementContext>();
			_builder = builder;
			_document = document;
			// Moves from the document node to the root element, because the document node has no
			// name to dispatch on.
			_navigator = _document.CreateNavigator().SelectSingleNode("*");
			_namespaceManager = new XmlNamespaceManager(_navigator.NameTable);
			_namespaceManager.AddNamespace("c", DefaultCodeDomNamespace);
		}

		/// <summary>
		/// True only when a project XML file exists in the named folder under the library root and
		/// the hash of the value ProjectBuilder.GetTicket extracts from it equals the expected
		/// value. The path is joined with a literal backslash.
		/// </summary>
		private static bool IsEditionInstalled(string folder, string ticket) {
			string path = Path.Combine(ProjectBuilder.LibraryRoot, folder + "\\VelsaLia.Project.xml");
			return File.Exists(path) && ProjectBuilder.ComputeHash(ProjectBuilder.GetTicket(File.ReadAllText(path))).Equals(ticket);
		}

		/// <summary>
		/// Each of these checks requires the one before it: Premium needs Standard, Unlimited needs
		/// Premium and Enterprise needs Unlimited. Checking Enterprise therefore reads and hashes
		/// up to four files.
		/// </summary>
		public static bool IsStandardEdition {
			get { return IsEditionInstalled("Standard", ProjectBuilder.Ticket); }
		}

		public static bool IsPremiumEdition {
			get {
				if (!IsStandardEdition) return false;
				return IsEditionInstalled("Premium", ProjectBuilder.Ticket2);
			}
		}

		public static bool IsUnlimitedEdition {
			get {
				if (!IsPremiumEdition) return false;
				return IsEditionInstalled("Unlimited", ProjectBuilder.Ticket3);
			}
		}

		public static bool IsEnterpriseEdition {
			get {
				if (!IsUnlimitedEdition) return false;
				return IsEditionInstalled("Enterprise", ProjectBuilder.Ticket4);
			}
		}

		/// <summary>
		/// Writes to a file whose name is derived from fileName, not to a stream.
		/// </summary>
		public static string Generate(ProjectBuilder builder, string fileName, string codedomDocument) {
			return Generate(builder, fileName, codedomDocument, null);
		}

		/// <summary>
		/// Builds the tree, prints it with the builder's provider, then refines the printed text in
		/// place. Only a compile unit is printed; any other root leaves the output empty before
		/// refinement. The derived file name is returned even when the text goes to a stream.
		/// </summary>
		public static string Generate(ProjectBuilder builder, string fileName, string codedomDocument, Stream output) {
			CodeGenerator generator = new CodeGenerator(builder, fileName, codedomDocument);
			CodeObject codeObject = generator.CreateCodeObject();
			CodeDomProvider provider = CodeDomProvider.CreateProvider(builder.ProviderName);
			// The output name drops the last extension, then also drops a .codedom extension if
			// one is present, and adds the provider's extension. With CSharp,
			// Pages\Home.codedom.xml gives Pages\Home.cs, while Pages\Home.aspx.xml keeps .aspx
			// and gives Pages\Home.aspx.cs.
			string baseName = Path.GetFileNameWithoutExtension(fileName);
			if (".codedom".Equals(Path.GetExtension(baseName), StringComparison.OrdinalIgnoreCase))
				baseName = Path.GetFileNameWithoutExtension(baseName);
			fileName = Path.Combine(Path.GetDirectoryName(fileName), baseName);
			fileName = fileName + "." + provider.FileExtension;
			CodeGeneratorOptions options = CreateGeneratorOptions(builder);
			StreamWriter streamWriter = output == null ? new StreamWriter(fileName) : new StreamWriter(output, Encoding.UTF8);
			IndentedTextWriter writer = new IndentedTextWriter(streamWriter);
			try {
				if (codeObject is CodeCompileUnit)
					provider.GenerateCodeFromCompileUnit((CodeCompileUnit)codeObject, writer, options);
			}
			catch {
				// A failed generation releases the file it was writing.
				if (output == null)
					writer.Close();
				throw;
			}
			if (output == null) {
				// Closing flushes the writer and releases the file before RefineOutput rereads
				// it.
				writer.Close();
				generator.RefineOutput(fileName);
			}
			else {
				// The stream writer is only flushed, not closed, so the stream stays open for
				// RefineOutput to rewind and rewrite.
				writer.Flush();
				generator.RefineOutput(fileName, output);
			}
			return fileName;
		}

		/// <summary>
		/// Returns the generated text instead of writing it, for a compile unit, an expression or a
		/// type declaration. A type declaration prints each member on its own, without the
		/// enclosing type, and is the only kind that gets refined. A root that builds nothing
		/// yields an empty string.
		/// </summary>
		public static string Generate(ProjectBuilder builder, XPathDocument document) {
			CodeGenerator generator = new CodeGenerator(builder, document);
			CodeObject codeObject = generator.CreateCodeObject();
			CodeDomProvider provider = CodeDomProvider.CreateProvider(builder.ProviderName);
			CodeGeneratorOptions options = CreateGeneratorOptions(builder);
			StringBuilder sb = new StringBuilder();
			IndentedTextWriter writer = new IndentedTextWriter(new StringWriter(sb));
			if (codeObject is CodeCompileUnit)
				provider.GenerateCodeFromCompileUnit((CodeCompileUnit)codeObject, writer, options);
			else if (codeObject is CodeExpression)
				provider.GenerateCodeFromExpression((CodeExpression)codeObject, writer, options);
			else if (codeObject is CodeTypeDeclaration) {
				foreach (CodeTypeMember member in ((CodeTypeDeclaration)codeObject).Members)
					provider.GenerateCodeFromMember(member, writer, options);
			}
			// Closing flushes the indented writer into the StringBuilder before it is read.
			writer.Close();
			if (!(codeObject is CodeTypeDeclaration))
				return sb.ToString();
			// An empty file name makes the VB pass treat the text as page code-behind, as
			// RefineCode shows.
			return RefineCode(builder, sb.ToString(), string.Empty);
		}

		/// <summary>
		/// bracingStyle is copied only when the builder has that option, so the provider's default
		/// is kept otherwise. verbatimOrder is true only for the exact text true.
		/// </summary>
		private static CodeGeneratorOptions CreateGeneratorOptions(ProjectBuilder builder) {
			CodeGeneratorOptions options = new CodeGeneratorOptions();
			if (builder.HasProviderOption("bracingStyle"))
				options.BracingStyle = builder.ReadProviderOption("bracingStyle");
			options.VerbatimOrder = builder.ReadProviderOption("verbatimOrder") == "true";
			return options;
		}

		/// <summary>
		/// Reads the written file back, refines it and overwrites it. The caller must close the
		/// writer first so the file holds all the text and can be reopened.
		/// </summary>
		private void RefineOutput(string fileName) {
			string text = RefineCode(_builder, File.ReadAllText(fileName), fileName);
			File.WriteAllText(fileName, text);
		}

		/// <summary>
		/// Rewinds the stream, reads what the writer flushed, then truncates it and writes the
		/// refined text as UTF-8. GetBytes emits no byte-order mark. The reader is not disposed, so
		/// the stream stays open for the caller.
		/// </summary>
		private void RefineOutput(string fileName, Stream output) {
			output.Position = 0L;
			string text = new StreamReader(output).ReadToEnd();
			string refined = RefineCode(_builder, text, fileName);
			byte[] data = Encoding.UTF8.GetBytes(refined);
			output.SetLength(0L);
			output.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Dispatches on the provider name; any provider other than CSharp or VisualBasic gets null
		/// back.
		/// </summary>
		private static string RefineCode(ProjectBuilder builder, string text, string fileName) {
			// The refinements expect CRLF line ends, which the providers write only on Windows.
			text = ProjectBuilder.NormalizeCrLf(text);
			switch (builder.ProviderName) {
				case "CSharp":
					return RefineCSharpCode(builder, text);
				case "VisualBasic":
					// Without a file name the VB pass uses a page code-behind name, so the
					// page-only rules for Inherits, attributes and event wiring also apply to
					// in-memory text.
					return RefineVisualBasicCode(builder, text, string.IsNullOrEmpty(fileName) ? "dummy.aspx.vb" : fileName);
				default:
					return null;
			}
		}

		/// <summary>
		/// Rewrites VB provider output in a fixed order, because later patterns expect the text
		/// that earlier ones leave. For instance, the foreach rewrite needs its markers still in
		/// place, and __VAR__ prefixes are removed only near the end, after the For Each and Dim
		/// patterns have used them.
		/// </summary>
		private static string RefineVisualBasicCode(ProjectBuilder builder, string text, string fileName) {
			// Drops the provider's leading banner, which runs from one dashed comment line to the
			// next, and then the Option Strict Off and Option Explicit On lines.
			text = _regexVB01.Replace(text, string.Empty);
			text = _regexVB02.Replace(text, string.Empty);
			// Joins a line continued with a trailing underscore onto the next one when that line
			// starts with a comparison, !, Or or And, so wrapped conditions end up on one line.
			text = _regexVB03.Replace(text, "$1");
			// A negated binary expression is printed as (false = x), which becomes Not (x).
			text = _regexVB04.Replace(text, "Not (");
			// Resolves the _UNARY_ calls from CreateUnaryOperatorExpression. The pattern is shared
			// with C# and also accepts the Not prefix.
			text = _regexCS40.Replace(text, DoReplaceNotExpressionVB);
			// Removes the while markers, the empty increment marker and the single-statement
			// markers, leaving the Do While loop the provider prints for an iteration statement.
			text = _regexVB05.Replace(text, string.Empty);
			text = _regexVB06.Replace(text, "\r\n");
			text = _regexVB07.Replace(text, string.Empty);
			// Rebuilds foreach. The provider prints the marker, the target as a statement, the Dim
			// of the loop variable and Do While true, so a target items with Dim __VAR__x As
			// String becomes For Each __VAR__x As String in items. The next pattern replaces the
			// increment marker before Loop with Next.
			text = _regexVB08.Replace(text, "For Each $2 in $1");
			text = _regexVB09.Replace(text, "\r\n$1Next");
			// Markers from CreateBreakStatement and CreateContinueStatement carry the loop
			// keyword, so '__ontime_break Do becomes Exit Do and '__ontime_continue For becomes
			// Continue For.
			text = _regexVB10.Replace(text, DoRepalceBreakOrContinueVB);
			// For using and lock, the Dim or expression between the start marker and If true Then
			// becomes the head of a Using or SyncLock block. The End If before the end marker
			// becomes End Using or End SyncLock.
			text = _regexVB11.Replace(text, "Using $1");
			text = _regexVB12.Replace(text, "End Using");
			text = _regexVB31.Replace(text, "SyncLock $1");
			text = _regexVB32.Replace(text, "End SyncLock");
			// The provider brackets the String type name, so [String]. becomes String.; a
			// ChrW(13)&ChrW(10) concatenation becomes ControlChars.CrLf.
			text = _regexVB13.Replace(text, "String.");
			text = _regexVB14.Replace(text, " & ControlChars.CrLf ");
			// With autoEventWireup off in page, control or master code-behind, handlers are wired
			// by name: Sub Button1_Click(...) gains Handles Button1.Click. Page_Load first gains
			// Handles Page.Load, which the second pattern turns into Handles Me.Load, so the two
			// must run in this order.
			if (builder.ReadProviderOption("autoEventWireup") == "false" && _regexVB15.IsMatch(fileName)) {
				text = _regexVB16.Replace(text, "Sub $1_$2($3) Handles $1.$2\r\n");
				text = _regexVB17.Replace(text, ") Handles Me.$1\r\n");
			}
			// Names prefixed by CreateAddressOfExpression become AddressOf: (__ADDRESS_OF_OnTick
			// gives (AddressOf OnTick, and a qualified Me.__ADDRESS_OF_OnTick after a space gives
			// AddressOf Me.OnTick.
			text = _regexVB18.Replace(text, "(AddressOf $1");
			text = _regexVB18_1.Replace(text, " AddressOf $1$2");
			text = _regexVB19.Replace(text, "\r\n");
			// A parameter typed params T becomes ByVal ParamArray name() as T, and _TYPEOF_ calls
			// become TypeOf x Is T.
			text = _regexVB20.Replace(text, "ByVal ParamArray $1() as $2");
			text = _regexVB21.Replace(text, "TypeOf $1 Is $2");
			// Shift and value-inequality calls use the same patterns as C#: _SHIFT_<<_(a,
			// _SHIFTBEGINS_, b, _SHIFTENDS_) gives (a << b), and _VALUEINEQUALITY_ gives a <> b.
			text = _regexCS34.Replace(text, "($2 $1 $3)");
			text = _regexCS39.Replace(text, "$1 <> $2");
			// In page, control and master code-behind, the Inherits type and attribute names get
			// the Global. qualifier, so Inherits System.Web.UI.Page becomes Inherits
			// Global.System.Web.UI.Page. Designer files instead get WithEvents on Protected
			// fields.
			if (_regexVB22.IsMatch(fileName)) {
				text = _regexVB23.Replace(text, "$1Inherits Global.$2$3");
				text = _regexVB24.Replace(text, "$1<Global.$2> _");
			}
			else if (fileName.EndsWith(".designer.vb"))
				text = _regexVB25.Replace(text, "$1 WithEvents $2");
			// Adds a space after ''' when text follows directly. Function IList(Of T)_Add( loses
			// its type arguments and becomes Function IList_Add(.
			text = _regexVB26.Replace(text, "$1 $2");
			text = _regexVB27.Replace(text, "$1$2(");
			// Inferred variables lose their As clause: Dim __VAR__list As List(Of String) = ...
			// becomes Dim list = ..., and For Each __VAR__x As String in becomes For Each x in.
			// Any __VAR__ left after that is removed.
			text = _regexVB28.Replace(text, "$1 $2 $3");
			text = _regexVB29.Replace(text, "$1 $2 $4");
			text = _regexVB30.Replace(text, string.Empty);
			text = NormaizeSpacesInText(text);
			return text;
		}

		/// <summary>
		/// Runs three passes. Trailing spaces and tabs before CRLF are dropped; each tab in a
		/// line's leading whitespace becomes four spaces; and any LF whose preceding character is
		/// not CR gets one. A line ending in a space and CRLF, followed by two tabs and y, ends
		/// with just CRLF, and y gets eight spaces.
		/// </summary>
		private static string NormaizeSpacesInText(string text) {
			text = _regexReplaceEmptyLines.Replace(text, "\r\n");
			text = _regexReplaceLeadingTabs.Replace(text, (Match m) => {
				string indent = Regex.Replace(m.Groups[1].Value, "\\t", (Match t) => "    ");
				return "\n" + indent;
			});
			text = _regexNormalizeLineEndings.Replace(text, (Match m) => {
				// A dot in .NET regex never matches LF, so a LF at the very start of the text, or
				// right after another LF, is not matched and stays as it is.
				if (m.Value[0] != '\r')
					return m.Value[0].ToString() + "\r\n";
				return m.Value;
			});
			return text;
		}

		/// <summary>
		/// Rewrites C# provider output in a fixed order. Each step expects the text the earlier
		/// ones leave, so reordering can leave markers unmatched. Marker removal comes first, then
		/// expression clean-up, var inference and object-initializer folding, then layout, and last
		/// the quoting inside string literals.
		/// </summary>
		private static string RefineCSharpCode(ProjectBuilder builder, string text) {
			// Removes the banner between dashed // lines. If the remaining text starts with
			// namespace N { followed by using directives, those directives are moved above the
			// namespace, which is reopened with a tab-indented brace.
			text = _regexCS01.Replace(text, string.Empty);
			text = _regexCS02.Replace(text, "$3\r\n\r\nnamespace $1\r\n{\r\n\t");
			// Puts each using directive on its own unindented line.
			text = _regexCS03.Replace(text, "\r\nusing $1;");
			// A while loop is printed as a for loop after a // __ontime_for line, with markers in
			// the init and increment slots. These three patterns turn that into while ((x < n));
			// the doubled parentheses are stripped further down.
			text = _regexCS04.Replace(text, "while ");
			text = _regexCS05.Replace(text, string.Empty);
			text = _regexCS06.Replace(text, string.Empty);
			// Joins wrapped lines that start with a comparison, !, & or | onto the previous line,
			// then turns (false == x) into !(x).
			text = _regexCS07.Replace(text, "$1");
			text = _regexCS08.Replace(text, "!(");
			// Resolves the _UNARY_ calls: _UNARY_!_(_UNARYBEGINS_, ok, _UNARYENDS_) becomes !ok,
			// and _UNARY_!_IsNullOrEmpty with operand s becomes !string.IsNullOrEmpty(s).
			text = _regexCS40.Replace(text, DoReplaceNotExpression);
			// Single-statement bodies lose their braces: the opening brace and start marker become
			// a tab, and the end marker with its closing brace is removed.
			text = _regexCS09.Replace(text, "\t");
			text = _regexCS10.Replace(text, string.Empty);
			// foreach: after a // __ontime_foreach line the provider prints for (string @__VAR__x;
			// true; items). This becomes foreach (string @__VAR__x in items), and the var patterns
			// below then give foreach (var x in items).
			text = _regexCS11.Replace(text, "foreach");
			text = _regexCS12.Replace(text, " in ");
			// Break and continue markers become break; and continue;. An increment marker merges
			// with the expression statement after it, so // __ontime_increment ++ followed by i;
			// becomes i++;.
			text = _regexCS13.Replace(text, "$1;");
			text = _regexCS14.Replace(text, "$2$1;\r\n");
			// For using, the declaration between the start marker and if (true) becomes the
			// parenthesised head, so the if block becomes the using body. Both end markers are
			// removed next, and lock heads are rewritten further down in the same way.
			text = _regexCS15.Replace(text, "using ($1)");
			text = _regexCS16.Replace(text, string.Empty);
			// A C# for loop's increment arrives as a bare expression, so ; i) at a line end
			// becomes ; i++). An assignment i = (i + 1) becomes i++ only when both names match.
			text = _regexCS17.Replace(text, "; $1++)\r\n");
			text = _regexCS18.Replace(text, DoReplaceIncrement);
			// Strips doubled condition parentheses, so if ((a == b)) becomes if (a == b). A
			// negated comparison of simple names or literals, !((a == b)), becomes a != b.
			text = _regexCS19.Replace(text, "$1 ($2)\r\n");
			text = _regexCS20.Replace(text, "$1 != $2");
			// [Serializable()] on its own line becomes [Serializable]. The IsTypeOf form
			// (x.GetType() == typeof(Foo)) becomes (x is Foo).
			text = _regexCS21.Replace(text, "$1[$2]\r\n");
			text = _regexCS22.Replace(text, " is $1");
			text = _regexCS23.Replace(text, "\r\n$1\r\n");
			text = _regexCS24.Replace(text, "$1?");
			text = _regexCS25.Replace(text, "$1 $2");
			// Inferred declarations get var. The provider puts @ before names starting with two
			// underscores, so (string @__VAR__x becomes (var x, and List<string> @__VAR__list =
			// ... becomes var list = ....
			text = _regexCS26.Replace(text, "(var ");
			text = _regexCS27.Replace(text, "var ");
			// An unnamed catch printed as catch (T ) becomes catch (T). Lock heads are rebuilt
			// like using heads, and String. becomes string. wherever String is a whole word.
			text = _regexCS28.Replace(text, "catch ($1)");
			text = _regexCS33.Replace(text, "lock ($1)");
			text = _regexCS29.Replace(text, "string.");
			// !(x.y) with only a dotted name inside becomes !x.y. Shifts and value inequality are
			// resolved as in the VB pass, giving (a << b) and a != b.
			text = _regexCS30.Replace(text, "!$1");
			text = _regexCS34.Replace(text, "($2 $1 $3)");
			text = _regexCS39.Replace(text, "$1 != $2");
			// On attribute lines such as [Foo(Name=1)], an = with a character on each side gets
			// spaces, giving [Foo(Name = 1)]. System.Object[] becomes object[].
			text = _regexCS35.Replace(text, DoFixSpacingInClassAttributes);
			text = _regexCS36.Replace(text, "object[]");
			// Wrapped arithmetic is joined onto the previous line, so a followed by a line break
			// and + b becomes a + b. String literals the provider split across lines are merged,
			// so "ab" + line break + "cd" becomes "abcd".
			text = _regexCS37.Replace(text, " $1 $2");
			text = _regexCS38.Replace(text, string.Empty);
			// Folds property assignments that directly follow a new into an object initializer.
			// var x = new T(); followed by x.A = 1; and x.B = 2; becomes var x = new T(), then a
			// brace, A = 1, and B = 2 indented four more spaces, then };. Lines in that run that
			// assign another variable are kept unchanged after the };, and a run with no line for
			// x is left as it was.
			text = _regexCS31.Replace(text, (Match m) => {
				string varName = m.Groups["Var"].Value;
				string varKeyword = m.Groups["VarKeyWord"].Value;
				string space = m.Groups["Space"].Value;
				List<string> propList = new List<string>();
				List<string> errorList = new List<string>();
				// Replace is used only to visit each assignment in the run; the text it returns is
				// discarded.
				_regexCS32.Replace(m.Groups["PropList"].Value, (Match p) => {
					if (varName == p.Groups["Var"].Value)
						propList.Add(p.Groups["Space"].Value + "    " + p.Groups["PropName"].Value + " = " + p.Groups["PropValue"].Value + ",");
					else
						errorList.Add(p.Value);
					return null;
				});
				if (propList.Count > 0) {
					string properties = string.Join(string.Empty, propList.ToArray());
					string errors = string.Empty;
					if (errorList.Count > 0)
						errors = string.Join(string.Empty, errorList.ToArray());
					// Substring cuts the comma after the last property before the closing brace.
					return space + varKeyword + varName + " = new " + m.Groups["CreateType"].Value + space + "{" + properties.Substring(0, properties.Length - 1) + space + "};" + errors;
				}
				return m.Value;
			});
			// Layout is normalised before the last step, which only edits text inside string
			// literals.
			text = NormaizeSpacesInText(text);
			// The provider writes a single quote inside a string literal with a backslash before
			// it; here each double-quoted literal has those backslashes removed.
			text = _regexCS41.Replace(text, DoReplaceSingleQuotes);
			return text;
		}

		private static string DoReplaceSingleQuotes(Match m) {
			return m.Value.Replace("\\'", "'");
		}

		/// <summary>
		/// Group 1 is break or continue, and group 2 is the loop keyword taken from the marker.
		/// </summary>
		private static string DoRepalceBreakOrContinueVB(Match m) {
			if (m.Groups[1].Value == "break")
				return "Exit " + m.Groups[2].Value;
			return "Continue " + m.Groups[2].Value;
		}

		/// <summary>
		/// Group 1 is the prefix, group 2 an optional String method name and group 3 the operand
		/// text; an empty group 2 means a plain negation.
		/// </summary>
		private static string DoReplaceNotExpression(Match m) {
			if (m.Groups[2].Value == string.Empty)
				return m.Groups[1].Value + m.Groups[3].Value;
			return string.Format("{0}string.{1}({2})", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
		}

		/// <summary>
		/// Same as DoReplaceNotExpression with VB casing: the Not prefix with IsNullOrEmpty and
		/// operand s gives Not String.IsNullOrEmpty(s).
		/// </summary>
		private static string DoReplaceNotExpressionVB(Match m) {
			if (m.Groups[2].Value == string.Empty)
				return m.Groups[1].Value + m.Groups[3].Value;
			return string.Format("{0}String.{1}({2})", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
		}

		/// <summary>
		/// Only the text between the attribute's parentheses is respaced; the name and brackets
		/// pass through unchanged.
		/// </summary>
		private static string DoFixSpacingInClassAttributes(Match m) {
			return m.Groups["AttrDefStart"].Value + Regex.Replace(m.Groups["AttrDefParams"].Value, "(.)=(.)", "$1 = $2") + m.Groups["AttrDefEnd"].Value;
		}

		/// <summary>
		/// i = (i + 1) becomes i++, while j = (i + 1) is kept as matched because the names differ.
		/// </summary>
		private static string DoReplaceIncrement(Match m) {
			if (m.Groups[1].Value == m.Groups[2].Value)
				return m.Groups[1].Value + "++";
			return m.Value;
		}

		/// <summary>
		/// Dispatches on the root element's name. A compile unit or type declaration builds a tree,
		/// an inline or binding expression builds its first child element, and a dynamicExpression
		/// becomes a snippet of the root's whole text. Any other root, or an expression root with
		/// no child element, gives null, which the Generate overloads print as nothing.
		/// </summary>
		protected CodeObject CreateCodeObject() {
			switch (_navigator.Name) {
				case "compileUnit":
					return CreateCompileUnit(_navigator);
				case "inlineExpression":
				case "bindingExpression":
					XPathNavigator expression = _navigator.SelectSingleNode("c:*", NamespaceManager);
					if (expression != null)
						return CreateExpression(expression);
					break;
				case "dynamicExpression":
					return new CodeSnippetExpression(_navigator.Value);
				case "typeDeclaration":
					return CreateTypeDeclaration(_navigator);
			}
			return null;
		}

		/// <summary>
		/// One namespace holds every type. Its name comes from the root's namespace attribute and
		/// is empty when that attribute is missing.
		/// </summary>
		protected CodeCompileUnit CreateCompileUnit(XPathNavigator navigator) {
			CodeCompileUnit unit = new CodeCompileUnit();
			CodeNamespace ns = new CodeNamespace(navigator.GetAttribute("namespace", string.Empty));
			// For hosted VB pages, controls and web parts, the first three namespace segments are
			// removed. For example, "A.B.C.D.E" becomes "D.E", and a namespace with three or fewer
			// segments becomes empty. A document given without a file name keeps its namespace.
			if (ProjectBuilder.IsHosted && ProjectBuilder.Current.ProviderName == "VisualBasic" && _fileName != null && Regex.IsMatch(_fileName, "(\\.(aspx|ascx|master)\\.)|\\\\WebParts\\\\", RegexOptions.Compiled)) {
				string[] parts = ns.Name.Split('.');
				ns.Name = string.Empty;
				if (parts.Length > 3) {
					for (int i = 3; i < parts.Length; i++) {
						if (ns.Name.Length > 0)
							ns.Name += ".";
						ns.Name += parts[i];
					}
				}
			}
			unit.Namespaces.Add(ns);
			CreateNamespace(navigator, ns);
			return unit;
		}

		/// <summary>
		/// Imports are added before types, each from the name attribute of an
		/// imports/namespaceImport element.
		/// </summary>
		private void CreateNamespace(XPathNavigator navigator, CodeNamespace ns) {
			XPathNodeIterator iterator = navigator.Select("c:imports/c:namespaceImport", NamespaceManager);
			while (iterator.MoveNext())
				ns.Imports.Add(new CodeNamespaceImport(iterator.Current.GetAttribute("name", string.Empty)));
			CreateTypes(navigator, ns);
		}

		private void CreateTypes(XPathNavigator navigator, CodeNamespace ns) {
			XPathNodeIterator iterator = navigator.Select("c:types/c:typeDeclaration", NamespaceManager);
			while (iterator.MoveNext()) {
				CodeTypeDeclaration type = CreateTypeDeclaration(iterator.Current);
				ns.Types.Add(type);
			}
		}

		/// <summary>
		/// Builds a type with its doc comment, visibility, kind, custom attributes, base types and
		/// members. The kind is the first of enum, interface, partial or struct whose attribute is
		/// exactly true, checked in that order; otherwise the type is a class.
		/// </summary>
		private CodeTypeDeclaration CreateTypeDeclaration(XPathNavigator navigator) {
			CodeTypeDeclaration type = new CodeTypeDeclaration(navigator.GetAttribute("name", string.Empty));
			CreateDocComment(type.Comments, navigator);
			type.TypeAttributes = CreateTypeAttributes(navigator);
			if ((bool)navigator.Evaluate("@isEnum='true'", NamespaceManager))
				type.IsEnum = true;
			else if ((bool)navigator.Evaluate("@isInterface='true'", NamespaceManager))
				type.IsInterface = true;
			else if ((bool)navigator.Evaluate("@isPartial='true'", NamespaceManager))
				type.IsPartial = true;
			else if ((bool)navigator.Evaluate("@isStruct='true'", NamespaceManager))
				type.IsStruct = true;
			else
				type.IsClass = true;
			CreateCustomAttributes(type.CustomAttributes, navigator);
			XPathNodeIterator baseTypes = navigator.Select("c:baseTypes/c:typeReference", NamespaceManager);
			while (baseTypes.MoveNext())
				type.BaseTypes.Add(CreateTypeReference(baseTypes.Current));
			// For C# only, a first base type of System.Object is removed, since C# classes derive
			// from it implicitly.
			if (_builder.ProviderName == "CSharp" && type.BaseTypes.Count > 0 && type.BaseTypes[0].BaseType == "System.Object")
				type.BaseTypes.RemoveAt(0);
			// Members with unknown element names yield null and are skipped.
			XPathNodeIterator members = navigator.Select("c:members/c:*", NamespaceManager);
			while (members.MoveNext()) {
				CodeTypeMember member = CreateMember(members.Current);
				if (member != null) {
					// An accessor-less property gets a field declared just before it. The field is
					// named by FormatMemberFieldName, typed like the property and hidden from the
					// debugger. The flag is cleared first, so the next member does not get a field
					// too.
					if (_memberPropertyRequiresSetterAndGetter) {
						_memberPropertyRequiresSetterAndGetter = false;
						CodeMemberProperty property = (CodeMemberProperty)member;
						CodeMemberField field = new CodeMemberField(property.Type, FormatMemberFieldName(property.Name));
						field.CustomAttributes.Add(new CodeAttributeDeclaration("System.Diagnostics.DebuggerBrowsable",
							new CodeAttributeArgument(new CodePropertyReferenceExpression(null, "System.Diagnostics.DebuggerBrowsableState.Never"))));
						type.Members.Add(field);
					}
					type.Members.Add(member);
				}
			}
			return type;
		}

		/// <summary>
		/// With no attributes element a type is Public. Otherwise the value starts from NotPublic,
		/// which is zero, and each flag is set when its attribute is present and non-empty,
		/// whatever the text. An attributes element with nothing set therefore yields NotPublic.
		/// </summary>
		private TypeAttributes CreateTypeAttributes(XPathNavigator navigator) {
			TypeAttributes attributes = TypeAttributes.NotPublic;
			XPathNavigator node = navigator.SelectSingleNode("c:attributes", NamespaceManager);
			if (node == null)
				return TypeAttributes.Public;
			if (!string.IsNullOrEmpty(node.GetAttribute("ansiClass", string.Empty))) attributes |= TypeAttributes.AnsiClass;
			if (!string.IsNullOrEmpty(node.GetAttribute("class", string.Empty))) attributes |= TypeAttributes.Class;
			if (!string.IsNullOrEmpty(node.GetAttribute("autoLayout", string.Empty))) attributes |= TypeAttributes.AutoLayout;
			if (!string.IsNullOrEmpty(node.GetAttribute("notPublic", string.Empty))) attributes |= TypeAttributes.NotPublic;
			if (!string.IsNullOrEmpty(node.GetAttribute("public", string.Empty))) attributes |= TypeAttributes.Public;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedPublic", string.Empty))) attributes |= TypeAttributes.NestedPublic;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedPrivate", string.Empty))) attributes |= TypeAttributes.NestedPrivate;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedFamily", string.Empty))) attributes |= TypeAttributes.NestedFamily;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedAssembly", string.Empty))) attributes |= TypeAttributes.NestedAssembly;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedFamANDAssem", string.Empty))) attributes |= TypeAttributes.NestedFamANDAssem;
			if (!string.IsNullOrEmpty(node.GetAttribute("visibilityMask", string.Empty))) attributes |= TypeAttributes.VisibilityMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("nestedFamORAssem", string.Empty))) attributes |= TypeAttributes.NestedFamORAssem;
			if (!string.IsNullOrEmpty(node.GetAttribute("sequentialLayout", string.Empty))) attributes |= TypeAttributes.SequentialLayout;
			if (!string.IsNullOrEmpty(node.GetAttribute("explicitLayout", string.Empty))) attributes |= TypeAttributes.ExplicitLayout;
			if (!string.IsNullOrEmpty(node.GetAttribute("layoutMask", string.Empty))) attributes |= TypeAttributes.LayoutMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("classSemanticsMask", string.Empty))) attributes |= TypeAttributes.ClassSemanticsMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("interface", string.Empty))) attributes |= TypeAttributes.Interface;
			if (!string.IsNullOrEmpty(node.GetAttribute("abstract", string.Empty))) attributes |= TypeAttributes.Abstract;
			if (!string.IsNullOrEmpty(node.GetAttribute("sealed", string.Empty))) attributes |= TypeAttributes.Sealed;
			if (!string.IsNullOrEmpty(node.GetAttribute("specialName", string.Empty))) attributes |= TypeAttributes.SpecialName;
			if (!string.IsNullOrEmpty(node.GetAttribute("rtSpecialName", string.Empty))) attributes |= TypeAttributes.RTSpecialName;
			if (!string.IsNullOrEmpty(node.GetAttribute("import", string.Empty))) attributes |= TypeAttributes.Import;
			if (!string.IsNullOrEmpty(node.GetAttribute("serializable", string.Empty))) attributes |= TypeAttributes.Serializable;
			if (!string.IsNullOrEmpty(node.GetAttribute("unicodeClass", string.Empty))) attributes |= TypeAttributes.UnicodeClass;
			if (!string.IsNullOrEmpty(node.GetAttribute("autoClass", string.Empty))) attributes |= TypeAttributes.AutoClass;
			if (!string.IsNullOrEmpty(node.GetAttribute("customFormatClass", string.Empty))) attributes |= TypeAttributes.CustomFormatClass;
			if (!string.IsNullOrEmpty(node.GetAttribute("hasSecurity", string.Empty))) attributes |= TypeAttributes.HasSecurity;
			if (!string.IsNullOrEmpty(node.GetAttribute("reservedMask", string.Empty))) attributes |= TypeAttributes.ReservedMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("beforeFieldInit", string.Empty))) attributes |= TypeAttributes.BeforeFieldInit;
			if (!string.IsNullOrEmpty(node.GetAttribute("customFormatMask", string.Empty))) attributes |= TypeAttributes.CustomFormatMask;
			return attributes;
		}

		/// <summary>
		/// Matches Name, which includes any prefix, whereas CreateStatement and CreateExpression
		/// match LocalName. Unknown names return null.
		/// </summary>
		private CodeTypeMember CreateMember(XPathNavigator navigator) {
			switch (navigator.Name) {
				case "memberField":
					return CreateMemberField(navigator);
				case "memberProperty":
					return CreateMemberProperty(navigator);
				case "constructor":
					return CreateConstructor(navigator);
				case "typeConstructor":
					return CreateTypeConstructor(navigator);
				case "memberMethod":
					return CreateMemberMethod(navigator);
				case "memberEvent":
					return CreateMemberEvent(navigator);
				case "codeEntryPoint":
					return CreateCodeEntryPoint(navigator);
				case "typeDelegate":
					return CreateTypeDelegate(navigator);
				default:
					return null;
			}
		}

		/// <summary>
		/// The return type comes from the type attribute, and only parameter elements count as
		/// parameters.
		/// </summary>
		private CodeTypeMember CreateTypeDelegate(XPathNavigator navigator) {
			CodeTypeDelegate typeDelegate = new CodeTypeDelegate(navigator.GetAttribute("name", string.Empty));
			CreateDocComment(typeDelegate.Comments, navigator);
			typeDelegate.ReturnType = CreateTypeReference(navigator);
			CreateParameters(typeDelegate.Parameters, navigator.Select("c:parameters/c:parameter", NamespaceManager));
			return typeDelegate;
		}

		/// <summary>
		/// Static constructor; its statements are built under the context name typeConstructor.
		/// </summary>
		private CodeTypeMember CreateTypeConstructor(XPathNavigator navigator) {
			CodeTypeConstructor constructor = new CodeTypeConstructor();
			CreateDocComment(constructor.Comments, navigator);
			constructor.Attributes = CreateAttributes(navigator);
			CreateParameters(constructor.Parameters, navigator.Select("c:parameters/c:parameter", NamespaceManager));
			CreateStatements(constructor.Statements, "typeConstructor", navigator.Select("c:statements/c:*", NamespaceManager));
			return constructor;
		}

		/// <summary>
		/// Reuses the method builder on a CodeEntryPointMethod, so an entry point reads the same
		/// attributes as any other method.
		/// </summary>
		private CodeTypeMember CreateCodeEntryPoint(XPathNavigator navigator) {
			return CreateMemberMethod(navigator, new CodeEntryPointMethod());
		}

		private CodeTypeMember CreateMemberMethod(XPathNavigator navigator) {
			return CreateMemberMethod(navigator, null);
		}

		/// <summary>
		/// Fills the given instance, or a new method when none is given. The return type comes from
		/// returnType; when that attribute is missing it stays null, which CodeDom treats as void.
		/// Every child of parameters is read as a parameter, not only parameter elements.
		/// </summary>
		private CodeTypeMember CreateMemberMethod(XPathNavigator navigator, CodeMemberMethod instance) {
			CodeMemberMethod method = instance == null ? new CodeMemberMethod() : instance;
			method.Name = navigator.GetAttribute("name", string.Empty);
			method.ReturnType = CreateTypeReference(navigator, "returnType");
			CreateDocComment(method.Comments, navigator);
			XPathNodeIterator typeParameters = navigator.Select("c:typeParameters/c:typeParameter", NamespaceManager);
			while (typeParameters.MoveNext())
				method.TypeParameters.Add(new CodeTypeParameter(typeParameters.Current.GetAttribute("name", string.Empty)));
			CreateCustomAttributes(method.CustomAttributes, navigator);
			method.Attributes = CreateAttributes(navigator);
			method.PrivateImplementationType = CreatePrivateImplementationType(navigator);
			CreateParameters(method.Parameters, navigator.Select("c:parameters/c:*", NamespaceManager));
			CreateStatements(method.Statements, "method", navigator.Select("c:statements/c:*", NamespaceManager));
			return method;
		}

		/// <summary>
		/// The privateImplementationType attribute takes precedence over a child element of that
		/// name. When neither is present the result is null, meaning no explicit interface
		/// implementation.
		/// </summary>
		private CodeTypeReference CreatePrivateImplementationType(XPathNavigator navigator) {
			string typeName = navigator.GetAttribute("privateImplementationType", string.Empty);
			if (!string.IsNullOrEmpty(typeName))
				return new CodeTypeReference(typeName);
			XPathNavigator node = navigator.SelectSingleNode("c:privateImplementationType", NamespaceManager);
			if (node != null)
				return CreateTypeReference(node);
			return null;
		}

		/// <summary>
		/// A present but empty baseConstructorArgs or chainedConstructorArgs element still yields a
		/// base() or this() call. The provider prints that clause only for a non-empty collection,
		/// so an empty snippet is added as its only argument.
		/// </summary>
		private CodeTypeMember CreateConstructor(XPathNavigator navigator) {
			CodeConstructor constructor = new CodeConstructor();
			CreateDocComment(constructor.Comments, navigator);
			constructor.Attributes = CreateAttributes(navigator);
			XPathNavigator baseArgs = navigator.SelectSingleNode("c:baseConstructorArgs", NamespaceManager);
			if (baseArgs != null) {
				CreateExpressions(constructor.BaseConstructorArgs, baseArgs.Select("c:*", NamespaceManager));
				if (constructor.BaseConstructorArgs.Count == 0)
					constructor.BaseConstructorArgs.Add(new CodeSnippetExpression());
			}
			XPathNavigator chainedArgs = navigator.SelectSingleNode("c:chainedConstructorArgs", NamespaceManager);
			if (chainedArgs != null) {
				CreateExpressions(constructor.ChainedConstructorArgs, chainedArgs.Select("c:*", NamespaceManager));
				if (constructor.ChainedConstructorArgs.Count == 0)
					constructor.ChainedConstructorArgs.Add(new CodeSnippetExpression());
			}
			CreateParameters(constructor.Parameters, navigator.Select("c:parameters/c:parameter", NamespaceManager));
			CreateStatements(constructor.Statements, "constructor", navigator.Select("c:statements/c:*", NamespaceManager));
			return constructor;
		}

		/// <summary>
		/// Parameters without a type attribute are skipped. The direction is parsed by name through
		/// the FieldDirection converter, for example Out or Ref, and the name's first letter is
		/// lowered, so Count becomes count.
		/// </summary>
		private void CreateParameters(CodeParameterDeclarationExpressionCollection parameters, XPathNodeIterator iterator) {
			while (iterator.MoveNext()) {
				CodeParameterDeclarationExpression parameter = new CodeParameterDeclarationExpression(CreateTypeReference(iterator.Current), iterator.Current.GetAttribute("name", string.Empty));
				if (parameter.Type != null) {
					string direction = iterator.Current.GetAttribute("direction", string.Empty);
					if (!string.IsNullOrEmpty(direction))
						parameter.Direction = (FieldDirection)TypeDescriptor.GetConverter(typeof(FieldDirection)).ConvertFromString(direction);
					parameter.Name = FormatAsParameter(parameter.Name);
					parameters.Add(parameter);
				}
			}
		}

		/// <summary>
		/// An empty or missing name gives null.
		/// </summary>
		private string FormatAsParameter(string name) {
			if (string.IsNullOrEmpty(name))
				return null;
			return char.ToLowerInvariant(name[0]).ToString() + name.Substring(1);
		}

		/// <summary>
		/// Child elements that are not recognised expressions are skipped silently.
		/// </summary>
		private void CreateExpressions(CodeExpressionCollection expressions, XPathNodeIterator iterator) {
			while (iterator.MoveNext()) {
				CodeExpression expression = CreateExpression(iterator.Current);
				if (expression != null)
					expressions.Add(expression);
			}
		}

		/// <summary>
		/// Pushes a context so nested builders see this collection as CurrentStatements and the
		/// name as the enclosing construct, then pops it. A child that builds nothing is replaced
		/// by an error comment, which keeps its position in the output.
		/// </summary>
		private void CreateStatements(CodeStatementCollection statements, string statementName, XPathNodeIterator iterator) {
			_context.Push(new StatementContext(statementName, statements));
			while (iterator.MoveNext()) {
				CodeStatement statement = CreateStatement(iterator.Current);
				if (statement != null)
					statements.Add(statement);
				else
					statements.Add(CreateErrorStatement(iterator.Current, "Unknown or incorrectly defined statement."));
			}
			_context.Pop();
		}

		/// <summary>
		/// When both getStatements and setStatements are empty, the property gets a getter that
		/// returns a backing field and a setter that assigns value to it. The shared flag then
		/// tells CreateTypeDeclaration to declare that field. Parameters, when given, make the
		/// property an indexer-style one.
		/// </summary>
		private CodeTypeMember CreateMemberProperty(XPathNavigator navigator) {
			CodeMemberProperty property = new CodeMemberProperty();
			CreateDocComment(property.Comments, navigator);
			property.Name = navigator.GetAttribute("name", string.Empty);
			property.Type = CreateTypeReference(navigator);
			property.Attributes = CreateAttributes(navigator);
			string privateImplementationType = navigator.GetAttribute("privateImplementationType", string.Empty);
			if (!string.IsNullOrEmpty(privateImplementationType))
				property.PrivateImplementationType = new CodeTypeReference(privateImplementationType);
			CreateCustomAttributes(property.CustomAttributes, navigator);
			CreateParameters(property.Parameters, navigator.Select("c:parameters/c:parameter", NamespaceManager));
			XPathNodeIterator getStatements = navigator.Select("c:getStatements/c:*", NamespaceManager);
			XPathNodeIterator setStatements = navigator.Select("c:setStatements/c:*", NamespaceManager);
			CreateStatements(property.GetStatements, "getStatements", getStatements);
			CreateStatements(property.SetStatements, "setStatements", setStatements);
			_memberPropertyRequiresSetterAndGetter = property.GetStatements.Count == 0 && property.SetStatements.Count == 0;
			if (_memberPropertyRequiresSetterAndGetter) {
				property.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(null, FormatMemberFieldName(property.Name))));
				property.SetStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(null, FormatMemberFieldName(property.Name)), new CodePropertySetValueReferenceExpression()));
			}
			return property;
		}

		/// <summary>
		/// An event takes its name, type, attributes, optional explicit interface type and custom
		/// attributes; there is no accessor body.
		/// </summary>
		private CodeMemberEvent CreateMemberEvent(XPathNavigator navigator) {
			CodeMemberEvent memberEvent = new CodeMemberEvent();
			CreateDocComment(memberEvent.Comments, navigator);
			memberEvent.Name = navigator.GetAttribute("name", string.Empty);
			memberEvent.Type = CreateTypeReference(navigator);
			memberEvent.Attributes = CreateAttributes(navigator);
			string privateImplementationType = navigator.GetAttribute("privateImplementationType", string.Empty);
			if (!string.IsNullOrEmpty(privateImplementationType))
				memberEvent.PrivateImplementationType = new CodeTypeReference(privateImplementationType);
			CreateCustomAttributes(memberEvent.CustomAttributes, navigator);
			return memberEvent;
		}

		/// <summary>
		/// Each customAttribute needs a name or a type attribute; name wins when both are set. An
		/// attributeArgument child is a named argument whose value is its first child, and any
		/// other child is a positional argument. Arguments whose expression is not recognised are
		/// dropped.
		/// </summary>
		private void CreateCustomAttributes(CodeAttributeDeclarationCollection customAttributes, XPathNavigator navigator) {
			XPathNodeIterator iterator = navigator.Select("c:customAttributes/c:customAttribute", NamespaceManager);
			while (iterator.MoveNext()) {
				string type = iterator.Current.GetAttribute("type", string.Empty);
				string name = iterator.Current.GetAttribute("name", string.Empty);
				if (!string.IsNullOrEmpty(type) || !string.IsNullOrEmpty(name)) {
					CodeAttributeDeclaration attribute = null;
					if (!string.IsNullOrEmpty(name))
						attribute = new CodeAttributeDeclaration(name);
					else
						attribute = new CodeAttributeDeclaration(new CodeTypeReference(type));
					XPathNodeIterator arguments = iterator.Current.Select("c:arguments/c:*", NamespaceManager);
					while (arguments.MoveNext()) {
						CodeAttributeArgument argument = null;
						if (arguments.Current.Name == "attributeArgument")
							argument = new CodeAttributeArgument(arguments.Current.GetAttribute("name", string.Empty), CreateExpression(arguments.Current.SelectSingleNode("c:*", NamespaceManager)));
						else
							argument = new CodeAttributeArgument(CreateExpression(arguments.Current));
						if (argument.Value != null)
							attribute.Arguments.Add(argument);
					}
					customAttributes.Add(attribute);
				}
			}
		}

		/// <summary>
		/// Matches LocalName, so prefixed elements resolve. Any name not listed is tried as an
		/// expression and wrapped in an expression statement, so an element such as a method call
		/// can stand as a statement.
		/// </summary>
		private CodeStatement CreateStatement(XPathNavigator navigator) {
			switch (navigator.LocalName) {
				case "methodReturnStatement":
					return CreateMethodReturnStatement(navigator);
				case "assignStatement":
					return CreateAssignStatement(navigator);
				case "conditionStatement":
					return CreateConditionStatement(navigator);
				case "variableDeclarationStatement":
					return CreateVariableDeclarationStatement(navigator);
				case "whileStatement":
					return CreateWhileStatement(navigator);
				case "foreachStatement":
					return CreateForeachStatement(navigator);
				case "breakStatement":
					return CreateBreakStatement(navigator);
				case "continueStatement":
					return CreateContinueStatement(navigator);
				case "incrementStatement":
					return CreateIncrementStatement(navigator, 1);
				case "decrementStatement":
					return CreateIncrementStatement(navigator, -1);
				case "usingStatement":
					return CreateUsingStatement(navigator);
				case "forStatement":
					return CreateForStatement(navigator);
				case "tryStatement":
					return CreateTryStatement(navigator);
				case "throwExceptionStatement":
					return CreateThrowStatement(navigator);
				case "comment":
					return CreateComment(navigator);
				case "attachEventStatement":
					return CreateAttachEventStatement(navigator);
				case "removeEventStatement":
					return CreateRemoveEventStatement(navigator);
				case "lockStatement":
					return CreateLockStatement(navigator);
				default:
					CodeExpression expression = CreateExpression(navigator);
					if (expression != null)
						return new CodeExpressionStatement(expression);
					return null;
			}
		}

		/// <summary>
		/// Needs an event element, read as an event reference, and a listener element with an
		/// expression child; if either is missing the result is an error comment.
		/// </summary>
		private CodeStatement CreateRemoveEventStatement(XPathNavigator navigator) {
			CodeRemoveEventStatement statement = new CodeRemoveEventStatement();
			XPathNavigator eventNode = navigator.SelectSingleNode("c:event", NamespaceManager);
			if (eventNode == null)
				return CreateErrorStatement(navigator, "Detach event statement requires 'event' element.");
			XPathNavigator listener = navigator.SelectSingleNode("c:listener/c:*", NamespaceManager);
			if (listener == null)
				return CreateErrorStatement(navigator, "Detach event statement requires 'listener' element with child expression element.");
			statement.Event = CreateEventReferenceExpression(eventNode);
			statement.Listener = CreateExpression(listener);
			return statement;
		}

		/// <summary>
		/// Same shape and checks as the detach builder.
		/// </summary>
		private CodeStatement CreateAttachEventStatement(XPathNavigator navigator) {
			CodeAttachEventStatement statement = new CodeAttachEventStatement();
			XPathNavigator eventNode = navigator.SelectSingleNode("c:event", NamespaceManager);
			if (eventNode == null)
				return CreateErrorStatement(navigator, "Attach event statement requires 'event' element.");
			XPathNavigator listener = navigator.SelectSingleNode("c:listener/c:*", NamespaceManager);
			if (listener == null)
				return CreateErrorStatement(navigator, "Attach event statement requires 'listener' element with child expression element.");
			statement.Event = CreateEventReferenceExpression(eventNode);
			statement.Listener = CreateExpression(listener);
			return statement;
		}

		private CodeStatement CreateComment(XPathNavigator navigator) {
			return new CodeCommentStatement(navigator.Value);
		}

		/// <summary>
		/// With no child element this is a bare rethrow.
		/// </summary>
		private CodeStatement CreateThrowStatement(XPathNavigator navigator) {
			XPathNavigator expression = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (expression != null)
				return new CodeThrowExceptionStatement(CreateExpression(expression));
			return new CodeThrowExceptionStatement();
		}

		/// <summary>
		/// Catch clauses come only from catch elements that have an exceptionType, and each
		/// clause's statements are its direct children. When there is neither a catch nor a finally
		/// statement, a comment goes into finally so the try still prints a finally block.
		/// </summary>
		private CodeStatement CreateTryStatement(XPathNavigator navigator) {
			CodeTryCatchFinallyStatement statement = new CodeTryCatchFinallyStatement();
			CreateStatements(statement.TryStatements, "try", navigator.Select("c:statements/c:*", NamespaceManager));
			CreateStatements(statement.FinallyStatements, "finally", navigator.Select("c:finally/c:*", NamespaceManager));
			XPathNodeIterator catches = navigator.Select("c:catch[@exceptionType]", NamespaceManager);
			while (catches.MoveNext()) {
				CodeCatchClause clause = new CodeCatchClause(catches.Current.GetAttribute("localName", string.Empty), new CodeTypeReference(catches.Current.GetAttribute("exceptionType", string.Empty)));
				CreateStatements(clause.Statements, "catch", catches.Current.Select("c:*", NamespaceManager));
				statement.CatchClauses.Add(clause);
			}
			if (statement.FinallyStatements.Count == 0 && statement.CatchClauses.Count == 0)
				statement.FinallyStatements.Add(new CodeCommentStatement("release resources here"));
			return statement;
		}

		/// <summary>
		/// A for loop needs variable, test and increment elements, and stops at the first missing
		/// or unrecognised one with an error comment. C# keeps the increment as a bare expression
		/// that the text pass turns into i++; other providers get i = (i + 1).
		/// </summary>
		private CodeStatement CreateForStatement(XPathNavigator navigator) {
			CodeIterationStatement statement = new CodeIterationStatement();
			XPathNavigator variable = navigator.SelectSingleNode("c:variable", NamespaceManager);
			if (variable == null)
				return CreateErrorStatement(navigator, "Statement 'for' is missing an iteration variable declaration.");
			statement.InitStatement = CreateVariableDeclarationStatement(variable);
			XPathNavigator test = navigator.SelectSingleNode("c:test/c:*", NamespaceManager);
			if (test == null)
				return CreateErrorStatement(navigator, "Statement 'for' is missing a 'test' condition element.");
			statement.TestExpression = CreateExpression(test);
			if (statement.TestExpression == null)
				return CreateErrorStatement(navigator, "Statement 'for' has an invalid 'test' element definition.");
			XPathNavigator incrementNode = navigator.SelectSingleNode("c:increment/c:*", NamespaceManager);
			if (incrementNode == null)
				return CreateErrorStatement(navigator, "Statement 'for' is missing an 'increment' expression element.");
			CodeExpression increment = CreateExpression(incrementNode);
			if (increment == null)
				return CreateErrorStatement(navigator, "Statement 'for' has an invalid 'increment' expression element definition.");
			if (_builder.ProviderName == "CSharp")
				statement.IncrementStatement = new CodeExpressionStatement(increment);
			else
				statement.IncrementStatement = new CodeAssignStatement(increment, new CodeBinaryOperatorExpression(increment, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));
			CreateStatements(statement.Statements, "for", navigator.Select("c:statements/c:*", NamespaceManager));
			// A body of one statement other than a declaration is marked so the text pass can drop
			// its braces; C# does not allow a declaration as a loop's only, unbraced statement.
			if (ContainsSingleStatement(statement.Statements, typeof(CodeVariableDeclarationStatement)))
				InsertSingleStatementDirective(statement.Statements);
			return statement;
		}

		/// <summary>
		/// CodeDom has no using statement. The enclosing collection receives a start marker, the
		/// declaration, a second marker and an if (true) block holding the body, and the end marker
		/// returned here follows them. The text pass rewrites that run into a using block, so the
		/// order of these additions must not change.
		/// </summary>
		private CodeStatement CreateUsingStatement(XPathNavigator navigator) {
			XPathNavigator variable = navigator.SelectSingleNode("c:variable", NamespaceManager);
			if (variable == null)
				return CreateErrorStatement(navigator, "Statement 'using' is missing the 'variable' element.");
			CodeConditionStatement block = new CodeConditionStatement();
			CurrentStatements.Add(new CodeCommentStatement("__ontime_using_start"));
			CurrentStatements.Add(CreateVariableDeclarationStatement(variable));
			CurrentStatements.Add(new CodeCommentStatement("__ontime_using"));
			block.Condition = new CodePrimitiveExpression(true);
			CreateStatements(block.TrueStatements, "using", navigator.Select("c:statements/c:*", NamespaceManager));
			CurrentStatements.Add(block);
			if (ContainsSingleStatement(block.TrueStatements, typeof(CodeVariableDeclarationStatement)))
				InsertSingleStatementDirective(block.TrueStatements);
			return new CodeCommentStatement("__ontime_using_end");
		}

		/// <summary>
		/// Uses the same marker layout as using, with the lock object added as an expression
		/// statement instead of a declaration.
		/// </summary>
		private CodeStatement CreateLockStatement(XPathNavigator navigator) {
			XPathNavigator lockObject = navigator.SelectSingleNode("c:object/c:*", NamespaceManager);
			if (lockObject == null)
				return CreateErrorStatement(navigator, "Statement 'lock' is missing the 'object' element.");
			CodeConditionStatement block = new CodeConditionStatement();
			CurrentStatements.Add(new CodeCommentStatement("__ontime_lock_start"));
			CurrentStatements.Add(CreateExpression(lockObject));
			CurrentStatements.Add(new CodeCommentStatement("__ontime_lock"));
			block.Condition = new CodePrimitiveExpression(true);
			CreateStatements(block.TrueStatements, "lock", navigator.Select("c:statements/c:*", NamespaceManager));
			CurrentStatements.Add(block);
			if (ContainsSingleStatement(block.TrueStatements, typeof(CodeVariableDeclarationStatement)))
				InsertSingleStatementDirective(block.TrueStatements);
			return new CodeCommentStatement("__ontime_lock_end");
		}

		/// <summary>
		/// For VB the enclosing contexts are searched from innermost outwards: the first foreach
		/// gives For, and the first while or for gives Do, the keyword Exit needs. C#, or VB with
		/// no enclosing loop, gets the plain marker.
		/// </summary>
		private CodeStatement CreateBreakStatement(XPathNavigator navigator) {
			if (_builder.ProviderName == "VisualBasic") {
				foreach (StatementContext context in _context) {
					switch (context.Name) {
						case "foreach":
							return new CodeCommentStatement("__ontime_break For");
						case "while":
						case "for":
							return new CodeCommentStatement("__ontime_break Do");
					}
				}
			}
			return new CodeCommentStatement("__ontime_break");
		}

		/// <summary>
		/// Mirrors CreateBreakStatement, producing continue markers instead.
		/// </summary>
		private CodeStatement CreateContinueStatement(XPathNavigator navigator) {
			if (_builder.ProviderName == "VisualBasic") {
				foreach (StatementContext context in _context) {
					switch (context.Name) {
						case "foreach":
							return new CodeCommentStatement("__ontime_continue For");
						case "while":
						case "for":
							return new CodeCommentStatement("__ontime_continue Do");
					}
				}
			}
			return new CodeCommentStatement("__ontime_continue");
		}

		/// <summary>
		/// foreach becomes an iteration statement whose init declares the variable and whose test
		/// is true. In C# the target fills the increment slot. In VB the target is added as a
		/// separate statement before the loop, and the increment holds a marker. The foreach marker
		/// is added before either, and a missing variable or target gives an error comment.
		/// </summary>
		private CodeStatement CreateForeachStatement(XPathNavigator navigator) {
			CodeIterationStatement statement = new CodeIterationStatement();
			XPathNavigator variable = navigator.SelectSingleNode("c:variable", NamespaceManager);
			if (variable == null)
				return CreateErrorStatement(navigator, "Statement 'foreach' is missing an iteration variable declaration.");
			statement.InitStatement = CreateVariableDeclarationStatement(variable);
			XPathNavigator target = navigator.SelectSingleNode("c:target/c:*", NamespaceManager);
			if (target == null)
				return CreateErrorStatement(navigator, "Statement 'foreach' is missing a 'target' element.");
			CurrentStatements.Add(new CodeCommentStatement("__ontime_foreach"));
			if (_builder.ProviderName == "VisualBasic") {
				CurrentStatements.Add(new CodeExpressionStatement(CreateExpression(target)));
				statement.IncrementStatement = new CodeCommentStatement("__ontime_foreach_increment");
			}
			else
				statement.IncrementStatement = new CodeExpressionStatement(CreateExpression(target));
			statement.TestExpression = new CodePrimitiveExpression(true);
			CreateStatements(statement.Statements, "foreach", navigator.Select("c:statements/c:*", NamespaceManager));
			if (ContainsSingleStatement(statement.Statements, typeof(CodeVariableDeclarationStatement)))
				InsertSingleStatementDirective(statement.Statements);
			return statement;
		}

		/// <summary>
		/// The __ontime_for marker is added to the enclosing collection before the test is checked,
		/// so a while without a test still leaves that marker ahead of its error comment. The init
		/// and increment slots hold markers for the text pass to remove.
		/// </summary>
		private CodeStatement CreateWhileStatement(XPathNavigator navigator) {
			CurrentStatements.Add(new CodeCommentStatement("__ontime_for"));
			CodeIterationStatement statement = new CodeIterationStatement();
			XPathNavigator test = navigator.SelectSingleNode("c:test/c:*", NamespaceManager);
			if (test != null)
				statement.TestExpression = CreateExpression(test);
			CreateStatements(statement.Statements, "while", navigator.Select("c:statements/c:*", NamespaceManager));
			if (statement.TestExpression == null)
				return CreateErrorStatement(navigator, "Expression 'test' is missing in 'while' statement.");
			statement.InitStatement = new CodeCommentStatement("__ontime_for_init");
			statement.IncrementStatement = new CodeCommentStatement("__ontime_for_increment");
			if (ContainsSingleStatement(statement.Statements, typeof(CodeVariableDeclarationStatement)))
				InsertSingleStatementDirective(statement.Statements);
			return statement;
		}

		/// <summary>
		/// True when the collection holds one logical statement that is not of a prohibited type.
		/// Builders that add markers to the enclosing collection make one statement take two or
		/// three entries: a C# increment adds one marker, a VB foreach adds a marker and the
		/// target. In that case the first entry must be a __ontime_ marker, and the second entry is
		/// the one checked.
		/// </summary>
		private bool ContainsSingleStatement(CodeStatementCollection statements, params Type[] prohibitedTypes) {
			if (statements.Count == 1) {
				Type statementType = statements[0].GetType();
				foreach (Type prohibited in prohibitedTypes)
					if (prohibited == statementType)
						return false;
				return true;
			}
			if (statements.Count == 3 || statements.Count == 2) {
				CodeCommentStatement comment = statements[0] as CodeCommentStatement;
				if (comment != null && comment.Comment.Text.StartsWith("__ontime_")) {
					Type statementType = statements[1].GetType();
					foreach (Type prohibited in prohibitedTypes)
						if (prohibited == statementType)
							return false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The start marker goes first and the end marker last, around the whole body.
		/// </summary>
		private void InsertSingleStatementDirective(CodeStatementCollection statements) {
			statements.Insert(0, new CodeCommentStatement("__ontime_single_statement_start"));
			statements.Add(new CodeCommentStatement("__ontime_single_statement_end"));
		}

		/// <summary>
		/// Marks a declaration for type inference by prefixing its name with __VAR__, unless its
		/// var attribute is false. That happens when it has an initialiser other than the null
		/// primitive, or when it has none and belongs to a foreachStatement. An unnamed inferred
		/// variable is called x. Variable references are never prefixed, so they match the name
		/// once the text pass strips the prefix.
		/// </summary>
		private CodeStatement CreateVariableDeclarationStatement(XPathNavigator navigator) {
			CodeVariableDeclarationStatement statement = new CodeVariableDeclarationStatement();
			statement.Type = CreateTypeReference(navigator);
			statement.Name = navigator.GetAttribute("name", string.Empty);
			XPathNavigator init = navigator.SelectSingleNode("c:init/c:*", NamespaceManager);
			if (init != null)
				statement.InitExpression = CreateExpression(init);
			bool useVar = false;
			if (navigator.GetAttribute("var", string.Empty) != "false") {
				if (init != null && !(init.Name == "primitiveExpression" && init.GetAttribute("value", string.Empty) == "null"))
					useVar = true;
				else if (init == null && navigator.SelectSingleNode("parent::*").Name == "foreachStatement")
					useVar = true;
			}
			if (useVar) {
				if (string.IsNullOrEmpty(statement.Name))
					statement.Name = "x";
				statement.Name = "__VAR__" + statement.Name;
			}
			return statement;
		}

		/// <summary>
		/// A missing or unrecognised condition gives an error comment. Brace removal is skipped for
		/// a lone declaration or a lone nested if, because an unbraced inner if could take an else
		/// meant for the outer one.
		/// </summary>
		private CodeStatement CreateConditionStatement(XPathNavigator navigator) {
			CodeConditionStatement statement = new CodeConditionStatement();
			XPathNavigator condition = navigator.SelectSingleNode("c:condition/c:*", NamespaceManager);
			if (condition != null)
				statement.Condition = CreateExpression(condition);
			if (statement.Condition == null)
				return CreateErrorStatement(navigator, "The condition statement is missing a condition or condition expression is not recognized.");
			CreateStatements(statement.TrueStatements, "then", navigator.Select("c:trueStatements/c:*", NamespaceManager));
			CreateStatements(statement.FalseStatements, "else", navigator.Select("c:falseStatements/c:*", NamespaceManager));
			if (ContainsSingleStatement(statement.TrueStatements, typeof(CodeVariableDeclarationStatement), typeof(CodeConditionStatement)))
				InsertSingleStatementDirective(statement.TrueStatements);
			if (ContainsSingleStatement(statement.FalseStatements, typeof(CodeVariableDeclarationStatement), typeof(CodeConditionStatement)))
				InsertSingleStatementDirective(statement.FalseStatements);
			return statement;
		}

		/// <summary>
		/// The left and right sides are the first and second child elements; a side that is missing
		/// or unrecognised gives an error comment naming it.
		/// </summary>
		private CodeStatement CreateAssignStatement(XPathNavigator navigator) {
			XPathNavigator left = navigator.SelectSingleNode("c:*[1]", NamespaceManager);
			XPathNavigator right = navigator.SelectSingleNode("c:*[2]", NamespaceManager);
			if (left == null)
				return CreateErrorStatement(navigator, "The left side of the assignment is missing.");
			if (right == null)
				return CreateErrorStatement(navigator, "The right side of the assignment is missing.");
			CodeAssignStatement statement = new CodeAssignStatement(CreateExpression(left), CreateExpression(right));
			if (statement.Left == null)
				return CreateErrorStatement(navigator, "Unknown or incomplete expression on the left side of the assignment.");
			if (statement.Right == null)
				return CreateErrorStatement(navigator, "Unknown or incomplete expression on the right side of the assignment.");
			return statement;
		}

		/// <summary>
		/// The error becomes a boxed comment in the generated code. It shows the file path, the
		/// line and column from the navigator's line info, the message, and the offending XML with
		/// each continuation line indented by one space.
		/// </summary>
		private CodeStatement CreateErrorStatement(XPathNavigator navigator, string error) {
			IXmlLineInfo lineInfo = navigator as IXmlLineInfo;
			return new CodeCommentStatement(string.Format("-------------------------\r\n | Code Generation Error |\r\n -------------------------\r\n {3}\r\n \"file://{0}\" (Line: {1}, Col: {2})\r\n\r\n {4}",
				_fileName, lineInfo.LineNumber, lineInfo.LinePosition, error, navigator.OuterXml.Replace("\n", "\n ")));
		}

		/// <summary>
		/// With no child element the return carries no value.
		/// </summary>
		private CodeStatement CreateMethodReturnStatement(XPathNavigator navigator) {
			XPathNavigator expression = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (expression != null)
				return new CodeMethodReturnStatement(CreateExpression(expression));
			return new CodeMethodReturnStatement();
		}

		/// <summary>
		/// Dispatches on LocalName; unknown names give null, which callers turn into skipped items
		/// or error comments.
		/// </summary>
		private CodeExpression CreateExpression(XPathNavigator navigator) {
			switch (navigator.LocalName) {
				case "fieldReferenceExpression":
					return CreateFieldReferenceExpression(navigator);
				case "propertySetValueReferenceExpression":
					return new CodePropertySetValueReferenceExpression();
				case "unaryOperatorExpression":
					return CreateUnaryOperatorExpression(navigator);
				case "methodInvokeExpression":
					return CreateMethodInvokeExpression(navigator);
				case "delegateInvokeExpression":
					return CreateDelegateInvokeExpression(navigator);
				case "thisReferenceExpression":
					return new CodeThisReferenceExpression();
				case "typeReferenceExpression":
					return new CodeTypeReferenceExpression(CreateTypeReference(navigator));
				case "binaryOperatorExpression":
					return CreateBinaryOperatorExpression(navigator);
				case "objectCreateExpression":
					return CreateObjectCreateExpression(navigator);
				case "castExpression":
					return CreateCastExpression(navigator);
				case "argumentReferenceExpression":
					return CreateArgumentReferenceExpression(navigator);
				case "primitiveExpression":
					return CreatePrimitiveExpression(navigator);
				case "variableReferenceExpression":
					return CreateVariableReferenceExpression(navigator);
				case "propertyReferenceExpression":
					return CreatePropertyReferenceExpression(navigator);
				case "arrayIndexerExpression":
					return CreateArrayIndexerExpression(navigator);
				case "baseReferenceExpression":
					return new CodeBaseReferenceExpression();
				case "arrayCreateExpression":
					return CreateArrayCreateExpression(navigator);
				case "stringFormatExpression":
					return CreateStringFormatExpression(navigator);
				case "convertExpression":
					return CreateConvertExpression(navigator);
				case "methodReferenceExpression":
					return CreateMethodReferenceExpression(navigator);
				case "addressOfExpression":
					return CreateAddressOfExpression(navigator);
				case "typeofExpression":
					return CreateTypeOfExpression(navigator);
				case "stringEmptyExpression":
					return CreateStringEmptyExpression(navigator);
				case "directionExpression":
					return CreateDirectionExpression(navigator);
				case "eventReferenceExpression":
					return CreateEventReferenceExpression(navigator);
				case "delegateCreateExpression":
					return CreateDelegateCreateExpression(navigator);
				case "snippet":
					return CreateSnippet(navigator);
				default:
					return null;
			}
		}

		/// <summary>
		/// Built as String.Empty; the C# pass then rewrites String. to string.
		/// </summary>
		private CodeExpression CreateStringEmptyExpression(XPathNavigator navigator) {
			return new CodePropertyReferenceExpression(new CodeTypeReferenceExpression("String"), "Empty");
		}

		/// <summary>
		/// Calls Convert.To plus the to attribute, so to="Int32" gives Convert.ToInt32(...), with
		/// every child element as an argument.
		/// </summary>
		private CodeExpression CreateConvertExpression(XPathNavigator navigator) {
			CodeMethodInvokeExpression expression = new CodeMethodInvokeExpression();
			expression.Method.MethodName = "To" + navigator.GetAttribute("to", string.Empty);
			expression.Method.TargetObject = new CodeTypeReferenceExpression("Convert");
			CreateExpressions(expression.Parameters, navigator.Select("c:*", NamespaceManager));
			return expression;
		}

		private CodeExpression CreateSnippet(XPathNavigator navigator) {
			return new CodeSnippetExpression(navigator.Value);
		}

		/// <summary>
		/// Without a target element the delegate binds to this.
		/// </summary>
		private CodeExpression CreateDelegateCreateExpression(XPathNavigator navigator) {
			CodeDelegateCreateExpression expression = new CodeDelegateCreateExpression();
			expression.DelegateType = CreateTypeReference(navigator);
			expression.MethodName = navigator.GetAttribute("methodName", string.Empty);
			XPathNavigator target = navigator.SelectSingleNode("c:target/c:*", NamespaceManager);
			if (target != null)
				expression.TargetObject = CreateExpression(target);
			else
				expression.TargetObject = new CodeThisReferenceExpression();
			return expression;
		}

		/// <summary>
		/// The target is the first child element, or this when there is none.
		/// </summary>
		private CodeEventReferenceExpression CreateEventReferenceExpression(XPathNavigator navigator) {
			CodeEventReferenceExpression expression = new CodeEventReferenceExpression();
			expression.EventName = navigator.GetAttribute("name", string.Empty);
			XPathNavigator target = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (target != null)
				expression.TargetObject = CreateExpression(target);
			else
				expression.TargetObject = new CodeThisReferenceExpression();
			return expression;
		}

		/// <summary>
		/// Returns null without a child expression; the direction is parsed by name, such as Ref or
		/// Out.
		/// </summary>
		private CodeExpression CreateDirectionExpression(XPathNavigator navigator) {
			XPathNavigator expression = navigator.SelectSingleNode("c:*[1]", NamespaceManager);
			if (expression == null)
				return null;
			FieldDirection direction = (FieldDirection)TypeDescriptor.GetConverter(typeof(FieldDirection)).ConvertFromString(navigator.GetAttribute("direction", string.Empty));
			return new CodeDirectionExpression(direction, CreateExpression(expression));
		}

		/// <summary>
		/// For VB the method name gets an __ADDRESS_OF_ prefix that the text pass turns into
		/// AddressOf; C# uses the method reference unchanged.
		/// </summary>
		private CodeExpression CreateAddressOfExpression(XPathNavigator navigator) {
			XPathNavigator methodReference = navigator.SelectSingleNode("c:methodReferenceExpression", NamespaceManager);
			if (methodReference == null)
				return null;
			CodeMethodReferenceExpression expression = (CodeMethodReferenceExpression)CreateMethodReferenceExpression(methodReference);
			if (expression != null && _builder.ProviderName == "VisualBasic")
				expression.MethodName = "__ADDRESS_OF_" + expression.MethodName;
			return expression;
		}

		/// <summary>
		/// The target is the first child that is not typeArguments and may be absent.
		/// </summary>
		private CodeExpression CreateMethodReferenceExpression(XPathNavigator navigator) {
			CodeMethodReferenceExpression expression = new CodeMethodReferenceExpression();
			expression.MethodName = navigator.GetAttribute("methodName", string.Empty);
			XPathNavigator target = navigator.SelectSingleNode("c:*[not(self::c:typeArguments)]", NamespaceManager);
			if (target != null)
				expression.TargetObject = CreateExpression(target);
			XPathNodeIterator typeArguments = navigator.Select("c:typeArguments/c:typeReference", NamespaceManager);
			while (typeArguments.MoveNext()) {
				CodeTypeReference typeReference = CreateTypeReference(typeArguments.Current);
				if (typeReference != null)
					expression.TypeArguments.Add(typeReference);
			}
			return expression;
		}

		/// <summary>
		/// A missing type attribute gives null.
		/// </summary>
		private CodeExpression CreateTypeOfExpression(XPathNavigator navigator) {
			string typeName = navigator.GetAttribute("type", string.Empty);
			if (string.IsNullOrEmpty(typeName))
				return null;
			CodeTypeReference type = new CodeTypeReference(typeName);
			XPathNodeIterator typeArguments = navigator.Select("c:typeArguments/c:typeReference", NamespaceManager);
			while (typeArguments.MoveNext()) {
				CodeTypeReference typeReference = CreateTypeReference(typeArguments.Current);
				if (typeReference != null)
					type.TypeArguments.Add(typeReference);
			}
			return new CodeTypeOfExpression(type);
		}

		/// <summary>
		/// Needs a createType element with a type attribute, otherwise null; initializers and size
		/// are optional.
		/// </summary>
		private CodeExpression CreateArrayCreateExpression(XPathNavigator navigator) {
			CodeArrayCreateExpression expression = new CodeArrayCreateExpression();
			XPathNavigator createType = navigator.SelectSingleNode("c:createType", NamespaceManager);
			if (createType == null)
				return null;
			expression.CreateType = CreateTypeReference(createType);
			if (expression.CreateType == null)
				return null;
			CreateExpressions(expression.Initializers, navigator.Select("c:initializers/c:*", NamespaceManager));
			XPathNavigator size = navigator.SelectSingleNode("c:sizeExpression/c:*", NamespaceManager);
			if (size != null)
				expression.SizeExpression = CreateExpression(size);
			return expression;
		}

		/// <summary>
		/// Returns null when there is no child or it is not recognised, which CreateStatements then
		/// reports. For C#, a marker naming ++ or -- goes ahead of a bare expression statement, and
		/// the text pass fuses the two into i++ or i--. Other providers get i = (i + 1) or i = (i -
		/// 1).
		/// </summary>
		private CodeStatement CreateIncrementStatement(XPathNavigator navigator, int incrementBy) {
			XPathNavigator node = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (node == null)
				return null;
			CodeExpression expression = CreateExpression(node);
			if (expression == null)
				return null;
			if (_builder.ProviderName == "CSharp") {
				CurrentStatements.Add(new CodeCommentStatement(string.Format("__ontime_increment {0}", incrementBy == 1 ? "++" : "--")));
				return new CodeExpressionStatement(expression);
			}
			return new CodeAssignStatement(expression, new CodeBinaryOperatorExpression(expression,
				incrementBy == 1 ? CodeBinaryOperatorType.Add : CodeBinaryOperatorType.Subtract, new CodePrimitiveExpression(1)));
		}

		private CodeExpression CreateArrayIndexerExpression(XPathNavigator navigator) {
			CodeArrayIndexerExpression expression = new CodeArrayIndexerExpression();
			XPathNavigator target = navigator.SelectSingleNode("c:target/c:*", NamespaceManager);
			if (target != null) {
				expression.TargetObject = CreateExpression(target);
				// VB has no indexer syntax on the base reference, so it goes through the Item
				// property.
				if (_builder.ProviderName == "VisualBasic" && expression.TargetObject is CodeBaseReferenceExpression)
					expression.TargetObject = new CodePropertyReferenceExpression(expression.TargetObject, "Item");
			}
			XPathNodeIterator indices = navigator.Select("c:indices/c:*", NamespaceManager);
			while (indices.MoveNext()) {
				CodeExpression index = CreateExpression(indices.Current);
				if (index != null)
					expression.Indices.Add(index);
			}
			// Unrecognised indices are skipped; no target or no indices at all gives null.
			if (expression.TargetObject == null || expression.Indices.Count == 0)
				return null;
			return expression;
		}

		private CodeExpression CreatePropertyReferenceExpression(XPathNavigator navigator) {
			CodePropertyReferenceExpression expression = new CodePropertyReferenceExpression();
			expression.PropertyName = navigator.GetAttribute("name", string.Empty);
			XPathNavigator target = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (target != null)
				expression.TargetObject = CreateExpression(target);
			return expression;
		}

		private CodeExpression CreateVariableReferenceExpression(XPathNavigator navigator) {
			return new CodeVariableReferenceExpression(navigator.GetAttribute("name", string.Empty));
		}

		/// <summary>
		/// Checks run in this order: convertTo String keeps the text, and convertTo Char keeps text
		/// of two or more characters as a string or else takes the first character. The text null
		/// gives a null literal. After that come int, double and bool parsing, with a string as the
		/// fallback. So 42 gives an int, 3.5 a double, true a bool and abc a string.
		/// </summary>
		private CodeExpression CreatePrimitiveExpression(XPathNavigator navigator) {
			string value = navigator.GetAttribute("value", string.Empty);
			string convertTo = navigator.GetAttribute("convertTo", string.Empty);
			string culture = navigator.GetAttribute("culture", string.Empty);
			CultureInfo savedCulture = null;
			// A culture attribute switches the thread culture for the parsing below, so under
			// de-DE the text 3,5 parses as the double 3.5. The finally block restores the culture
			// even if parsing throws.
			if (!string.IsNullOrEmpty(culture)) {
				savedCulture = Thread.CurrentThread.CurrentCulture;
				Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			}
			try {
				if (convertTo == "String" || (!string.IsNullOrEmpty(value) && convertTo == "Char" && value.Length > 1))
					return new CodePrimitiveExpression(value);
				if (convertTo == "Char")
					return new CodePrimitiveExpression(value[0]);
				if (value == "null")
					return new CodePrimitiveExpression(null);
				int intValue;
				if (int.TryParse(value, out intValue))
					return new CodePrimitiveExpression(intValue);
				double doubleValue;
				if (double.TryParse(value, out doubleValue))
					return new CodePrimitiveExpression(doubleValue);
				bool boolValue;
				if (bool.TryParse(value, out boolValue))
					return new CodePrimitiveExpression(boolValue);
				return new CodePrimitiveExpression(value);
			}
			finally {
				if (savedCulture != null)
					Thread.CurrentThread.CurrentCulture = savedCulture;
			}
		}

		/// <summary>
		/// Lowers the first letter as CreateParameters does, so references match the declared
		/// parameter names.
		/// </summary>
		private CodeExpression CreateArgumentReferenceExpression(XPathNavigator navigator) {
			CodeArgumentReferenceExpression expression = new CodeArgumentReferenceExpression(navigator.GetAttribute("name", string.Empty));
			expression.ParameterName = FormatAsParameter(expression.ParameterName);
			return expression;
		}

		/// <summary>
		/// The type comes from targetType and the operand from the first child other than
		/// typeArguments; if either is missing the result is null.
		/// </summary>
		private CodeExpression CreateCastExpression(XPathNavigator navigator) {
			CodeCastExpression expression = new CodeCastExpression();
			expression.TargetType = CreateTypeReference(navigator, "targetType");
			XPathNavigator inner = navigator.SelectSingleNode("c:*[not(self::c:typeArguments)]", NamespaceManager);
			if (inner != null)
				expression.Expression = CreateExpression(inner);
			if (expression.TargetType == null || expression.Expression == null)
				return null;
			return expression;
		}

		/// <summary>
		/// The argument collection is never left empty: with no arguments, an empty snippet that
		/// prints as nothing becomes its one element.
		/// </summary>
		private CodeExpression CreateObjectCreateExpression(XPathNavigator navigator) {
			CodeObjectCreateExpression expression = new CodeObjectCreateExpression();
			expression.CreateType = CreateTypeReference(navigator);
			CreateExpressions(expression.Parameters, navigator.Select("c:parameters/c:*", NamespaceManager));
			if (expression.Parameters.Count == 0)
				expression.Parameters.Add(new CodeSnippetExpression());
			return expression;
		}

		/// <summary>
		/// The left and right operands are the first two child elements; either missing or
		/// unrecognised gives null. Operators CodeDom lacks become fake calls with marker snippet
		/// arguments for the text pass to rewrite. All others are parsed by CodeBinaryOperatorType
		/// name, for example Add or BooleanAnd.
		/// </summary>
		private CodeExpression CreateBinaryOperatorExpression(XPathNavigator navigator) {
			XPathNavigator leftNode = navigator.SelectSingleNode("c:*[1]", NamespaceManager);
			XPathNavigator rightNode = navigator.SelectSingleNode("c:*[2]", NamespaceManager);
			if (leftNode == null || rightNode == null)
				return null;
			CodeExpression left = CreateExpression(leftNode);
			CodeExpression right = CreateExpression(rightNode);
			if (left == null || right == null)
				return null;
			string op = navigator.GetAttribute("operator", string.Empty);
			// Printed as _VALUEINEQUALITY_(a, _VALUEINEQUALITYBEGINS_, b, _VALUEINEQUALITYENDS_),
			// which the text pass turns into a != b or a <> b.
			if (op == "ValueInequality")
				return new CodeMethodInvokeExpression(null, "_VALUEINEQUALITY_", left, new CodeSnippetExpression("_VALUEINEQUALITYBEGINS_"), right, new CodeSnippetExpression("_VALUEINEQUALITYENDS_"));
			// The type is read from the right child's type attribute, not built as an expression.
			if (op == "IsTypeOf") {
				if (_builder.ProviderName == "CSharp")
					return new CodeBinaryOperatorExpression(new CodeMethodInvokeExpression(left, "GetType"), CodeBinaryOperatorType.IdentityEquality, new CodeTypeOfExpression(CreateTypeReference(rightNode)));
				return new CodeMethodInvokeExpression(null, "_TYPEOF_", left, new CodeSnippetExpression("_TYPEBEGINS_"), new CodeTypeReferenceExpression(CreateTypeReference(rightNode)), new CodeSnippetExpression("_TYPEENDS_"));
			}
			if (op == "ShiftLeft" || op == "ShiftRight")
				return new CodeMethodInvokeExpression(null, "_SHIFT_" + (op == "ShiftLeft" ? "<<_" : ">>_"), left, new CodeSnippetExpression("_SHIFTBEGINS_"), right, new CodeSnippetExpression("_SHIFTENDS_"));
			CodeBinaryOperatorType operatorType = (CodeBinaryOperatorType)TypeDescriptor.GetConverter(typeof(CodeBinaryOperatorType)).ConvertFromString(op);
			return new CodeBinaryOperatorExpression(left, operatorType, right);
		}

		/// <summary>
		/// The format attribute, when set, becomes the first argument, ahead of every child
		/// element.
		/// </summary>
		private CodeExpression CreateStringFormatExpression(XPathNavigator navigator) {
			CodeMethodInvokeExpression expression = new CodeMethodInvokeExpression();
			expression.Method.MethodName = "Format";
			expression.Method.TargetObject = new CodeTypeReferenceExpression("String");
			string format = navigator.GetAttribute("format", string.Empty);
			if (!string.IsNullOrEmpty(format))
				expression.Parameters.Add(new CodePrimitiveExpression(format));
			CreateExpressions(expression.Parameters, navigator.Select("c:*", NamespaceManager));
			return expression;
		}

		/// <summary>
		/// Type arguments come from typeArguments, and the target is the first child of target;
		/// without one the method is called unqualified. An empty argument list gets one empty
		/// snippet, as with object creation.
		/// </summary>
		private CodeExpression CreateMethodInvokeExpression(XPathNavigator navigator) {
			CodeMethodInvokeExpression expression = new CodeMethodInvokeExpression();
			expression.Method.MethodName = navigator.GetAttribute("methodName", string.Empty);
			XPathNodeIterator typeArguments = navigator.Select("c:typeArguments/c:typeReference", NamespaceManager);
			while (typeArguments.MoveNext()) {
				CodeTypeReference typeReference = CreateTypeReference(typeArguments.Current);
				if (typeReference != null)
					expression.Method.TypeArguments.Add(typeReference);
			}
			XPathNavigator target = navigator.SelectSingleNode("c:target/c:*", NamespaceManager);
			if (target != null)
				expression.Method.TargetObject = CreateExpression(target);
			CreateExpressions(expression.Parameters, navigator.Select("c:parameters/c:*", NamespaceManager));
			if (expression.Parameters.Count == 0)
				expression.Parameters.Add(new CodeSnippetExpression());
			return expression;
		}

		private CodeExpression CreateDelegateInvokeExpression(XPathNavigator navigator) {
			CodeDelegateInvokeExpression expression = new CodeDelegateInvokeExpression();
			XPathNavigator target = navigator.SelectSingleNode("c:target/c:*", NamespaceManager);
			if (target != null)
				expression.TargetObject = CreateExpression(target);
			CreateExpressions(expression.Parameters, navigator.Select("c:parameters/c:*", NamespaceManager));
			if (expression.Parameters.Count == 0)
				expression.Parameters.Add(new CodeSnippetExpression());
			return expression;
		}

		/// <summary>
		/// Builds String.IsNullOrEmpty or IsNullOrWhiteSpace calls directly. Negated forms become
		/// _UNARY_ calls for the text pass, and any other operator becomes (false == operand).
		/// </summary>
		private CodeExpression CreateUnaryOperatorExpression(XPathNavigator navigator) {
			string op = navigator.GetAttribute("operator", string.Empty);
			XPathNavigator operandNode = navigator.SelectSingleNode("c:*", NamespaceManager);
			if (operandNode == null)
				return null;
			CodeExpression operand = CreateExpression(operandNode);
			if (operand == null)
				return null;
			// Not on a non-binary operand becomes NOT and takes the _UNARY_ route. Not on a binary
			// expression falls to the default case, whose (false == ...) the text pass turns into
			// !(...).
			if (op == "Not" && !(operand is CodeBinaryOperatorExpression))
				op = "NOT";
			switch (op) {
				case "IsNullOrEmpty":
				case "IsNullOrWhiteSpace":
					return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression("String"), op, operand);
				case "IsNotNullOrEmpty":
				case "IsNotNullOrWhiteSpace":
				case "NOT":
					// With C#, IsNotNullOrEmpty on s gives _UNARY_!_IsNullOrEmpty(_UNARYBEGINS_,
					// s, _UNARYENDS_), because Not is removed from the name; NOT gives _UNARY_!_
					// with an empty method name.
					string prefix = _builder.ProviderName == "VisualBasic" ? "Not " : "!";
					return new CodeMethodInvokeExpression(null, "_UNARY_" + prefix + "_" + (op == "NOT" ? string.Empty : op.Replace("Not", string.Empty)),
						new CodeSnippetExpression("_UNARYBEGINS_"), operand, new CodeSnippetExpression("_UNARYENDS_"));
				default:
					return new CodeBinaryOperatorExpression(new CodePrimitiveExpression(false), CodeBinaryOperatorType.ValueEquality, operand);
			}
		}

		/// <summary>
		/// The name always passes through FormatMemberFieldName, whatever the field's declared
		/// access; without a child the field is referenced with no target.
		/// </summary>
		private CodeExpression CreateFieldReferenceExpression(XPathNavigator navigator) {
			XPathNavigator target = navigator.SelectSingleNode("c:*", NamespaceManager);
			string fieldName = FormatMemberFieldName(navigator.GetAttribute("name", string.Empty));
			if (target != null)
				return new CodeFieldReferenceExpression(CreateExpression(target), fieldName);
			return new CodeFieldReferenceExpression(null, fieldName);
		}

		/// <summary>
		/// Strips each line's leading whitespace, an optional /// or //, and trailing whitespace,
		/// so a line reading /// Gets the value. becomes Gets the value. The lines are joined with
		/// CRLF and added as one doc comment.
		/// </summary>
		private void CreateDocComment(CodeCommentStatementCollection comments, XPathNavigator navigator) {
			XPathNavigator comment = navigator.SelectSingleNode("c:comment", NamespaceManager);
			if (comment != null) {
				string text = Regex.Replace(comment.Value, "^\\s*(\\/\\/\\/|\\/\\/)?\\s*(\\S[\\s\\S]*?)\\s*$", "$2", RegexOptions.Multiline);
				text = text.Replace("\n", "\r\n");
				comments.Add(new CodeCommentStatement(text, true));
			}
		}

		/// <summary>
		/// Without an attributes element a member is Private. Otherwise flags are ORed from zero
		/// for each present, non-empty attribute, so an empty attributes element gives zero.
		/// </summary>
		private MemberAttributes CreateAttributes(XPathNavigator navigator) {
			MemberAttributes attributes = 0;
			XPathNavigator node = navigator.SelectSingleNode("c:attributes", NamespaceManager);
			if (node == null)
				return MemberAttributes.Private;
			if (!string.IsNullOrEmpty(node.GetAttribute("abstract", string.Empty))) attributes |= MemberAttributes.Abstract;
			if (!string.IsNullOrEmpty(node.GetAttribute("final", string.Empty))) attributes |= MemberAttributes.Final;
			if (!string.IsNullOrEmpty(node.GetAttribute("static", string.Empty))) attributes |= MemberAttributes.Static;
			if (!string.IsNullOrEmpty(node.GetAttribute("override", string.Empty))) attributes |= MemberAttributes.Override;
			if (!string.IsNullOrEmpty(node.GetAttribute("const", string.Empty))) attributes |= MemberAttributes.Const;
			if (!string.IsNullOrEmpty(node.GetAttribute("scopeMask", string.Empty))) attributes |= MemberAttributes.ScopeMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("new", string.Empty))) attributes |= MemberAttributes.New;
			if (!string.IsNullOrEmpty(node.GetAttribute("vTableMask", string.Empty))) attributes |= MemberAttributes.VTableMask;
			if (!string.IsNullOrEmpty(node.GetAttribute("overloaded", string.Empty))) attributes |= MemberAttributes.Overloaded;
			if (!string.IsNullOrEmpty(node.GetAttribute("assembly", string.Empty))) attributes |= MemberAttributes.Assembly;
			if (!string.IsNullOrEmpty(node.GetAttribute("familyAndAssembly", string.Empty))) attributes |= MemberAttributes.FamilyAndAssembly;
			if (!string.IsNullOrEmpty(node.GetAttribute("family", string.Empty))) attributes |= MemberAttributes.Family;
			if (!string.IsNullOrEmpty(node.GetAttribute("familyOrAssembly", string.Empty))) attributes |= MemberAttributes.FamilyOrAssembly;
			if (!string.IsNullOrEmpty(node.GetAttribute("private", string.Empty))) attributes |= MemberAttributes.Private;
			if (!string.IsNullOrEmpty(node.GetAttribute("public", string.Empty))) attributes |= MemberAttributes.Public;
			if (!string.IsNullOrEmpty(node.GetAttribute("accessMask", string.Empty))) attributes |= MemberAttributes.AccessMask;
			return attributes;
		}

		/// <summary>
		/// Only fields whose access bits include all of Private's bits are renamed. Public shares
		/// some of those bits but not all, so a public field keeps its name.
		/// </summary>
		private CodeTypeMember CreateMemberField(XPathNavigator navigator) {
			CodeMemberField field = new CodeMemberField(CreateTypeReference(navigator), navigator.GetAttribute("name", string.Empty));
			CreateDocComment(field.Comments, navigator);
			field.Attributes = CreateAttributes(navigator);
			if ((field.Attributes & MemberAttributes.Private) == MemberAttributes.Private)
				field.Name = FormatMemberFieldName(field.Name);
			CreateCustomAttributes(field.CustomAttributes, navigator);
			XPathNavigator init = navigator.SelectSingleNode("c:init/c:*", NamespaceManager);
			if (init != null)
				field.InitExpression = CreateExpression(init);
			return field;
		}

		private CodeTypeReference CreateTypeReference(XPathNavigator navigator) {
			return CreateTypeReference(navigator, "type");
		}

		/// <summary>
		/// Returns null when the attribute is missing or empty. Type arguments come from
		/// typeArguments/typeReference children and are read recursively, always through their type
		/// attribute.
		/// </summary>
		private CodeTypeReference CreateTypeReference(XPathNavigator navigator, string typeAttributeName) {
			string typeName = navigator.GetAttribute(typeAttributeName, string.Empty);
			if (string.IsNullOrEmpty(typeName))
				return null;
			CodeTypeReference type = new CodeTypeReference(typeName);
			XPathNodeIterator typeArguments = navigator.Select("c:typeArguments/c:typeReference", NamespaceManager);
			while (typeArguments.MoveNext())
				type.TypeArguments.Add(CreateTypeReference(typeArguments.Current));
			return type;
		}

		/// <summary>
		/// Drops one leading underscore, then adds the builder's MemberFieldPrefix. With prefix _
		/// the first letter is lowered, so Count becomes _count; with any other prefix it is
		/// raised, so count becomes the prefix plus Count. An empty name stays empty.
		/// </summary>
		private string FormatMemberFieldName(string name) {
			if (name.StartsWith("_") && name.Length > 1)
				name = name.Substring(1);
			if (name.Length > 0) {
				string prefix = _builder.MemberFieldPrefix;
				string rest = name.Length == 1 ? string.Empty : name.Substring(1);
				if (prefix == "_")
					name = prefix + char.ToLowerInvariant(name[0]).ToString() + rest;
				else
					name = prefix + char.ToUpperInvariant(name[0]).ToString() + rest;
			}
			return name;
		}

		private static Regex _regexVB01 = new Regex("\\A'-+([\\s\\S]*?)'-+\\s+", RegexOptions.Compiled);
		private static Regex _regexVB02 = new Regex("Option Strict Off\\s+Option Explicit On\\s+", RegexOptions.Compiled);
		private static Regex _regexVB03 = new Regex("\\s_\\r\\n\\s+(\\<|\\>|\\=|\\!|Or|And)", RegexOptions.Compiled);
		private static Regex _regexVB04 = new Regex("\\(false = ", RegexOptions.Compiled);
		private static Regex _regexVB05 = new Regex("'__ontime_(for_init|for)\\s+", RegexOptions.Compiled);
		private static Regex _regexVB06 = new Regex("\\r\\n\\s+'__ontime_for_increment\\r\\n", RegexOptions.Compiled);
		private static Regex _regexVB07 = new Regex("\\s+'(__ontime_single_statement_start|__ontime_single_statement_end)", RegexOptions.Compiled);
		private static Regex _regexVB08 = new Regex("'__ontime_foreach\\r\\n\\s+([\\s\\S]*?)\\r\\n\\s+Dim ([\\s\\S]*?)\\r\\n\\s+Do While true", RegexOptions.Compiled);
		private static Regex _regexVB09 = new Regex("\\r\\n\\s+'__ontime_foreach_increment\\r\\n(\\s+)Loop", RegexOptions.Compiled);
		private static Regex _regexVB10 = new Regex("'__ontime_(break|continue) (\\w+)", RegexOptions.Compiled);
		private static Regex _regexVB11 = new Regex("'__ontime_using_start\\s+Dim\\s+([\\s\\S]*?)\\s+'__ontime_using\\s+If true Then", RegexOptions.Compiled);
		private static Regex _regexVB12 = new Regex("End If\\s+'__ontime_using_end", RegexOptions.Compiled);
		private static Regex _regexVB13 = new Regex("\\[String\\]\\.", RegexOptions.Compiled);
		private static Regex _regexVB14 = new Regex("&Global\\.Microsoft\\.VisualBasic\\.ChrW\\(13\\)\\&Global\\.Microsoft\\.VisualBasic\\.ChrW\\(10\\)", RegexOptions.Compiled);
		/// <summary>
		/// Unlike _regexVB22, this pattern ignores case and its leading dot matches any character;
		/// _regexVB22 is case-sensitive and needs a literal dot.
		/// </summary>
		private static Regex _regexVB15 = new Regex(".(master|aspx|ascx)\\.vb$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex _regexVB16 = new Regex("Sub (\\w+)_(\\w+)\\((.+?)\\)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexVB17 = new Regex("\\) Handles Page\\.(\\w+)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexVB18 = new Regex("\\(__ADDRESS_OF_(\\w+)", RegexOptions.Compiled);
		private static Regex _regexVB18_1 = new Regex("\\s(\\S*)__ADDRESS_OF_(\\w+)", RegexOptions.Compiled);
		private static Regex _regexVB19 = new Regex("\\r\\n\\s*'\\s*(#pragma.+)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexVB20 = new Regex("ByVal (\\w+)\\(\\) As params ([\\w\\.\\[\\]]+)", RegexOptions.Compiled);
		private static Regex _regexVB21 = new Regex("_TYPEOF_\\(([\\s\\S]+?),\\s*_TYPEBEGINS_,\\s*([\\s\\S]+?),\\s*_TYPEENDS_\\)", RegexOptions.Compiled);
		private static Regex _regexVB22 = new Regex("\\.(aspx|ascx|master)\\.vb$", RegexOptions.Compiled);
		private static Regex _regexVB23 = new Regex("(\\n\\s+)Inherits\\s+(.+?)(\\s+)", RegexOptions.Compiled);
		private static Regex _regexVB24 = new Regex("(\\n\\s+)<(.+?)>\\s+_", RegexOptions.Compiled);
		private static Regex _regexVB25 = new Regex("(\\n\\s+Protected\\s+)(\\w+\\s+As)", RegexOptions.Compiled);
		private static Regex _regexVB26 = new Regex("(\\n\\s+''')(\\S)", RegexOptions.Compiled);
		private static Regex _regexVB27 = new Regex("(Function I\\w+)\\(Of .+?\\)(_\\w+)\\(", RegexOptions.Compiled);
		private static Regex _regexVB28 = new Regex("(\\w+) __VAR__(\\w+) As \\w+\\(.+?\\) (=|in)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex _regexVB29 = new Regex("(\\w+) __VAR__(\\w+)(\\(\\))? As .+? (=|in)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex _regexVB30 = new Regex("__VAR__", RegexOptions.Compiled);
		private static Regex _regexVB31 = new Regex("'__ontime_lock_start\\s+([\\s\\S]*?)\\s+'__ontime_lock\\s+If true Then", RegexOptions.Compiled);
		private static Regex _regexVB32 = new Regex("End If\\s+'__ontime_lock_end", RegexOptions.Compiled);
		/// <summary>
		/// These three patterns are the passes of NormaizeSpacesInText.
		/// </summary>
		private static Regex _regexReplaceEmptyLines = new Regex("[ \\t]+\\r\\n", RegexOptions.Compiled);
		private static Regex _regexReplaceLeadingTabs = new Regex("\\n([ \\t]+)", RegexOptions.Compiled);
		private static Regex _regexNormalizeLineEndings = new Regex(".\\n", RegexOptions.Compiled);
		private static Regex _regexCS01 = new Regex("//-+([\\s\\S]*)?//-+\\s+", RegexOptions.Compiled);
		private static Regex _regexCS02 = new Regex("^namespace\\s+([\\w+\\.]+)\\s+\\{\\s+(([\\s\\S]+using\\s+([\\w\\.]+);))\\s+", RegexOptions.Compiled);
		private static Regex _regexCS03 = new Regex("\\s+using\\s+([\\w\\.]+);", RegexOptions.Compiled);
		private static Regex _regexCS04 = new Regex("// __ontime_for\\s+for ", RegexOptions.Compiled);
		private static Regex _regexCS05 = new Regex("// __ontime_for_init\\s+;\\s+", RegexOptions.Compiled);
		private static Regex _regexCS06 = new Regex(";\\s+// __ontime_for_increment\\s+", RegexOptions.Compiled);
		private static Regex _regexCS07 = new Regex("\\r\\n\\s+(\\<|\\>|\\=|\\!|\\&|\\|)", RegexOptions.Compiled);
		private static Regex _regexCS08 = new Regex("\\(false == ", RegexOptions.Compiled);
		private static Regex _regexCS09 = new Regex("{\\s+// __ontime_single_statement_start\\s+", RegexOptions.Compiled);
		private static Regex _regexCS10 = new Regex("\\r\\n\\s+// __ontime_single_statement_end\\s+}", RegexOptions.Compiled);
		private static Regex _regexCS11 = new Regex("// __ontime_foreach\\s+for", RegexOptions.Compiled);
		private static Regex _regexCS12 = new Regex("; true; ", RegexOptions.Compiled);
		private static Regex _regexCS13 = new Regex("// __ontime_(break|continue)", RegexOptions.Compiled);
		private static Regex _regexCS14 = new Regex("// __ontime_increment ([\\-\\+]{2,2})\\s+([\\s\\S]+?);\\r\\n", RegexOptions.Compiled);
		private static Regex _regexCS15 = new Regex("// __ontime_using_start\\s+([\\s\\S]*?);\\r\\n\\s+// __ontime_using\\s+if \\(true\\)", RegexOptions.Compiled);
		private static Regex _regexCS16 = new Regex("\\s+// __ontime_(using|lock)_end", RegexOptions.Compiled);
		private static Regex _regexCS17 = new Regex("; (\\w+)\\)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexCS18 = new Regex("(\\w+) = \\((\\w+) \\+ 1\\)", RegexOptions.Compiled);
		private static Regex _regexCS19 = new Regex("(while|if) \\(\\(([\\s\\S]*?)\\)\\)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexCS20 = new Regex("!\\(\\(([\\w\\.]*?) == ([\\w\\.\\\"\\']*?)\\)\\)", RegexOptions.Compiled);
		private static Regex _regexCS21 = new Regex("(\\s+)\\[(\\w+)\\(\\)\\]\\r\\n", RegexOptions.Compiled);
		private static Regex _regexCS22 = new Regex("\\.GetType\\(\\) == typeof\\(([\\s\\S]+?)\\)", RegexOptions.Compiled);
		private static Regex _regexCS23 = new Regex("\\r\\n\\s*//\\s*(#pragma.+)\\r\\n", RegexOptions.Compiled);
		private static Regex _regexCS24 = new Regex("Nullable<(.+?)>", RegexOptions.Compiled);
		private static Regex _regexCS25 = new Regex("(\\n\\s+///)(\\S)", RegexOptions.Compiled);
		private static Regex _regexCS26 = new Regex("\\(\\w+(.*?)\\s@__VAR__", RegexOptions.Compiled);
		private static Regex _regexCS27 = new Regex("\\w+(.*?)\\s@__VAR__", RegexOptions.Compiled);
		private static Regex _regexCS28 = new Regex("catch \\((\\w+) \\)", RegexOptions.Compiled);
		private static Regex _regexCS29 = new Regex("\\bString\\.", RegexOptions.Compiled);
		private static Regex _regexCS30 = new Regex("\\!\\(([\\w\\.]+)\\)", RegexOptions.Compiled);
		/// <summary>
		/// Space is the line break and indent before the declaration, Var the variable, CreateType
		/// everything after new up to the first semicolon, and PropList the run of member
		/// assignments that follows.
		/// </summary>
		private static Regex _regexCS31 = new Regex("(?'Space'\\r\\n\\s+)(?'VarKeyWord'var\\s+)?(?'Var'\\w+)\\s+=\\s+new\\s+(?'CreateType'.+?);(?'PropList'(\\s+(\\w+)\\.\\w+\\s+=\\s+([\\s\\S]+?);)+)", RegexOptions.Compiled);
		private static Regex _regexCS32 = new Regex("(?'Space'\\s+)(?'Var'\\w+)\\.(?'PropName'\\w+)\\s+=\\s+(?'PropValue'[\\s\\S]+?);", RegexOptions.Compiled);
		private static Regex _regexCS33 = new Regex("// __ontime_lock_start\\s+([\\s\\S]*?);\\r\\n\\s+// __ontime_lock\\s+if \\(true\\)", RegexOptions.Compiled);
		private static Regex _regexCS34 = new Regex("_SHIFT_(<<|>>)_\\(([\\s\\S]+?),\\s*_SHIFTBEGINS_,\\s*([\\s\\S]+?),\\s*_SHIFTENDS_\\)", RegexOptions.Compiled);
		private static Regex _regexCS35 = new Regex("(?'AttrDefStart'\\r\\n\\s*\\[\\w+\\()(?'AttrDefParams'.+?)(?'AttrDefEnd'\\)\\]\\r\\n)", RegexOptions.Compiled);
		private static Regex _regexCS36 = new Regex("System.Object\\[\\]", RegexOptions.Compiled);
		private static Regex _regexCS37 = new Regex("\\s\\r\\n\\s+(\\+|-|\\*|/|%)\\s+(\\S)", RegexOptions.Compiled);
		private static Regex _regexCS38 = new Regex("\" \\+\\r\\n\\s+\"", RegexOptions.Compiled);
		private static Regex _regexCS39 = new Regex("_VALUEINEQUALITY_\\(([\\s\\S]+?),\\s*_VALUEINEQUALITYBEGINS_,\\s*([\\s\\S]+?),\\s*_VALUEINEQUALITYENDS_\\)", RegexOptions.Compiled);
		private static Regex _regexCS40 = new Regex("_UNARY_(!|Not )_(\\w+|)\\(_UNARYBEGINS_,\\s*([\\s\\S]+?),\\s*_UNARYENDS_\\)", RegexOptions.Compiled);
		private static Regex _regexCS41 = new Regex("\"(\\.|.)+?\"", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ECMAScript);
	}
}
