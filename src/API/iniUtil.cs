/*
 * Reads and writes key=value entries in an INI-style text file by scanning its lines directly,
 * comparing section and key names case-insensitively. GetIniValue returns the first match or the
 * default. SetIniValue replaces, inserts or appends the entry, then rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
// INI 파일 클래스 (관리 코드로만 읽고 쓴다)

namespace SoftPhone
{
	class iniUtil
	{
		private String iniPath;

		/// <summary>
		/// 프로그램 폴더의 config.ini
		/// </summary>
		public iniUtil() : this(Application.StartupPath + "\\config.ini")
		{
		}

		public iniUtil(String path)
		{
			// Backslashes become the platform separator, so the default path built with "\\" also
			// resolves where the separator differs.
			iniPath = path.Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// [section] key 값을 반환 한다. 파일, 섹션, 키가 없으면 기본값.
		/// </summary>
		public String GetIniValue(String section, String key, String defaultValue)
		{
			if (!File.Exists(iniPath)) return defaultValue;

			String strSection = null;
			foreach (String strLine in File.ReadAllLines(iniPath))
			{
				String line = strLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					// Lines before any header keep a null section, which never equals the
					// requested one.
					strSection = line.Substring(1, line.Length - 2).Trim();
				}
				else if (section.Equals(strSection, StringComparison.OrdinalIgnoreCase) && IsKey(line, key))
				{
					// The value is everything after the first '=', trimmed: "Port = 8181 " gives
					// "8181".
					return line.Substring(line.IndexOf('=') + 1).Trim();
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// [section] key 값을 저장 한다. 섹션, 키가 없으면 추가.
		/// </summary>
		public void SetIniValue(String section, String key, String value)
		{
			List<String> lines = File.Exists(iniPath) ? new List<String>(File.ReadAllLines(iniPath)) : new List<String>();
			String strSection = null;
			// -1 means the section was not seen, so a header and entry are appended. -2 means the
			// key was replaced in place. Zero or more is the insert index.
			int nInsert = -1;

			for (int i = 0; i < lines.Count; i++)
			{
				String line = lines[i].Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					strSection = line.Substring(1, line.Length - 2).Trim();
					if (section.Equals(strSection, StringComparison.OrdinalIgnoreCase)) nInsert = i + 1;
				}
				else if (section.Equals(strSection, StringComparison.OrdinalIgnoreCase))
				{
					if (IsKey(line, key))
					{
						lines[i] = key + "=" + value;
						nInsert = -2;
						break;
					}
					// Moves the insert point past the section's last non-empty line, keeping
					// trailing blank lines below the new key.
					if (line.Length > 0) nInsert = i + 1;
				}
			}

			if (nInsert == -1)
			{
				lines.Add("[" + section + "]");
				lines.Add(key + "=" + value);
			}
			else if (nInsert >= 0)
			{
				lines.Insert(nInsert, key + "=" + value);
			}
			File.WriteAllLines(iniPath, lines);
		}

		private static Boolean IsKey(String line, String key)
		{
			int n = line.IndexOf('=');
			// n > 0 skips lines without '=' and lines starting with '='.
			return n > 0 && line.Substring(0, n).Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
		}
	}
}
