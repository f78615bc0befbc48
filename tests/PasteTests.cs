using System;
using VisualStudio;
using Xunit;

namespace CodeCopyAddin.Tests
{
    /// <summary>
    /// Runs the add-in's command in the Visual Studio stand-in; one class, as the cases share the clipboard.
    /// </summary>
    public class PasteTests
    {
        [Theory]
        [InlineData("CSharp", "Dim n As Integer = 0\n' count\nIf n > 1 Then\n    Report(\"many\")\nElse\n    n = n + 1\nEnd If",
            "    int n = 0;\n    // count\n    if (n > 1)\n    {\n        Report(\"many\");\n    }\n    else\n    {\n        n = n + 1;\n    }")]
        [InlineData("Basic", "public int Twice(int value)\n{\n    return value * 2;\n}",
            "    Public Function Twice(value As Integer) As Integer\n        Return value * 2\n    End Function")]
        [InlineData("CSharp", "Public Class Point\n    Private x As Integer\nEnd Class", "public class Point\n{\n    private int x;\n}")]
        [InlineData("CSharp", "", "")]
        public void PastesClipboardCodeInDocumentLanguageInOneUndoStep(string language, string code, string pasted)
        {
            var ide = Ide.Run(language, code);
            Assert.Equal(pasted, ide.Text.ToString().Replace(Environment.NewLine, "\n"));
            // An empty clipboard produces no text and no undo step.
            Assert.Equal(pasted == "" ? 0 : 1, ide.UndoSteps);
            Assert.False(ide.UndoContextIsOpen);
        }
    }
}
