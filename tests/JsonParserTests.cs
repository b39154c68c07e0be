/*
 * Checks the JSON parser directly and through the status types built from it. Probe subclasses
 * WebTwitter to reach its protected ParseTimeline and ParseSearchResult, so literal JSON runs the
 * same path into TwitterStatus and TwitterStatusShort. The other tests use Parser alone: a
 * streamed line with its line end, number kinds chosen by size, and malformed input that must
 * raise FormatException and leave Top null.
 */
using System;
using System.Collections.Generic;
using MISAZO.JsonParser;
using MISAZO.Utility;
using Xunit;

namespace Tests
{
	public class JsonParserTests
	{
		// WebTwitter's own parse methods, reached without a network call.
		class Probe : WebTwitter
		{
			public Probe() : base("ck", "cs", "", "") { }
			/// <summary>
			/// Both wrappers only forward the JSON text to the protected parse methods and return
			/// their lists.
			/// </summary>
			public List<TwitterStatus> Timeline(string json) { return ParseTimeline(json); }
			public List<TwitterStatusShort> Search(string json) { return ParseSearchResult(json); }
		}

		[Fact]
		public void Timeline_StatusWithNestedUserRetweetGeoAndEscapes()
		{
			string json = "[{\"id\":25893457862393856,\"id_str\":\"25893457862393856\",\"created_at\":\"Sat Oct 23 13:15:36 +0000 2010\","
				+ "\"text\":\"\\u3042\\\"q\\\" \\\\ a\\/b\\nline \\ud83d\\ude00 &amp;\",\"source\":\"<a href=\\\"http:\\/\\/example.com\\\">web<\\/a>\","
				+ "\"truncated\":false,\"favorited\":true,\"retweet_count\":\"100+\",\"in_reply_to_status_id\":null,\"in_reply_to_user_id\":12,"
				+ "\"user\":{\"id\":12,\"screen_name\":\"bob\",\"followers_count\":3,\"utc_offset\":null,\"protected\":true},"
				+ "\"retweeted_status\":{\"id\":1,\"text\":\"orig\",\"user\":{\"id\":13,\"screen_name\":\"carol\"}},"
				+ "\"geo\":{\"type\":\"Point\",\"coordinates\":[35.6,139]},\"coordinates\":null,"
				+ "\"entities\":{\"urls\":[],\"hashtags\":[{\"text\":\"x\",\"indices\":[0,2]}]}} ]";
			List<TwitterStatus> list = new Probe().Timeline(json);

			TwitterStatus s = Assert.Single(list);
			Assert.Equal(25893457862393856L, s.Id);
			// created_at is read as UTC and converted with ToLocalTime, so the expected value
			// follows the machine's time zone.
			Assert.Equal(new DateTime(2010, 10, 23, 13, 15, 36, DateTimeKind.Utc).ToLocalTime(), s.CreatedAt);
			Assert.Equal("あ\"q\" \\ a/b\nline \U0001F600 &amp;", s.Text);
			Assert.Equal("<a href=\"http://example.com\">web</a>", s.Source);
			Assert.True(s.Favorited);
			// retweet_count arrives as the string "100+" and comes out as 100, so the plus sign is
			// dropped.
			Assert.Equal(100, s.RetweetCount);
			// A null in_reply_to_status_id reads as 0, not as an error.
			Assert.Equal(0, s.InReplyToStatusId);
			Assert.Equal(12, s.InReplyToUserId);
			Assert.Equal("bob", s.User.ScreenName);
			Assert.Equal(3, s.User.FollowersCount);
			Assert.True(s.User.Protected);
			Assert.Equal("carol", s.RetweetedStatus.User.ScreenName);
			// The geo coordinates [35.6,139] map to X then Y, and the integer 139 still reads as a
			// double.
			Assert.Equal(35.6, s.Geo.GeoRSS.X);
			Assert.Equal(139.0, s.Geo.GeoRSS.Y);
			Assert.Null(s.Coordinates);
		}

