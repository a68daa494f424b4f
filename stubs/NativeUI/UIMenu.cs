// Stand-in for the NativeUI menu library: a menu (title, subtitle, items, selection, bound submenus).
// It draws nothing; MenuPool.ProcessMenus writes the open menu to the host log.
using System.Collections.Generic;
using System.Drawing;

namespace NativeUI
{
	public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);
	public delegate void MenuOpenEvent(UIMenu sender);
	public delegate void IndexChangedEvent(UIMenu sender, int newIndex);

	public class UIMenu
	{
		bool _visible;
		int _selection;

		internal string Title, Subtitle;
		internal UIMenu ParentMenu;
		internal readonly Dictionary<UIMenuItem, UIMenu> Children = new Dictionary<UIMenuItem, UIMenu>();
		internal int OpenedFrame = -1;
		internal string LastRender;

		public UIMenu(string title, string subtitle) : this(title, subtitle, new Point(0, 0)) { }

		/// <summary>
		/// The offset is ignored here; in NativeUI it moves where the menu is drawn on screen.
		/// </summary>
		public UIMenu(string title, string subtitle, Point offset)
		{
			Title = title;
			Subtitle = subtitle;
		}

		public List<UIMenuItem> MenuItems = new List<UIMenuItem>();

		public bool FormatDescriptions { get; set; }

		public event ItemSelectEvent OnItemSelect;
		public event MenuOpenEvent OnMenuOpen;
		public event IndexChangedEvent OnIndexChange;

		public bool Visible
		{
			get => _visible;
			set
			{
				bool opening = value && !_visible;
				_visible = value;
				if (opening)
				{
					OpenedFrame = GTA.Game.FrameCount;
					OnMenuOpen?.Invoke(this);
				}
			}
		}

		public int CurrentSelection
		{
			get => MenuItems.Count == 0 ? 0 : _selection % MenuItems.Count;
			set => _selection = MenuItems.Count == 0 ? 0 : ((value % MenuItems.Count) + MenuItems.Count) % MenuItems.Count;
		}

		public void AddItem(UIMenuItem item)
		{
			MenuItems.Add(item);
		}

		public void Clear()
		{
			MenuItems.Clear();
		}

		public void RefreshIndex()
		{
			_selection = 0;
		}

		public void BindMenuToItem(UIMenu menuToBind, UIMenuItem itemToBindTo)
		{
			menuToBind.ParentMenu = this;
			Children[itemToBindTo] = menuToBind;
		}

		// Banner images are not drawn by the stand-in.
		public void SetBannerType(string pathToCustomSprite) { }

		internal void GoUpDown(int by)
		{
			if (MenuItems.Count == 0) return;
			CurrentSelection = CurrentSelection + by;
			OnIndexChange?.Invoke(this, CurrentSelection);
		}

		internal void GoLeftRight(int by)
		{
			if (MenuItems.Count == 0) return;
			if (MenuItems[CurrentSelection] is UIMenuListItem list && list.Enabled) list.Step(by);
		}

		internal void Select()
		{
			if (MenuItems.Count == 0) return;
			int index = CurrentSelection;
			UIMenuItem item = MenuItems[index];
			if (!item.Enabled) return;
			if (item is UIMenuCheckboxItem check)
			{
				check.Toggle();
				return;
			}
			// Enter on a list item raises nothing here; NativeUI raises its list-select events for
			// it instead of OnItemSelect.
			if (item is UIMenuListItem) return;
			OnItemSelect?.Invoke(this, item, index);
			if (Children.TryGetValue(item, out UIMenu child))
			{
				Visible = false;
				child.Visible = true;
			}
		}

		internal void GoBack()
		{
			Visible = false;
			if (ParentMenu != null) ParentMenu.Visible = true;
		}

		internal string Header => Title + (string.IsNullOrEmpty(Subtitle) ? "" : " - " + Subtitle);

		internal List<string> Render()
		{
			var lines = new List<string> { "[menu] " + Header };
			int sel = CurrentSelection;
			for (int i = 0; i < MenuItems.Count; i++)
				lines.Add((i == sel ? "  > " : "    ") + MenuItems[i].Render());
			if (MenuItems.Count > 0 && !string.IsNullOrEmpty(MenuItems[sel].Description))
				lines.Add("    -- " + MenuItems[sel].Description);
			return lines;
		}
	}
}
