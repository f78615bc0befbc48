// Stand-in for Visual Studio, the add-in's host, which can't run here: it loads the add-in that
// CodeCopyAddin.AddIn names and runs its command on one document held in memory.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
    /// <summary>
    /// One document, the caret at its end; its proxy stands for each DTE object the add-in calls.
    /// </summary>
    public class Ide : RealProxy, IRemotingTypeInfo
    {
        public string Language;
        public readonly StringBuilder Text = new StringBuilder();
        public bool UndoContextIsOpen;
        public int UndoSteps;
        private string progId;
        private string commandName;

        private Ide() : base(typeof(DTE2))
        {
        }

        public string TypeName { get; set; }

        [STAThread]
        public static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener(true));
            Console.Write(Run(args[0], File.ReadAllText(args[1])).Text);
        }

        public static Ide Run(string language, string clipboardText)
        {
            Clipboard.SetDataObject(new DataObject(DataFormats.Text, clipboardText), true);
            var ide = new Ide { Language = language };
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var addInFile = new XmlDocument();
            addInFile.Load(Path.Combine(folder, "CodeCopyAddin.AddIn"));
            ide.progId = addInFile.GetElementsByTagName("FullClassName")[0].InnerText;
            object addIn = Assembly.LoadFrom(Path.Combine(folder, addInFile.GetElementsByTagName("Assembly")[0].InnerText)).CreateInstance(ide.progId);

            Array custom = new object[0];
            object host = ide.GetTransparentProxy();
            ((IDTExtensibility2)addIn).OnConnection(host, ext_ConnectMode.ext_cm_UISetup, host, ref custom);
            var status = vsCommandStatus.vsCommandStatusUnsupported;
            object variant = null;
            bool handled = false;
            var target = (IDTCommandTarget)addIn;
            target.QueryStatus(ide.commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref variant);
            if (status.HasFlag(vsCommandStatus.vsCommandStatusEnabled))
            {
                target.Exec(ide.commandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variant, ref variant, ref handled);
            }
            return ide;
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            // Calls this switch doesn't handle give back this proxy when they return an interface
            // or are named Object, and null otherwise, where Visual Studio returns real objects
            // and values.
            object result = ((MethodInfo)call.MethodBase).ReturnType.IsInterface || call.MethodName == "Object" ? GetTransparentProxy() : null;
            switch (call.MethodName)
            {
                case "get_Language":
                    result = Language;
                    break;
                case "Insert":
                    // The insert options argument is ignored and the text always goes at the end,
                    // where Visual Studio's TextSelection.Insert places it at the selection.
                    Text.Append(call.Args[0]);
                    break;
                case "get_IsOpen":
                    result = UndoContextIsOpen;
                    break;
                case "Open":
                    UndoContextIsOpen = true;
                    break;
                case "Close":
                    UndoContextIsOpen = false;
                    UndoSteps++;
                    break;
                case "AddNamedCommand2":
                    commandName = progId + "." + call.Args[1];
                    break;
            }
            // SmartFormat and the rest leave the document as it is.
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
