namespace RaldaLia
{
    /// <summary>
    /// On-screen text: a feed notification and a subtitle, through the API's
    /// GTA.UI.Notification and GTA.UI.Screen.
    /// </summary>
    internal static class UI
    {
        public static void Notify(string text)
        {
            GTA.UI.Notification.Show(text);
        }

        public static void ShowSubtitle(string text, int durationMs)
        {
            GTA.UI.Screen.ShowSubtitle(text, durationMs);
        }
    }
}
