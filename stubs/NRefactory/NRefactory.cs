// Stand-in for SharpDevelop's NRefactory 4, which no registry serves: the members that CodeCopyAddin calls.
// Roslyn parses; a core of C# is written as VB.NET and the other way, and other syntax is a parse error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using ICSharpCode.NRefactory.PrettyPrinter;
using ICSharpCode.NRefactory.Visitors;
using CS = Microsoft.CodeAnalysis.CSharp;
using C = Microsoft.CodeAnalysis.CSharp.Syntax;
using V = Microsoft.CodeAnalysis.VisualBasic.Syntax;
using VB = Microsoft.CodeAnalysis.VisualBasic;

namespace ICSharpCode.NRefactory
{
    public enum SupportedLanguage { CSharp, VBNet }

    public static class ParserFactory
    {
        public static Parser CreateParser(SupportedLanguage language, TextReader textReader)
        {
            return new Parser { Language = language, Source = textReader.ReadToEnd() };
        }
    }

    /// <summary>
    /// Parses C# 7.3 (no loose statements) or VB.NET; stands for its lexer, special tracker and compilation unit too.
    /// </summary>
    public sealed class Parser : IDisposable
    {
        internal SupportedLanguage Language;
        internal string Source;
        internal SyntaxNode Root;

        public Parser Lexer => this;
        public Parser SpecialTracker => this;
        public Parser CompilationUnit => this;
        /// <summary>
        /// NRefactory's lexer leaves comments out when this is set; this stub never reads it, so
        /// comments are collected either way.
        /// </summary>
        public bool SkipAllComments { get; set; }
        public Errors Errors { get; } = new Errors();

        // The source's comments: where each starts, and its text without the comment marks.
        public List<(int Position, string Text)> CurrentSpecials { get; } = new List<(int Position, string Text)>();

        public void Parse()
        {
            bool csharp = Language == SupportedLanguage.CSharp;
            var tree = csharp ? CS.CSharpSyntaxTree.ParseText(Source, new CS.CSharpParseOptions(CS.LanguageVersion.CSharp7_3))
                : VB.VisualBasicSyntaxTree.ParseText(Source);
            Root = tree.GetRoot();
            foreach (var diagnostic in tree.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error))
            {
                Errors.Add(diagnostic.Location, diagnostic.GetMessage());
            }
            foreach (var trivia in Root.DescendantTrivia())
            {
                string text = trivia.ToString().TrimEnd();
                // Only one-line comments are kept, unlike NRefactory's special tracker, which also
                // records block comments and preprocessor directives.
                if ((text.StartsWith("//") || text.StartsWith("'")) && !text.Contains("\n"))
                {
                    CurrentSpecials.Add((trivia.SpanStart, text.Substring(text[0] == '/' ? 2 : 1)));
                }
            }
            // NRefactory's parser reports only syntax errors. Once the parse is clean, this one
            // also runs a trial conversion and throws its text away, so that Errors lists each
            // construct the stub's writer can't convert.
            if (Errors.Count == 0)
            {
                AcceptVisitor(new OutputVisitor(csharp) { Errors = Errors }, null);
            }
        }

        /// <summary>
        /// Unlike NRefactory, where the compilation unit passes itself to the visitor's own visit
        /// method, this ignores data and writes the whole tree at once. It takes only this stub's
        /// OutputVisitor; any other visitor fails the cast.
        /// </summary>
        public object AcceptVisitor(IAstVisitor visitor, object data)
        {
            ((OutputVisitor)visitor).Write(Root);
            return null;
        }

        public void Dispose()
        {
        }
    }

    public sealed class Errors : List<string>
    {
        public string ErrorOutput => string.Concat(this);

        internal void Add(Location location, string message)
        {
            var start = location.GetLineSpan().StartLinePosition;
            Add(string.Format("-- line {0} col {1}: {2}{3}", start.Line + 1, start.Character + 1, message, Environment.NewLine));
        }
    }
}

namespace ICSharpCode.NRefactory.Visitors
{
    public interface IAstVisitor
    {
    }
}

namespace ICSharpCode.NRefactory.PrettyPrinter
{
    public interface IOutputAstVisitor : IAstVisitor
    {
        string Text { get; }
    }

    public static class SpecialNodesInserter
    {
        public static IDisposable Install(IEnumerable<(int Position, string Text)> specials, IOutputAstVisitor outputVisitor)
        {
            var visitor = (OutputVisitor)outputVisitor;
            visitor.Comments = new Queue<(int Position, string Text)>(specials);
            return visitor;
        }
    }

