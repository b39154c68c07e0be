// Stand-in for the Twitter service (not the real service): the in-memory state it answers from (users, statuses,
// direct messages, follows, lists, OAuth tokens, stream subscribers) and the JSON text it writes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TwitterServer
{
	internal class User
	{
		public long Id;
		public string ScreenName, Name, Password, Email, Location = "", Description = "", Url;
		public bool Protected;
		public DateTime CreatedAt;
		public HashSet<long> Favorites = new HashSet<long>();
	}

	internal class Status
	{
		public long Id, UserId, InReplyToStatusId, InReplyToUserId, RetweetOf;
		public string Text, Source = "web", InReplyToScreenName, Lang;
		public DateTime CreatedAt;
		/// <summary>[lat, lon] or null</summary>
		public double[] Geo;
	}

	internal class DirectMessage
	{
		public long Id, SenderId, RecipientId;
		public string Text;
		public DateTime CreatedAt;
	}

	internal class TwList
	{
		public long Id, OwnerId;
		public string Slug, Name, Description = "", Mode = "public";
		public List<long> Members = new List<long>();
		public List<long> Subscribers = new List<long>();
	}

	internal class Token
	{
		public string Key, Secret, ConsumerKey, Verifier;
		public bool Access;
		/// <summary>The signed-in user: of an access token, or of a request token once authorized (0 before).</summary>
		public long UserId;
	}

	/// <summary>One open stream (filter or sample) and what it asked for.</summary>
	internal class Subscriber
	{
		public long CallerId;
		public bool Sample;
		public HashSet<long> Follow = new HashSet<long>();
		public List<string[]> Track = new List<string[]>();
		/// <summary>[minLon, minLat, maxLon, maxLat]</summary>
		public List<double[]> Boxes = new List<double[]>();
		public BlockingCollection<string> Queue = new BlockingCollection<string>();
	}

	internal class ApiError : Exception
	{
		public int Status;
		public ApiError(int status, string message) : base(message) { Status = status; }
	}

	/// <summary>JSON text as the service wrote it (non-ASCII as \u escapes); objects are insertion-ordered dictionaries.</summary>
	internal static class Json
	{
		public static string Write(object value)
		{
			var sb = new StringBuilder();
			Write(sb, value);
			return sb.ToString();
		}

		private static void Write(StringBuilder sb, object value)
		{
			if (value == null) sb.Append("null");
			else if (value is string) WriteString(sb, (string)value);
			else if (value is bool) sb.Append((bool)value ? "true" : "false");
			else if (value is double) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
			else if (value is int || value is long) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			else if (value is IDictionary<string, object>)
			{
				sb.Append('{');
				bool first = true;
				foreach (var pair in (IDictionary<string, object>)value)
				{
					if (!first) sb.Append(',');
					first = false;
					WriteString(sb, pair.Key);
					sb.Append(':');
					Write(sb, pair.Value);
				}
				sb.Append('}');
			}
			else if (value is IEnumerable)
			{
				sb.Append('[');
				bool first = true;
				foreach (object item in (IEnumerable)value)
				{
					if (!first) sb.Append(',');
					first = false;
					Write(sb, item);
				}
				sb.Append(']');
			}
			else WriteString(sb, value.ToString());
		}

		private static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}
	}

	/// <summary>An insertion-ordered JSON object builder.</summary>
	internal class J : Dictionary<string, object>
	{
	}
}
