/*
 * Bridges Visual Studio to the code conversion. When loaded for UI setup, it registers one named
 * command on the host's command list. When asked, it reports that command as supported and
 * enabled. On the command's default execution it hands the work to
 * ConvertionHelper.ConvertAndPasteCode. The host object goes into a public static field on every
 * connection, and the remaining lifecycle callbacks do nothing.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace CodeCopyAddin
{
    #region Connect

    /// <summary>
    /// The add-in that Visual Studio creates: registers the CodeCopy command and runs it.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        #region Private Constants

        private const string COMMAND_NAME = "CodeCopy";
        /// <summary>
        /// The host addresses an add-in's command by the add-in's class name plus the short name,
        /// so QueryStatus and Exec compare against this full form.
        /// </summary>
        private const string COMMAND_FULL_NAME = "CodeCopyAddin.Connect." + COMMAND_NAME;

        #endregion Private Constants

        public static DTE2 DteApplication;

        #region Methods

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Stored for every connection mode, not only during setup.
            DteApplication = (DTE2)application;
            // Only the UI setup pass registers the command, so it is added once rather than on
            // every load.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGuids = new object[0];
                ((Commands2)DteApplication.Commands).AddNamedCommand2((AddIn)addInInst, COMMAND_NAME, "Code Copy",
                    "Paste converted code", true, 59, ref contextGuids);
            }
        }

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            if (commandName == COMMAND_FULL_NAME)
            {
                // For any other command name, status stays as the host passed it in.
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object variantIn, ref object variantOut, ref bool handled)
        {
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault && commandName == COMMAND_FULL_NAME)
            {
                ConvertionHelper.ConvertAndPasteCode();
                handled = true;
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        #endregion Methods
    }

    #endregion Connect
}
