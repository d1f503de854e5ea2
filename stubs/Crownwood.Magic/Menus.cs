// Replacement for the Magic Library's popup menu (Crownwood.Magic), which no registry serves: only
// the members the Job Explorer calls, shown through Windows Forms' context menu.
using System;
using System.Drawing;
using System.Windows.Forms;
using Crownwood.Magic.Collections;

namespace Crownwood.Magic.Collections
{
	public class MenuCommandCollection : System.Collections.Generic.List<Crownwood.Magic.Menus.MenuCommand>
	{
	}
}

namespace Crownwood.Magic.Menus
{
	public class MenuCommand
	{
		public string Text;
		public string Description;
		public bool Visible = true;
		public int ImageIndex = -1;
		public ImageList ImageList;
		public event EventHandler Click;

		public void OnClick(EventArgs e)
		{
			if (Click != null) Click(this, e);
		}
	}

	public class PopupMenu
	{
		public readonly MenuCommandCollection MenuCommands = new MenuCommandCollection();
		private ContextMenuStrip shown;

		/// <summary>Shows the visible commands at a point on the screen; choosing one raises its Click.</summary>
		public void TrackPopup(Point screenPos)
		{
			if (shown != null) shown.Dispose();
			shown = new ContextMenuStrip();
			foreach (MenuCommand command in MenuCommands)
			{
				if (!command.Visible) continue;
				MenuCommand chosen = command;
				ToolStripMenuItem item = new ToolStripMenuItem(command.Text, null, delegate { chosen.OnClick(EventArgs.Empty); });
				item.ToolTipText = command.Description;
				if (command.ImageList != null && command.ImageIndex >= 0 && command.ImageIndex < command.ImageList.Images.Count)
					item.Image = command.ImageList.Images[command.ImageIndex];
				shown.Items.Add(item);
			}
			shown.Show(screenPos);
		}
	}
}