    public sealed class CSharpOutputVisitor : OutputVisitor
    {
        /// <summary>
        /// This stub's C# writer expects a VB.NET tree and its VB.NET writer a C# one, whereas
        /// NRefactory's output visitors print any tree they are given in their own language.
        /// </summary>
        public CSharpOutputVisitor() : base(false)
        {
        }
    }

    public sealed class VBNetOutputVisitor : OutputVisitor
    {
        public VBNetOutputVisitor() : base(true)
        {
        }
    }

    /// <summary>
    /// Writes C# as VB.NET or the other way, and each comment before what follows it; reports what it can't.
    /// </summary>
    public class OutputVisitor : IOutputAstVisitor, IDisposable
    {
        // C# and VB.NET word pairs: the first pair with the source's word gives the other's.
        private static readonly string[] WORDS = ("int Integer long Long short Short byte Byte bool Boolean char Char string String "
            + "object Object double Double float Single decimal Decimal true True false False null Nothing this Me new New return Return "
            + "public Public private Private protected Protected internal Friend static Shared private Dim ! Not "
            + "+ + - - * * / / % Mod == = != <> < < > > <= <= >= >= && AndAlso || OrElse + &").Split(' ');

        private readonly StringBuilder text = new StringBuilder();
        private readonly bool toVB;
        private int indent;

        internal Queue<(int Position, string Text)> Comments = new Queue<(int Position, string Text)>();
        internal Errors Errors;

        internal OutputVisitor(bool toVB)
        {
            this.toVB = toVB;
        }

        public string Text => text.ToString();

        internal void Write(SyntaxNode root)
        {
            foreach (var node in root.ChildNodes())
            {
                Member(node);
            }
        }

        public void Dispose()
        {
            Flush(int.MaxValue);
        }

        private void Member(SyntaxNode node)
        {
            var parts = node.ChildNodes().ToArray();
            string modifiers;
            switch (node)
            {
                case C.ClassDeclarationSyntax c:
                    Line(c, Modifiers(c.Modifiers) + "Class " + c.Identifier);
                    Block(parts, c.Span.End, "End Class");
                    break;
                case V.ClassBlockSyntax c:
                    Line(c, Modifiers(c.ClassStatement.Modifiers) + "class " + c.ClassStatement.Identifier);
                    Block(parts.Skip(1).Take(parts.Length - 2), c.Span.End, null);
                    break;
                case C.MethodDeclarationSyntax m when m.Body != null:
                    string type = m.ReturnType.ToString() == "void" ? null : " As " + Expr(m.ReturnType);
                    Line(m, Modifiers(m.Modifiers) + (type == null ? "Sub " : "Function ") + m.Identifier + "(" + string.Join(", ",
                        m.ParameterList.Parameters.Select(p => Modifiers(p.Modifiers) + p.Identifier + " As " + Expr(p.Type) + (p.Default == null ? "" : Unsupported(p.Default)))) + ")" + type);
                    Block(m.Body.Statements, m.Span.End, type == null ? "End Sub" : "End Function");
                    break;
                case V.MethodBlockSyntax m:
                    var method = m.SubOrFunctionStatement;
                    Line(m, Modifiers(method.Modifiers) + (method.AsClause == null ? "void" : Expr(method.AsClause.Type)) + " " + method.Identifier + "("
                        + string.Join(", ", method.ParameterList?.Parameters.Select(p => Modifiers(p.Modifiers.Where(k => !k.IsKind(VB.SyntaxKind.ByValKeyword)))
                            + Expr(p.AsClause?.Type) + " " + Expr(p.Identifier)) ?? new string[0]) + ")");
                    Block(m.Statements, m.Span.End, null);
                    break;
                case C.FieldDeclarationSyntax _:
                case C.LocalDeclarationStatementSyntax _:
                    var declaration = (C.VariableDeclarationSyntax)parts.Last();
                    modifiers = Modifiers(node.ChildTokens().Where(token => token.Text != ";"));
                    foreach (var variable in declaration.Variables)
                    {
                        Line(node, (modifiers == "" ? "Dim " : modifiers) + variable.Identifier
                            + (declaration.Type.IsVar ? "" : " As " + Expr(declaration.Type)) + Expr(variable.Initializer));
                    }
                    break;
                case V.FieldDeclarationSyntax _:
                case V.LocalDeclarationStatementSyntax _:
                    modifiers = Modifiers(node.ChildTokens());
                    foreach (var declarator in parts.Cast<V.VariableDeclaratorSyntax>())
                    {
                        foreach (var name in declarator.Names)
                        {
                            Line(node, (node is V.FieldDeclarationSyntax ? modifiers : "") + (declarator.AsClause is V.SimpleAsClauseSyntax simple
                                ? Expr(simple.Type) : "var") + " " + Expr(name) + Expr(declarator.Initializer) + ";");
                        }
                    }
                    break;
                case C.ExpressionStatementSyntax _:
                case C.ReturnStatementSyntax _:
                case V.ExpressionStatementSyntax _:
                case V.AssignmentStatementSyntax _:
                case V.ReturnStatementSyntax _:
                    Line(node, Expr(node) + (toVB ? "" : ";"));
                    break;
                case C.IfStatementSyntax i:
                    Line(i, "If " + Expr(i.Condition) + " Then");
                    Block(i.Statement is C.BlockSyntax ? i.Statement.ChildNodes() : new[] { i.Statement }, i.Statement.Span.End, i.Else == null ? "End If" : "Else");
                    if (i.Else != null)
                    {
                        Block(i.Else.Statement is C.BlockSyntax ? i.Else.Statement.ChildNodes() : new[] { i.Else.Statement }, i.Else.Span.End, "End If");
                    }
                    break;
                case V.MultiLineIfBlockSyntax i when !i.ElseIfBlocks.Any():
                    Line(i, "if (" + Expr(i.IfStatement.Condition) + ")");
                    Block(i.Statements, (i.ElseBlock ?? (SyntaxNode)i.EndIfStatement).SpanStart, null);
                    if (i.ElseBlock != null)
                    {
                        Line(null, "else");
                        Block(i.ElseBlock.Statements, i.EndIfStatement.SpanStart, null);
                    }
                    break;
                default:
                    Unsupported(node);
                    break;
            }
        }

