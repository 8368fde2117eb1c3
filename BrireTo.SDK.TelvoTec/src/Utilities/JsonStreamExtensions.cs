using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec
{
	/// <summary>
	/// Reads one named section of a JSON data file without deserializing the whole document. The
	/// section is the object that follows the first (or last) property of that name; null when the
	/// name is absent or is not followed by an object.
	/// </summary>
	internal static class JsonStreamExtensions
	{
		public static JObject FindJObjectFromStart(this FileStream fs, string name) => FindJObject(fs, name, false);

		public static JObject FindJObjectFromEnd(this FileStream fs, string name) => FindJObject(fs, name, true);

		private static JObject FindJObject(FileStream fs, string name, bool fromEnd)
		{
			fs.Seek(0, SeekOrigin.Begin);
			string text;
			using (var sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true))
			{
				text = sr.ReadToEnd();
			}

			var key = "\"" + name + "\"";
			var at = fromEnd ? text.LastIndexOf(key, StringComparison.Ordinal) : text.IndexOf(key, StringComparison.Ordinal);
			if (at < 0)
			{
				return null;
			}

			var pos = at + key.Length;
			while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == ':'))
			{
				pos++;
			}
			if (pos >= text.Length || text[pos] != '{')
			{
				return null;
			}

			using (var reader = new JsonTextReader(new StringReader(text.Substring(pos))))
			{
				return JObject.Load(reader);
			}
		}
	}
}
