using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SOSCommon
{
	/// <summary>
	/// The server's properties file (sossvr.prp): "name=value" lines, '#' comments. Values are kept
	/// as written; other lines stay as they are when the file is saved.
	/// </summary>
	public class Properties
	{
		private string _file;
		private List<string> _lines = new List<string>();

		public bool Load(string file)
		{
			_file = file;
			_lines.Clear();
			try
			{
				_lines.AddRange(File.ReadAllLines(file));
				return true;
			}
			catch
			{
				return false;
			}
		}

		private int Find(string name)
		{
			for(int i = 0; i < _lines.Count; i++)
			{
				string line = _lines[i].TrimStart();
				int eq = line.IndexOf('=');
				if(!line.StartsWith("#") && eq > 0 && string.Compare(line.Substring(0, eq).Trim(), name, true) == 0)
				{
					return i;
				}
			}
			return -1;
		}

		public string GetProperty(string name)
		{
			int i = Find(name);
			if(i < 0)
			{
				return null;
			}
			string line = _lines[i];
			return line.Substring(line.IndexOf('=') + 1).Trim();
		}

		public void Put(string name, string value)
		{
			int i = Find(name);
			if(i < 0)
			{
				_lines.Add(name + "=" + value);
			}
			else
			{
				_lines[i] = name + "=" + value;
			}
		}

		public void Save()
		{
			File.WriteAllLines(_file, _lines.ToArray());
		}
	}

	/// <summary>
	/// MD5 digest of a string, as 32 lower-case hex digits.
	/// </summary>
	public class md5
	{
		private string _text;
		private string _digest;

		public md5(string text)
		{
			_text = text;
		}

		public void calc()
		{
			using(MD5 hash = MD5.Create())
			{
				byte[] digest = hash.ComputeHash(Encoding.ASCII.GetBytes(_text));
				StringBuilder sb = new StringBuilder(32);
				foreach(byte b in digest)
				{
					sb.Append(b.ToString("x2"));
				}
				_digest = sb.ToString();
			}
		}

		public override string ToString()
		{
			return _digest;
		}
	}
}
