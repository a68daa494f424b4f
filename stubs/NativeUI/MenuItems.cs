// Stand-in for the NativeUI menu library: menu items (plain, checkbox, list).
using System.Collections.Generic;

namespace NativeUI
{
	public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool Checked);
	public delegate void ItemListEvent(UIMenuListItem sender, int newIndex);

	public class UIMenuItem
	{
		public enum BadgeStyle
		{
			None,
			Alert,
			Star,
		}

		public UIMenuItem(string text) : this(text, "") { }

		public UIMenuItem(string text, string description)
		{
			Text = text;
			Description = description;
			Enabled = true;
		}

		public string Text { get; set; }
		public string Description { get; set; }
		public bool Enabled { get; set; }

		internal string RightLabel;
		internal BadgeStyle LeftBadge, RightBadge;

		public void SetRightLabel(string text) { RightLabel = text; }
		public void SetLeftBadge(BadgeStyle badge) { LeftBadge = badge; }
		public void SetRightBadge(BadgeStyle badge) { RightBadge = badge; }

		// How the item reads in the logged menu.
		internal virtual string Render()
		{
			string s = Badge(LeftBadge) + Text + Badge(RightBadge);
			if (!string.IsNullOrEmpty(RightLabel)) s += "  [" + RightLabel + "]";
			if (!Enabled) s += "  (disabled)";
			return s;
		}

		static string Badge(BadgeStyle b) => b == BadgeStyle.Alert ? " (!) " : b == BadgeStyle.Star ? " (*) " : "";
	}

	public class UIMenuCheckboxItem : UIMenuItem
	{
		public UIMenuCheckboxItem(string text, bool check) : this(text, check, "") { }

		public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description)
		{
			Checked = check;
		}

		public bool Checked { get; set; }

		public event ItemCheckboxEvent CheckboxEvent;

		internal void Toggle()
		{
			Checked = !Checked;
			CheckboxEvent?.Invoke(this, Checked);
		}

		internal override string Render() => (Checked ? "[x] " : "[ ] ") + base.Render();
	}

	public class UIMenuListItem : UIMenuItem
	{
		readonly List<object> _items;
		int _index;

		public UIMenuListItem(string text, List<object> items, int index) : this(text, items, index, "") { }

		public UIMenuListItem(string text, List<object> items, int index, string description) : base(text, description)
		{
			_items = items ?? new List<object>();
			Index = index;
		}

		/// <summary>
		/// An empty list reads and stores index 0 here, where NativeUI's modulo by the item count
		/// would throw; otherwise both wrap, e.g. with 3 items setting -1 reads back as 2.
		/// </summary>
		public int Index
		{
			get => _items.Count == 0 ? 0 : _index % _items.Count;
			set => _index = _items.Count == 0 ? 0 : ((value % _items.Count) + _items.Count) % _items.Count;
		}

		public event ItemListEvent OnListChanged;

		internal void Step(int by)
		{
			if (_items.Count == 0) return;
			Index = Index + by;
			OnListChanged?.Invoke(this, Index);
		}

		internal override string Render() => base.Render() + "  < " + (_items.Count == 0 ? "" : _items[Index]?.ToString()) + " >";
	}
}
