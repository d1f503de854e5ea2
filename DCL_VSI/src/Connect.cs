using System;
using Extensibility;
using EnvDTE;

namespace DCL_VSI
{
	/// <summary>
	/// The add-in's start, loaded by the IDE under the ProgID "DCL_VSI.Connect". Commands are named
	/// "DCL_VSI.Connect." plus the DCL_VSI method they run, then '0' and the index the method gets,
	/// e.g. "sendTo03" runs sendTo(3); a name without an index passes -1.
	/// </summary>
	public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private const string commandPrefix = "DCL_VSI.Connect.";
		private DCL_VSI dclvsi;

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			dclvsi = new DCL_VSI((AddIn) addInInst, (DTE) application);
			dclvsi.startup();
			dclvsi.refreshMenuAndJobExplorer(-1);
		}

		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			dclvsi.deleteBaseCommands();
			dclvsi.deleteSendToCommands();
			dclvsi.deleteCameraViewCommands();
			dclvsi.deleteToolBarItems();
		}

		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			if (commandName.StartsWith(commandPrefix))
				status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}

		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			handled = false;
			if (!commandName.StartsWith(commandPrefix)) return;
			string name = commandName.Substring(commandPrefix.Length);
			int separator = name.IndexOf('0');
			string method = separator < 0 ? name : name.Substring(0, separator);
			int index = separator < 0 ? -1 : Int32.Parse(name.Substring(separator + 1));
			typeof(DCL_VSI).GetMethod(method).Invoke(dclvsi, new object[] {index});
			handled = true;
		}
	}
}
