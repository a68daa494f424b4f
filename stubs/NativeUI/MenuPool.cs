// Stand-in for the NativeUI menu library: the menu pool, which reads the menu keys and controls
// each frame, moves the selection, fires the menu events and logs the open menu when it changes.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;

namespace NativeUI
{
	public class MenuPool
	{
		readonly List<UIMenu> _menus = new List<UIMenu>();
		bool _formatDescriptions;

		public bool FormatDescriptions
		{
			get => _formatDescriptions;
			set { _formatDescriptions = value; foreach (var m in _menus) m.FormatDescriptions = value; }
		}

		public void Add(UIMenu menu)
		{
			if (!_menus.Contains(menu)) _menus.Add(menu);
		}

		public UIMenu AddSubMenu(UIMenu menu, string text) => AddSubMenu(menu, text, new Point(0, 0));

		public UIMenu AddSubMenu(UIMenu menu, string text, Point offset)
		{
			var item = new UIMenuItem(text);
			menu.AddItem(item);
			var submenu = new UIMenu(menu.Title, text, offset);
			Add(submenu);
			menu.BindMenuToItem(submenu, item);
			return submenu;
		}

		public bool IsAnyMenuOpen()
		{
			foreach (var m in _menus) if (m.Visible) return true;
			return false;
		}

		public void CloseAllMenus()
		{
			foreach (var m in _menus) m.Visible = false;
		}

		public void ProcessMenus()
		{
			Input.Update();
			foreach (var menu in _menus.ToArray())
			{
				// A menu reads input from the frame after it opened, and one press moves one menu.
				if (!menu.Visible || menu.OpenedFrame == Game.FrameCount || Input.Consumed) continue;
				if (Input.Up) { Input.Consumed = true; menu.GoUpDown(-1); }
				else if (Input.Down) { Input.Consumed = true; menu.GoUpDown(1); }
				else if (Input.Left) { Input.Consumed = true; menu.GoLeftRight(-1); }
				else if (Input.Right) { Input.Consumed = true; menu.GoLeftRight(1); }
				else if (Input.Accept) { Input.Consumed = true; menu.Select(); }
				else if (Input.Back) { Input.Consumed = true; menu.GoBack(); }
			}
			foreach (var menu in _menus)
			{
				if (menu.Visible)
				{
					var lines = menu.Render();
					string all = string.Join("\n", lines);
					if (all == menu.LastRender) continue;
					menu.LastRender = all;
					foreach (var line in lines) StubHost.Log(line);
				}
				else if (menu.LastRender != null)
				{
					menu.LastRender = null;
					StubHost.Log("[menu] " + menu.Header + " closed");
				}
			}
		}

		// Menu input, read once per frame and shared by every pool (keys by edge, controls as just pressed).
		static class Input
		{
			static int _frame = -1;
			static readonly Dictionary<Keys, bool> _wasDown = new Dictionary<Keys, bool>();
			public static bool Up, Down, Left, Right, Accept, Back, Consumed;

			public static void Update()
			{
				if (_frame == Game.FrameCount) return;
				_frame = Game.FrameCount;
				Consumed = false;
				Up = Key(Keys.Up) | Ctl(GTA.Control.FrontendUp) | Ctl(GTA.Control.PhoneUp);
				Down = Key(Keys.Down) | Ctl(GTA.Control.FrontendDown) | Ctl(GTA.Control.PhoneDown);
				Left = Key(Keys.Left) | Ctl(GTA.Control.FrontendLeft) | Ctl(GTA.Control.PhoneLeft);
				Right = Key(Keys.Right) | Ctl(GTA.Control.FrontendRight) | Ctl(GTA.Control.PhoneRight);
				Accept = Key(Keys.Enter) | Ctl(GTA.Control.FrontendAccept) | Ctl(GTA.Control.PhoneSelect);
				Back = Key(Keys.Back) | Key(Keys.Escape) | Ctl(GTA.Control.FrontendCancel) | Ctl(GTA.Control.PhoneCancel);
			}

			static bool Key(Keys k)
			{
				bool down = StubHost.IsKeyDown(k);
				_wasDown.TryGetValue(k, out bool was);
				_wasDown[k] = down;
				return down && !was;
			}

			static bool Ctl(GTA.Control c) => StubHost.IsControlJustPressed(c);
		}
	}
}