        // Writes a node's words in the other language: names and numbers as they are, strings quoted anew.
        private string Expr(SyntaxNode node)
        {
            var output = new StringBuilder();
            bool spaceAfter = false;
            foreach (var token in node?.DescendantTokens().Where(token => token.Text != ";") ?? new SyntaxToken[0])
            {
                string parent = token.Parent.GetType().Name, kind = Kind(token);
                bool assigns = parent.StartsWith("Assignment") || parent.StartsWith("EqualsValue"), spaced = assigns || parent.StartsWith("Binary");
                string word = kind == "StringLiteralToken" ? (toVB ? VB.SymbolDisplay.FormatPrimitive(token.ValueText, true, false) : CS.SymbolDisplay.FormatLiteral(token.ValueText, true))
                    : kind == "IdentifierToken" || token.Text.All(c => char.IsDigit(c) || "(),.".Contains(c))
                        || assigns && token.Text == "=" ? token.Text : Word(token);
                output.Append(spaced || spaceAfter ? " " : "").Append(word);
                spaceAfter = spaced || " , New new Not Return return ".Contains(" " + word + " ");
            }
            return output.ToString();
        }

        private string Modifiers(IEnumerable<SyntaxToken> modifiers)
        {
            return string.Concat(modifiers.Select(modifier => Word(modifier) + " "));
        }

        private string Word(SyntaxToken token)
        {
            for (int i = toVB ? 0 : 1; i < WORDS.Length; i += 2)
            {
                if (string.Compare(WORDS[i], token.Text, !toVB) == 0)
                {
                    return WORDS[i ^ 1];
                }
            }
            return Unsupported(token);
        }

        private string Kind(SyntaxNodeOrToken item)
        {
            return Enum.GetName(toVB ? typeof(CS.SyntaxKind) : typeof(VB.SyntaxKind), item.RawKind);
        }

        private string Unsupported(SyntaxNodeOrToken item)
        {
            Errors?.Add(item.GetLocation(), Kind(item) + " is not supported");
            return "";
        }

        private void Block(IEnumerable<SyntaxNode> body, int end, string endVB)
        {
            Line(null, toVB ? null : "{");
            indent++;
            foreach (var node in body)
            {
                Member(node);
            }
            Flush(end);
            indent--;
            Line(null, toVB ? endVB : "}");
        }

        // Writes a line, after the comments that stand before its node.
        private void Line(SyntaxNode node, string line)
        {
            Flush(node?.SpanStart ?? 0);
            if (line != null)
            {
                text.Append(' ', 4 * indent).AppendLine(line);
            }
        }

        private void Flush(int position)
        {
            while (Comments.Count > 0 && Comments.Peek().Position < position)
            {
                Line(null, (toVB ? "'" : "//") + Comments.Dequeue().Text);
            }
        }
    }
}
