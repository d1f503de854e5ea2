// Part of the Visual Studio .NET 2003 stand-in (not the real IDE): the add-in interface, the shim
// control that hosts a .NET user control in a tool window, and the web browser's interface; only the
// members the add-in calls.
using System;
using System.Net;
using System.Runtime.Remoting;
using System.Windows.Forms;
using VisualStudio;

namespace Extensibility
{
	public enum ext_ConnectMode { ext_cm_Startup = 1 }

	public enum ext_DisconnectMode { ext_dm_HostShutdown = 0 }

	public interface IDTExtensibility2
	{
		void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
		void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
	}
}

namespace VSUserControlHostLib
{
	public interface IVSUserControlHostCtl
	{
		void HostUserControl(string Assembly, string Class);
		object GetObjectHandle();
	}

	/// <summary>The tool window's content: creates the named user control and fills itself with it.</summary>
	public class VSUserControlHostCtl : Panel, IVSUserControlHostCtl
	{
		private ObjectHandle handle;

		public void HostUserControl(string Assembly, string Class)
		{
			Host.Run(() =>
			{
				handle = Activator.CreateInstanceFrom(Assembly, Class);
				Control control = (Control) handle.Unwrap();
				control.Dock = DockStyle.Fill;
				Controls.Add(control);
			});
		}

		public object GetObjectHandle() { return handle; }
	}
}

namespace SHDocVw
{
	public interface WebBrowser
	{
		void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
	}

	/// <summary>The IDE's web browser window: shows the address and the text of the page there
	/// (the stand-in renders no HTML).</summary>
	public class WebBrowserView : Panel, WebBrowser
	{
		public readonly TextBox Address = new TextBox { Name = "Address", Dock = DockStyle.Top, ReadOnly = true };
		public readonly TextBox Page = new TextBox { Name = "Page", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

		public WebBrowserView()
		{
			Controls.Add(Page);
			Controls.Add(Address);
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			Host.Run(() => { Address.Text = URL; Page.Text = "Loading..."; });
			System.Threading.ThreadPool.QueueUserWorkItem(delegate
			{
				string page;
				try { page = new WebClient().DownloadString(URL); }
				catch (WebException e) { page = e.Message; }
				Host.Run(() => Page.Text = page);
			});
		}
	}
}