		[Fact]
		public void Search_MetadataKeptAsJsonTextAndNullsSkipped()
		{
			string json = "{\"results\":[{\"id\":5,\"text\":\"hi\",\"from_user\":\"bob\",\"from_user_id\":12,\"to_user\":null,\"to_user_id\":null,"
				+ "\"source\":\"&lt;a href=&quot;http://x&quot;&gt;web&lt;/a&gt;\","
				+ "\"metadata\":{ \"result_type\" : \"recent\", \"n\":[1, -2.5e-1, true, null, \"a\\\"\\\\\\u0001\\u00e9\", {}] },"
				+ "\"geo\":{\"type\":\"Point\",\"coordinates\":[1.5,-2]}}],\"max_id\":5,\"query\":\"hi\"}";
			TwitterStatusShort s = Assert.Single(new Probe().Search(json));

			Assert.Equal("{\"result_type\":\"recent\",\"n\":[1,-0.25,true,null,\"a\\\"\\\\\\u0001é\",{}]}", s.Metadata);
			Assert.Equal(12, s.FromUserId);
			// A null to_user gives a null string, and a null to_user_id gives 0.
			Assert.Null(s.ToUser);
			Assert.Equal(0, s.ToUserId);
			// Unlike the timeline's source, the search source is entity-encoded, and it comes out
			// decoded.
			Assert.Equal("<a href=\"http://x\">web</a>", s.Source);
			Assert.Equal(-2.0, s.GeoY);
		}

		[Fact]
		public void StreamLine_DeleteNoticeWithLineEnd()
		{
			// TwitterStreaming hands each received line to Parse with its "\r\n".
			Parser p = new Parser();
			// The trailing CRLF after the single object is accepted. Compare the two-object input
			// in Malformed_Throws, which is rejected.
			p.Parse("{\"delete\":{\"status\":{\"id\":1234567890123,\"user_id\":56}}}\r\n");
			JsonObject top = (JsonObject)p.Top;
			TwitterDelete d = new TwitterDelete(top["delete"] as JsonObject);
			Assert.Equal(1234567890123L, d.StatusId);
			Assert.Equal(56, d.UserId);
		}

		/// <summary>
		/// The kind is the smallest that holds the value: Int within int range, then Long, then
		/// Double past long.MaxValue or when a point or exponent appears. For example, 2147483648
		/// is int.MaxValue + 1, so it is Long.
		/// </summary>
		[Theory]
		[InlineData("0", JsonKind.Int)]
		[InlineData("-2147483648", JsonKind.Int)]
		[InlineData("2147483648", JsonKind.Long)]
		[InlineData("-9223372036854775808", JsonKind.Long)]
		[InlineData("9223372036854775808", JsonKind.Double)]
		[InlineData("1.0", JsonKind.Double)]
		[InlineData("1E2", JsonKind.Double)]
		public void Numbers_KindBySize(string text, JsonKind kind)
		{
			JsonItem item = new Parser(text).Top;
			Assert.Equal(kind, item.Kind);
			Assert.Equal(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture), item.Double);
			// Reading Int from a Long value throws instead of truncating.
			if (kind == JsonKind.Long) Assert.Throws<InvalidCastException>(() => item.Int);
		}

		[Theory]
		[InlineData("")]
		[InlineData("{\"a\":1,}")]
		[InlineData("[1 2]")]
		[InlineData("{\"a\" 1}")]
		[InlineData("\"\\x\"")]
		[InlineData("\"\\u12\"")]
		[InlineData("\"abc")]
		[InlineData("01")]
		[InlineData("-")]
		[InlineData("tru")]
		[InlineData("{\"a\":1}\r\n{\"b\":2}\r\n")]
		public void Malformed_Throws(string text)
		{
			// Starting from a successful parse of [1] shows that a failed Parse clears Top instead
			// of keeping the old value.
			Parser p = new Parser("[1]");
			Assert.Throws<FormatException>(() => p.Parse(text));
			Assert.Null(p.Top);
		}
	}
}
