// Part of the Visual Studio .NET 2003 stand-in (not the real IDE): Office's CommandBars, only the
// members the add-in calls, drawn as the stand-in's real menu bar, menus and toolbars.
using System;
using System.Windows.Forms;
using VisualStudio;

namespace Microsoft.Office.Core
{
	/// <summary>
	/// Imitates the Office command bar classes on top of WinForms ToolStrips. Each control wraps
	/// one ToolStripItem whose Tag points back to it, and changes go through Host.Run.
	/// </summary>
	public enum MsoControlType { msoControlButton = 1, msoControlDropdown = 3, msoControlPopup = 10 }

	public enum MsoBarPosition { msoBarTop = 1 }

	public enum MsoButtonStyle { msoButtonCaption = 2 }

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

	public class CommandBars
	{
		private readonly IdeForm ide;

		internal CommandBars(IdeForm ide) { this.ide = ide; }

		/// <summary>The bar of that name; an absent one throws, as in the IDE.</summary>
		public CommandBar this[object index]
		{
			get
			{
				return Host.Run(() =>
				{
					if ((string) index == "MenuBar") return new CommandBar(ide.MenuBar, ide.MenuBar.Items);
					foreach (ToolStrip bar in ide.Bars)
						if (bar.Name == (string) index) return new CommandBar(bar, bar.Items);
					throw new ArgumentException("No command bar named " + index);
				});
			}
		}
	}

	public class CommandBar
	{
		internal readonly ToolStrip Strip;
		internal readonly ToolStripItemCollection Items;

		internal CommandBar(ToolStrip strip, ToolStripItemCollection items)
		{
			Strip = strip;
			Items = items;
		}

		public CommandBarControls Controls { get { return new CommandBarControls(this); } }

		/// <summary>
		/// Position is only stored in this stub, whereas Office docks the bar where it says.
		/// </summary>
		public MsoBarPosition Position { get; set; }

		/// <summary>A disabled toolbar is not shown.</summary>
		public bool Enabled
		{
			get { return Strip.Visible; }
			set { Host.Run(() => Strip.Visible = value); }
		}
	}

	public class CommandBarControls
	{
		private readonly CommandBar bar;

		internal CommandBarControls(CommandBar bar) { this.bar = bar; }

		/// <summary>
		/// Id, Parameter and Temporary are ignored in this stub. Office adds a built-in control for
		/// a nonzero Id and removes a Temporary one when the application closes.
		/// </summary>
		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			return Host.Run(() =>
			{
				bool menu = bar.Strip is MenuStrip || bar.Strip is ToolStripDropDown;
				CommandBarControl control;
				switch ((MsoControlType) Type)
				{
					case MsoControlType.msoControlPopup:
						control = new CommandBarPopup(new ToolStripMenuItem());
						break;
					case MsoControlType.msoControlDropdown:
						control = new CommandBarComboBox(new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
						break;
					default:
						control = new CommandBarButton(menu ? (ToolStripItem) new ToolStripMenuItem() : new ToolStripButton());
						break;
				}
				control.Insert(bar.Items, Before is int ? (int) Before : bar.Items.Count + 1);
				return control;
			});
		}

		/// <summary>A control by its caption.</summary>
		public CommandBarControl this[object index]
		{
			get
			{
				foreach (ToolStripItem item in bar.Items)
				{
					CommandBarControl control = item.Tag as CommandBarControl;
					if (control != null && control.Caption == (string) index) return control;
				}
				throw new ArgumentException("No control " + index);
			}
		}
	}

	public class CommandBarControl
	{
		internal readonly ToolStripItem Item;
		private ToolStripSeparator separator;

		internal CommandBarControl(ToolStripItem item)
		{
			Item = item;
			item.Tag = this;
		}

		internal void Insert(ToolStripItemCollection items, int before)
		{
			items.Insert(Math.Min(Math.Max(before, 1), items.Count + 1) - 1, Item);
		}

		public string Caption
		{
			get { return Item.Text; }
			set { Host.Run(() => Item.Text = value); }
		}

		public bool Visible
		{
			get { return Item.Available; }
			set { Host.Run(() => Item.Available = value); }
		}

		/// <summary>Puts a separator line before the control.</summary>
		public bool BeginGroup
		{
			get { return separator != null; }
			set
			{
				Host.Run(() =>
				{
					ToolStrip owner = Item.Owner;
					if (value && separator == null && owner != null)
					{
						separator = new ToolStripSeparator();
						owner.Items.Insert(owner.Items.IndexOf(Item), separator);
					}
				});
			}
		}

		public void Delete(object Temporary)
		{
			Host.Run(() =>
			{
				foreach (ToolStripItem item in new ToolStripItem[] {separator, Item})
					if (item != null && item.Owner != null) item.Owner.Items.Remove(item);
			});
		}
	}

	public class CommandBarPopup : CommandBarControl
	{
		internal CommandBarPopup(ToolStripMenuItem item) : base(item) {}

		public CommandBar CommandBar
		{
			get
			{
				ToolStripMenuItem item = (ToolStripMenuItem) Item;
				return Host.Run(() => new CommandBar(item.DropDown, item.DropDownItems));
			}
		}
	}

	public class CommandBarButton : CommandBarControl
	{
		public event _CommandBarButtonEvents_ClickEventHandler Click;

		internal CommandBarButton(ToolStripItem item) : base(item)
		{
			item.Click += delegate
			{
				bool cancelDefault = false;
				if (Click != null) Click(this, ref cancelDefault);
			};
		}

		/// <summary>
		/// Style is only stored here, whereas in Office it decides whether the caption, the icon or
		/// both show.
		/// </summary>
		public MsoButtonStyle Style { get; set; }
	}

	public class CommandBarComboBox : CommandBarControl
	{
		internal CommandBarComboBox(ToolStripComboBox item) : base(item) {}

		private ComboBox Box { get { return ((ToolStripComboBox) Item).ComboBox; } }

		/// <summary>
		/// Index is ignored in this stub, so every entry is appended. Office inserts at that
		/// 1-based position.
		/// </summary>
		public void AddItem(string Text, object Index)
		{
			Host.Run(() => Box.Items.Add(Text));
		}

		/// <summary>1-based position of the selected entry; 0 when none is.</summary>
		public int ListIndex
		{
			get { return Host.Run(() => Box.SelectedIndex + 1); }
			set { Host.Run(() => Box.SelectedIndex = value - 1); }
		}
	}
}
