/*
 * Runs a Shift+F1 menu that lists up to twelve recently killed victims and turns a chosen one plus
 * a chosen disrespect level into a filled-in tweet posted to the player's feed. OnTick drives
 * everything: it keeps the menu pool processed, detects the key press and calls ToggleOpen, which
 * rebuilds the root menu from fresh dossier data on every open. Each victim gets its own submenu,
 * whose select handler picks a template array, fills placeholders via Compose, posts the text,
 * notifies, logs and closes the root menu.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using NativeUI;

namespace RaldaLia {
    /// <summary>
    /// Diss-the-dead menu. Lists the victims you recently dropped
    /// (via OtbVictimBackstory.RecentDossiers) and posts a tweet about the chosen one
    /// at one of four levels of disrespect.
    ///
    /// Hotkey: Shift + F1.
    /// </summary>
    internal static class OtbDissDead {
        public static bool Enabled = true;
        /// <summary>
        /// Holds whether both keys were down on the previous tick, so a held chord toggles the menu
        /// once rather than every frame.
        /// </summary>
        private static bool _hotkeyHeldLastFrame = false;
        /// <summary>
        /// Created lazily on the first OnTick; BuildRoot adds menus to it, so it must exist before
        /// ToggleOpen runs, which holds because OnTick creates it first.
        /// </summary>
        private static MenuPool _pool;
        /// <summary>
        /// Replaced with a new menu on each open, so the victim list reflects the dossiers at that
        /// moment.
        /// </summary>
        private static UIMenu   _root;
        private static readonly Random rng = new Random();

        // Light-touch disses (no clear lead, deniable) — used for casual / dark-humor disses.
        private static readonly string[] CASUAL_TPL = new string[] {
            "{{NICK}} was overrated. shocker he ain't here no more",
            "{{NICK}} folded faster than a card table at the trap",
            "the way {{NICK}} talked you'd think he was gon outlive somebody",
            "{{NICK}} (rip) had more followers than friends. timeline mournin a mid one",
            "yall acting like {{NICK}} was a real one. he wasn't",
            "{{NICK}} was loud online and quiet on the block. on bro",
            "they sayin {{NICK}} was OG. nah. he was OD washed",
            "{{NICK}} grandma probably crying harder than the streets. cause the streets ain't crying"
        };

        // Hard-hint disses (mentions set / zone / scene but not the killer directly)
        private static readonly string[] HINT_TPL = new string[] {
            "spotted {{NICK}} at {{ZONE}}. he ain't spot me back",
            "{{NICK}} thought {{ZONE}} was safe. {{ZONE}} ain't safe",
            "wherever {{NICK}} at now, he know who put him there",
            "{{NICK}} was checking the block at the wrong time. timing everything",
            "{{NICK}} ({{SET}}) ran his mouth. mouth got him met",
            "you don't make it past last week if u talk like {{NICK}} did",
            "shouts to whoever caught {{NICK}}. real work. real quiet",
            "{{NICK}} was on borrowed time the whole month. clock ran out"
        };

        // Direct-brag-by-allusion disses (linkable)
        private static readonly string[] BRAG_TPL = new string[] {
            "yall hear what happened to {{NICK}}? somebody real lit him up. anyway",
            "{{NICK}} ain't make it past last week. funny how blocks work",
            "{{NICK}} (rip) said he was gon get me. plot twist",
            "wherever {{NICK}} laying now, it's cause of me. soft",
            "{{NICK}} was the type to brag online. that's why he down",
            "every {{GANG}} I see I see {{NICK}} face. tells you everything",
            "{{NICK}} mama crying. wasn't me. cant be me. but it was",
            "{{NICK}} thought {{SET}} was untouchable. ain't no untouchable"
        };

        // Full confession / taunt (immediate, public-facing)
        private static readonly string[] CONFESSION_TPL = new string[] {
            "i smoked {{NICK}}. he was ass anyway",
            "i bodied {{NICK}} at {{ZONE}}. he sleep now. who next",
            "yeah i hit {{NICK}}. weak ass {{GANG}} energy. drop more",
            "i'm the one that got {{NICK}}. yall mad? bag it up",
            "{{NICK}} dropped easy. i smoked him cause he was in my way",
            "i killed {{NICK}}. {{SET}} can't do shit about it. log off",
            "i popped {{NICK}}. clip on me. who tryna be next",
            "yes i did {{NICK}}. {{AGE}} years too late. weak set"
        };

        /// <summary>
        /// Ticks while disabled do no work at all, so menus are neither processed nor openable.
        /// </summary>
        public static void OnTick() {
            if (!Enabled) return;
            try {
                if (_pool == null) _pool = new MenuPool();
                // Menus are processed before the key check so an open menu keeps drawing and
                // reading input even on the tick the hotkey fires.
                try { _pool.ProcessMenus(); } catch { }
                bool ctrl = Game.IsKeyPressed(Keys.ShiftKey);
                bool f1   = Game.IsKeyPressed(Keys.F1);
                // Despite the variable name, the chord is Shift plus F1.
                bool held = ctrl && f1;
                // Fires only on the rising edge: held now and not held last tick.
                if (held && !_hotkeyHeldLastFrame) ToggleOpen();
                _hotkeyHeldLastFrame = held;
            } catch {}
        }

        private static void ToggleOpen() {
            try {
                // A visible menu is just hidden; its items are not rebuilt until the next open.
                if (_root != null && _root.Visible) { _root.Visible = false; return; }
                BuildRoot();
                if (_root != null) _root.Visible = true;
            } catch (Exception ex) { try { OtbCrashTrail.Log("DissDead.toggle.ex", ex.Message); } catch { } }
        }

        private static void BuildRoot() {
            try {
                _root = new UIMenu("Diss the Dead", "PICK A VICTIM", LSL.RightMenuOffset());
                _pool.Add(_root);

                // A null result is treated as an empty list, so the placeholder item below covers
                // both cases.
                var recent = OtbVictimBackstory.RecentDossiers(12) ?? new List<OtbVictimBackstory.Dossier>();
                // With no dossiers the menu shows one explanatory item and no submenus.
                if (recent.Count == 0) {
                    _root.AddItem(new UIMenuItem("No bodies on you yet.", "Drop somebody first. Their dossier shows up here."));
                    _root.RefreshIndex();
                    return;
                }
                foreach (var d in recent) {
                    // Null entries are skipped, so the menu can hold fewer rows than the list
                    // count.
                    if (d == null) continue;
                    string setBit = string.IsNullOrEmpty(d.SetTag) ? "" : " · " + d.SetTag;
                    string zoneBit = string.IsNullOrEmpty(d.Origin) ? "" : " · " + d.Origin;
                    // Empty set tag or origin drops that segment; for example nickname Dre, age
                    // 19, no set tag, origin Davis gives "Dre (19) · Davis".
                    string label = d.Nickname + " (" + d.Age + ")" + setBit + zoneBit;
                    string desc  = string.IsNullOrEmpty(d.PublicPersona)
                        ? "Pick how disrespectful you wanna be."
                        : "Was a " + d.PublicPersona + ". Pick how disrespectful you wanna be.";
                    var entry = new UIMenuItem(label, desc);
                    // Legend gets a star badge, Popular and LocalFigure get text labels, and any
                    // other tier gets no right-side marker.
                    if (d.NotorietyTier == OtbVictimBackstory.Notoriety.Legend)        entry.SetRightBadge(UIMenuItem.BadgeStyle.Star);
                    else if (d.NotorietyTier == OtbVictimBackstory.Notoriety.Popular)  entry.SetRightLabel("POPULAR");
                    else if (d.NotorietyTier == OtbVictimBackstory.Notoriety.LocalFigure) entry.SetRightLabel("KNOWN");

                    var submenu = new UIMenu("Disrespect", "HOW DIRTY", LSL.RightMenuOffset());
                    _pool.Add(submenu);
                    BuildVictimSubmenu(submenu, d);
                    _root.AddItem(entry);
                    // The submenu is built before binding so it already has its four items when
                    // the entry opens it.
                    _root.BindMenuToItem(submenu, entry);
                }
                _root.RefreshIndex();
            } catch (Exception ex) { try { OtbCrashTrail.Log("DissDead.build.ex", ex.Message); } catch { } }
        }

        private static void BuildVictimSubmenu(UIMenu sub, OtbVictimBackstory.Dossier d) {
            try {
                var casual = new UIMenuItem("Casual disrespect",
                                            "Light burn at " + d.Nickname + ". No hints. Low evidence risk.");
                var hint   = new UIMenuItem("Drop hints",
                                            "Reference the scene / set / persona. Police WILL flag this.");
                var brag   = new UIMenuItem("Heavy brag",
                                            "Strong allusions you did it. Evidence WILL bump. Family rage incoming.");
                var confession = new UIMenuItem("Outright confess",
                                            "Claim it openly. Maximum evidence. Detective quote-back guaranteed.");
                sub.AddItem(casual); sub.AddItem(hint); sub.AddItem(brag); sub.AddItem(confession);
                // The handler closes over this dossier and the four item instances, and matches
                // the selected item by reference to choose the template set.
                sub.OnItemSelect += (m, item, idx) => {
                    try {
                        string text = null;
                        if (item == casual)     text = ComposeCasual(d);
                        else if (item == hint)  text = ComposeHint(d);
                        else if (item == brag)  text = ComposeBrag(d);
                        else if (item == confession) text = ComposeConfession(d);
                        // An unmatched item leaves text null, so nothing is posted, notified or
                        // logged.
                        if (string.IsNullOrWhiteSpace(text)) return;
                        // Each follow-up step has its own try, so a failed post still lets the
                        // notification, log and menu close happen.
                        try { OtbTwitterFeed.PostPlayerTweet(text); } catch { }
                        try { UI.Notify("~r~Diss posted on " + d.Nickname + "~s~ — watch the timeline cook"); } catch { }
                        try { OtbCrashTrail.Log("DissDead.fire", d.Nickname + " level=" + item.Text); } catch { }
                        // Hides the root, not just this submenu, so the player returns straight to
                        // gameplay after posting.
                        try { _root.Visible = false; } catch { }
                    } catch (Exception ex) { try { OtbCrashTrail.Log("DissDead.select.ex", ex.Message); } catch { } }
                };
                sub.RefreshIndex();
            } catch { }
        }

        /// <summary>
        /// Picks one template uniformly from the given array and replaces every occurrence of each
        /// placeholder; for example "{{NICK}} thought {{ZONE}} was safe. {{ZONE}} ain't safe" with
        /// nickname Dre and no origin becomes "Dre thought the block was safe. the block ain't
        /// safe".
        /// </summary>
        private static string Compose(string[] pool, OtbVictimBackstory.Dossier d) {
            string tpl = pool[rng.Next(pool.Length)];
            return tpl
                .Replace("{{NICK}}", d.Nickname ?? "him")
                .Replace("{{GANG}}", string.IsNullOrEmpty(d.SetTag) ? "opps" : "set")
                .Replace("{{SET}}",  string.IsNullOrEmpty(d.SetTag) ? "the set" : d.SetTag)
                .Replace("{{ZONE}}",  string.IsNullOrEmpty(d.Origin) ? "the block" : d.Origin)
                .Replace("{{AGE}}",   d.Age.ToString());
        }
        /// <summary>
        /// Each of the four composers differs only in the template array passed to Compose.
        /// </summary>
        private static string ComposeCasual(OtbVictimBackstory.Dossier d)      => Compose(CASUAL_TPL, d);
        private static string ComposeHint(OtbVictimBackstory.Dossier d)        => Compose(HINT_TPL, d);
        private static string ComposeBrag(OtbVictimBackstory.Dossier d)        => Compose(BRAG_TPL, d);
        private static string ComposeConfession(OtbVictimBackstory.Dossier d)  => Compose(CONFESSION_TPL, d);
    }
}
