// Stand-in for the game scripting API's ScriptSettings: a working INI reader/writer
// (case-insensitive sections and keys, full-line ; and # comments, comments kept on save).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GTA
{
	public sealed class ScriptSettings
	{
		private readonly string fileName;
		private readonly List<string> lines;

		private ScriptSettings(string fileName, List<string> lines)
		{
			this.fileName = fileName;
			this.lines = lines;
		}

		/// <summary>Reads the file; a missing file gives empty settings that Save() will create.</summary>
		public static ScriptSettings Load(string filename)
		{
			List<string> lines = new List<string>();
			if (File.Exists(filename))
			{
				lines.AddRange(File.ReadAllLines(filename));
			}
			return new ScriptSettings(filename, lines);
		}

		private static bool IsComment(string trimmed)
		{
			return trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#';
		}

		private static bool IsSection(string trimmed, out string name)
		{
			name = null;
			if (trimmed.StartsWith("[") && trimmed.IndexOf(']') > 0)
			{
				name = trimmed.Substring(1, trimmed.IndexOf(']') - 1).Trim();
				return true;
			}
			return false;
		}

		/// <summary>Line index of the key in the section (-1 if absent), and the index after the section's last entry.</summary>
		private int Find(string section, string key, out int sectionEnd)
		{
			sectionEnd = -1;
			bool inSection = false;
			for (int i = 0; i < lines.Count; i++)
			{
				string t = lines[i].Trim();
				string name;
				if (IsSection(t, out name))
				{
					inSection = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
					if (inSection)
					{
						sectionEnd = i + 1;
					}
					continue;
				}
				if (!inSection || IsComment(t))
				{
					continue;
				}
				sectionEnd = i + 1;
				int eq = t.IndexOf('=');
				if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}
			return -1;
		}

		private string Raw(string section, string key)
		{
			int end;
			int i = Find(section, key, out end);
			if (i < 0)
			{
				return null;
			}
			string t = lines[i].Trim();
			return t.Substring(t.IndexOf('=') + 1).Trim();
		}

		/// <summary>The key's value as T; a missing, empty or unreadable value gives the default.</summary>
		public T GetValue<T>(string section, string name, T defaultvalue)
		{
			string raw = Raw(section, name);
			if (string.IsNullOrEmpty(raw))
			{
				return defaultvalue;
			}
			try
			{
				return (T)Parse(typeof(T), raw);
			}
			catch (Exception)
			{
				return defaultvalue;
			}
		}

		private static object Parse(Type type, string raw)
		{
			Type t = Nullable.GetUnderlyingType(type) ?? type;
			if (t == typeof(string))
			{
				return raw;
			}
			if (t.IsEnum)
			{
				return Enum.Parse(t, raw.Replace('+', ','), true);
			}
			if (t == typeof(bool))
			{
				switch (raw.ToLowerInvariant())
				{
					case "true": case "1": case "yes": case "on": return true;
					case "false": case "0": case "no": case "off": return false;
				}
				throw new FormatException(raw);
			}
			return Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
		}

		public void SetValue<T>(string section, string name, T value)
		{
			string text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
			int end;
			int i = Find(section, name, out end);
			if (i >= 0)
			{
				lines[i] = name + "=" + text;
			}
			else if (end >= 0)
			{
				lines.Insert(end, name + "=" + text);
			}
			else
			{
				if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
				{
					lines.Add(string.Empty);
				}
				lines.Add("[" + section + "]");
				lines.Add(name + "=" + text);
			}
		}

		public bool Save()
		{
			try
			{
				File.WriteAllLines(fileName, lines);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
