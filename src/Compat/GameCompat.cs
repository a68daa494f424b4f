/*
 * Static wrappers over the scripting API for screen size, frontend sounds, screen fades and
 * control polling. The sound helpers turn a null sound set into an empty string before calling the
 * audio API. The six control queries pass the group and the enum value to the input natives and
 * return their bool.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using System.Drawing;

namespace RaldaLia.Compat
{
	/// <summary>
	/// ScriptHookVDotNet v3 helpers where API differs from v2.
	/// </summary>
	internal static class GameCompat
	{
		public static Size ScreenResolution => Screen.Resolution;

		public static bool PlaySound(string soundName)
		{
			// Uses an empty sound set, so this goes through the same null-name check as the
			// two-argument overload.
			return PlaySound(soundName, string.Empty);
		}

		public static bool PlaySound(string soundName, string soundSet)
		{
			// A null or empty name plays nothing and returns false; any other name returns true as
			// soon as the sound is sent, whatever the game then does with it.
			if (string.IsNullOrEmpty(soundName))
			{
				return false;
			}

			Audio.PlaySoundFrontendAndForget(soundName, soundSet ?? string.Empty);
			return true;
		}

		public static void PlaySoundFrontend(string soundName, string soundSet)
		{
			// Unlike PlaySound, there is no name check: a null name is sent as an empty string and
			// nothing is returned.
			Audio.PlaySoundFrontendAndForget(soundName ?? string.Empty, soundSet ?? string.Empty);
		}

		public static void FadeScreenOut(int duration)
		{
			Screen.FadeOut(duration);
		}

		public static void FadeScreenIn(int duration)
		{
			Screen.FadeIn(duration);
		}

		public static bool IsControlJustPressed(int controlGroup, Control control)
		{
			// The Control enum is cast to int because the native takes a plain integer; the
			// Disabled variants below call the natives that still read a control while it is
			// disabled.
			return Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, controlGroup, (int)control);
		}

		public static bool IsControlJustReleased(int controlGroup, Control control)
		{
			return Function.Call<bool>(Hash.IS_CONTROL_JUST_RELEASED, controlGroup, (int)control);
		}

		public static bool IsControlPressed(int controlGroup, Control control)
		{
			return Function.Call<bool>(Hash.IS_CONTROL_PRESSED, controlGroup, (int)control);
		}

		public static bool IsDisabledControlJustPressed(int controlGroup, Control control)
		{
			return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, controlGroup, (int)control);
		}

		public static bool IsDisabledControlJustReleased(int controlGroup, Control control)
		{
			return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_RELEASED, controlGroup, (int)control);
		}

		public static bool IsDisabledControlPressed(int controlGroup, Control control)
		{
			return Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, controlGroup, (int)control);
		}
	}
}
