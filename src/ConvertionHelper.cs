/*
 * Converts code on the clipboard between C# and VB.NET with NRefactory and pastes it at the caret
 * of the active Visual Studio document. The document's language is taken as the target, and the
 * clipboard text is assumed to be in the other language. ConvertAndPasteCode runs the steps in a
 * fixed order: the text is wrapped in marker comment lines, parsed and printed in the target
 * language (retrying inside a temporary method and/or class if it does not parse alone), cut back
 * to the lines between the markers, and inserted and formatted as one undo step. Each step reports
 * failure through its bool result, and the pipeline stops at the first failure with a trace
 * message.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using EnvDTE;
using EnvDTE80;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.PrettyPrinter;
using ICSharpCode.NRefactory.Visitors;

namespace CodeCopyAddin
{
    #region ConvertionHelper

    /// <summary>
    /// Provides methods to convert code between different languages by NRefactory.
    /// </summary>
    public abstract class ConvertionHelper
    {
        #region Private Constants

        /// <summary>
        /// Marker strings written as comment lines around the pasted code, so the converted snippet
        /// can be found again after any temporary wrapper has been printed around it.
        /// </summary>
        private const string CODE_BEGIN_TAG = "#F4E9CF0475885765343B7A4179F7DDC6#";
        private const string CODE_END_TAG = "#2178FB3EE4A88F946ECB68734B266C10#";
        /// <summary>
        /// Wrapper templates: {0} is a newline and {1} the code, and doubled braces print as
        /// literal braces; for example "x = 1;" becomes "private void TemporaryMethod(){ " +
        /// newline + "x = 1;" + newline + " }".
        /// </summary>
        private const string CSHARP_METHOD_FORMAT = "private void TemporaryMethod(){{ {0}{1}{0} }}";
        private const string VBNET_METHOD_FORMAT = "Sub TemporaryMethod() {0}{1}{0} End Sub";
        private const string CSHARP_CLASS_FORMAT = "class TemporaryClass {{ {0}{1}{0} }}";
        private const string VBNET_CLASS_FORMAT = "Class TemporaryClass {0}{1}{0} End Class";

        #endregion Private Constants

        #region Methods

        public static void ConvertAndPasteCode()
        {
            if (Connect.DteApplication.ActiveDocument == null)
            {
                TraceMessage("Active document is null.");
                return;
            }

            #region Get Clipboard Text

            string sourceCode = string.Empty;

            // The document's language is the conversion target; DetectSourceCodeLanguage later
            // takes the opposite one as the clipboard's language.
            SupportedLanguage currentDocumentLanguage = SupportedLanguage.CSharp;
            switch (Connect.DteApplication.ActiveDocument.Language)
            {
                case "Basic":   // VBNet language
                    currentDocumentLanguage = SupportedLanguage.VBNet;
                    break;
                case "CSharp":  // CSharp language
                    currentDocumentLanguage = SupportedLanguage.CSharp;
                    break;
                default:        // other languages
                    ShowMessage("Target language is not supported.");
                    return;
            }

            if (!GetClipboardText(ref sourceCode))
            {
                TraceMessage("Clipboard text could not be read.");
                return;
            }

            if (string.IsNullOrEmpty(sourceCode))
            {
                TraceMessage("Clipboard is null or empty.");
                return;
            }

            #endregion Get Clipboard Text

            // Markers must be added before conversion, because they pass through the converter as
            // comments and SummerizeCode relies on them to cut away wrapper lines.
            if (!InitializeCode(ref sourceCode, currentDocumentLanguage))
            {
                TraceMessage("Initialization failed.");
                return;
            }

            if (!ConvertCode(ref sourceCode, currentDocumentLanguage))
            {
                TraceMessage("Convertion failed.");
                return;
            }

            if (!SummerizeCode(ref sourceCode, currentDocumentLanguage))
            {
                TraceMessage("Summarization failed.");
                return;
            }

            if (!InsertCode(sourceCode))
            {
                TraceMessage("Insertion failed.");
                return;
            }

            TraceMessage("CopyCode successed.");
        }

        /// <summary>
        /// Tries up to four parses in order: the raw text, then inside a method, then inside a
        /// class, then inside a method inside a class; the first that parses without errors wins.
        /// </summary>
        private static bool ConvertCode(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            if (sourceCode == null)
            {
                throw new ArgumentException("sourceCode");
            }

            SupportedLanguage sourceCodeLanguage = DetectSourceCodeLanguage(currentDocumentLanguage);

            // Each attempt restarts from the unwrapped text, because a failed GenerateCode
            // replaces its argument with the parser's error output.
            string generatedCode = sourceCode;
            if (GenerateCode(ref generatedCode, sourceCodeLanguage))
            {
                sourceCode = generatedCode;
                return true;
            }

            generatedCode = sourceCode;
            if (AddIntoMethod(ref generatedCode, currentDocumentLanguage)
                && GenerateCode(ref generatedCode, sourceCodeLanguage))
            {
                sourceCode = generatedCode;
                return true;
            }

            generatedCode = sourceCode;
            if (AddIntoClass(ref generatedCode, currentDocumentLanguage)
                && GenerateCode(ref generatedCode, sourceCodeLanguage))
            {
                sourceCode = generatedCode;
                return true;
            }

            generatedCode = sourceCode;
            if (AddIntoMethodAndClass(ref generatedCode, currentDocumentLanguage)
                && GenerateCode(ref generatedCode, sourceCodeLanguage))
            {
                sourceCode = generatedCode;
                return true;
            }

            // After all attempts fail, generatedCode holds the error output of the last (method
            // and class) attempt, and that is what the user sees.
            ShowMessage("Convertion failed.\n\n" + generatedCode);
            return false;
        }

        private static bool GenerateCode(ref string sourceCode, SupportedLanguage sourceCodeLanguage)
        {
            if (sourceCode == null)
            {
                throw new ArgumentException("sourceCode");
            }

            using (var parser = ParserFactory.CreateParser(sourceCodeLanguage, new System.IO.StringReader(sourceCode)))
            {
                // Comments are kept so the marker comments and the user's own comments can be
                // written back into the output by SpecialNodesInserter.
                parser.Lexer.SkipAllComments = false;
                parser.Parse();
                if (parser.Errors.Count == 0)
                {
                    var specialsCollection = parser.Lexer.SpecialTracker.CurrentSpecials;
                    IOutputAstVisitor outputVisitor;
                    // The output visitor is always the opposite language of the parsed input.
                    if (sourceCodeLanguage == SupportedLanguage.CSharp)
                    {
                        outputVisitor = new VBNetOutputVisitor();
                    }
                    else
                    {
                        outputVisitor = new CSharpOutputVisitor();
                    }

                    using (SpecialNodesInserter.Install(specialsCollection, outputVisitor))
                    {
                        parser.CompilationUnit.AcceptVisitor(outputVisitor, null);
                    }

                    // On success the argument is replaced by the printed code in the target
                    // language; on failure by the error text, with false returned.
                    sourceCode = outputVisitor.Text;
                    return true;
                }
                else
                {
                    sourceCode = parser.Errors.ErrorOutput;
                    return false;
                }
            }
        }

        private static bool InsertCode(string sourceCode)
        {
            if (Connect.DteApplication.ActiveDocument == null)
            {
                return false;
            }

            TextDocument document = (TextDocument)Connect.DteApplication.ActiveDocument.Object("TextDocument");  
            if (document == null)
            {
                return false;
            }

            // Two edit points start at the caret: Insert moves the anchor to the end of the new
            // text while the cache point stays at its start, so SmartFormat formats exactly the
            // inserted range.
            EditPoint anchorEditPoint = document.Selection.ActivePoint.CreateEditPoint();
            EditPoint cacheEditPoint = document.Selection.ActivePoint.CreateEditPoint();

            // An undo context is opened only when none is already open, so the insert and
            // formatting undo as one step without closing an outer context that belongs to someone
            // else.
            bool undoContextIsOpen = Connect.DteApplication.UndoContext.IsOpen;
            if (!undoContextIsOpen)
            {
                Connect.DteApplication.UndoContext.Open("CodeCopy", false);
            }

            anchorEditPoint.Insert(sourceCode);
            cacheEditPoint.SmartFormat(anchorEditPoint);

            if (!undoContextIsOpen)
            {
                Connect.DteApplication.UndoContext.Close();
            }
            return true;
        }

        /// <summary>
        /// The wrapper is written in the clipboard's language, the opposite of the document's,
        /// because it is added before parsing.
        /// </summary>
        private static bool AddIntoClass(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            switch (currentDocumentLanguage)
            {
                case SupportedLanguage.CSharp:
                    sourceCode = string.Format(VBNET_CLASS_FORMAT, Environment.NewLine, sourceCode);
                    break;
                case SupportedLanguage.VBNet:
                    sourceCode = string.Format(CSHARP_CLASS_FORMAT, Environment.NewLine, sourceCode);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private static bool AddIntoMethod(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            switch (currentDocumentLanguage)
            {
                case SupportedLanguage.CSharp:
                    sourceCode = string.Format(VBNET_METHOD_FORMAT, Environment.NewLine, sourceCode);
                    break;
                case SupportedLanguage.VBNet:
                    sourceCode = string.Format(CSHARP_METHOD_FORMAT, Environment.NewLine, sourceCode);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private static bool AddIntoMethodAndClass(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            // The method wrapper is applied first and the class wrapper around it, giving a class
            // that contains the temporary method.
            return AddIntoMethod(ref sourceCode, currentDocumentLanguage) &&
                AddIntoClass(ref sourceCode, currentDocumentLanguage);
        }

        private static bool InitializeCode(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            if (sourceCode == null)
            {
                throw new ArgumentException("sourceCode");
            }

            switch (currentDocumentLanguage)
            {
                case SupportedLanguage.CSharp:
                    // For a C# document the clipboard is VB, so the markers use VB ' comments,
                    // e.g. "'" + begin tag, newline, code, newline, "'" + end tag.
                    sourceCode = string.Format("'{0}{3}{1}{3}'{2}",
                        CODE_BEGIN_TAG, sourceCode, CODE_END_TAG, Environment.NewLine);
                    break;
                case SupportedLanguage.VBNet:
                    // For a VB document the clipboard is C#, so the markers use // comments.
                    sourceCode = string.Format("//{0}{3}{1}{3}//{2}",
                        CODE_BEGIN_TAG, sourceCode, CODE_END_TAG, Environment.NewLine);
                    break;
                default:    // other languages
                    TraceMessage("Target language is not supported.");
                    return false;
            }

            return true;
        }

        private static bool SummerizeCode(ref string sourceCode, SupportedLanguage currentDocumentLanguage)
        {
            if (sourceCode == null)
            {
                throw new ArgumentException("sourceCode");
            }

            // Splitting on each newline character with RemoveEmptyEntries also drops blank lines,
            // so the rejoined code has no empty lines.
            var lines = sourceCode.Split(Environment.NewLine.ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);

            int beginIndex = -1;
            int endIndex = -1;

            for (int i = 0; i < lines.Length; i++)
            {
                // EndsWith is used because each marker now carries the target language's comment
                // prefix and possibly indentation from a wrapper. If several begin markers come
                // before the end marker, the last one wins.
                if (lines[i].Trim().EndsWith(CODE_BEGIN_TAG))
                {
                    beginIndex = i;
                }
                else if (lines[i].Trim().EndsWith(CODE_END_TAG))
                {
                    endIndex = i;
                    break;
                }
            }

            // Missing markers mean the printed code cannot be located, which counts as failure.
            if (beginIndex < 0 || endIndex < 0)
            {
                return false;
            }
            // Takes the lines strictly between the markers; for example, with the begin marker at
            // index 2 and the end marker at 5, the two lines at indexes 3 and 4 are kept.
            sourceCode = string.Join(Environment.NewLine, lines, beginIndex + 1, endIndex - beginIndex - 1);
            return true;
        }

        /// <summary>
        /// Only two languages are handled, so the source language is whichever one the document is
        /// not.
        /// </summary>
        private static SupportedLanguage DetectSourceCodeLanguage(SupportedLanguage currentDocumentLanguage)
        {
            return (currentDocumentLanguage == SupportedLanguage.VBNet) ?
                SupportedLanguage.CSharp : SupportedLanguage.VBNet;
        }

        private static bool GeneratedCodeIsValid(string generatedCode)
        {
            return !(generatedCode.StartsWith("-- line")); 
        }

        private static bool GetClipboardText(ref string text)
        {
            // Only plain text is read; other clipboard formats lead to a false result.
            IDataObject dataObject = Clipboard.GetDataObject();
            if (dataObject.GetDataPresent(DataFormats.Text))
            {
                text = Convert.ToString(dataObject.GetData(DataFormats.Text));
                return true;
            }
            return false;
        }

        private static void TraceMessage(string message)
        {
            if (message == null)
            {
                throw new ArgumentException("message");
            }

            // Pipeline failures go to trace output, not to the user, except the messages sent
            // through ShowMessage.
            Trace.WriteLine(string.Format("CopyCode: {0}", message));
        }

        private static void ShowMessage(string message)
        {
            if (message == null)
            {
                throw new ArgumentException("message");
            }

            // Used where the user needs to see why nothing was pasted, such as an unsupported
            // language or a failed conversion.
            MessageBox.Show(string.Format("CopyCode: {0}", message));
        }

        #endregion Methods
    }

    #endregion ConvertionHelper
}
