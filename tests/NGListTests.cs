/*
 * Tests the NG list. MakeList puts one entry into each of its five collections, and Check reports
 * every entry that a chat message hits, in collection order. WordCs entries are stored in Unify's
 * width- and case-folded form, and the message text is compared in that same form.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MISAZO.Utility;
using Xunit;

namespace Tests
{
	public class NGListTests
	{
		static NGList MakeList()
		{
			var ng = new NGList();
			ng.Ids.Add("u1", new NGId { Id = "u1" });
			ng.Tags.Add(new NGTag { Tag = "big" });
			ng.Words.Add(new NGWord { Text = "spam" });
			// Unify-loose entries are stored already unified
			ng.WordCs.Add(new NGWordC { Text = "ABC".Unify() });
			ng.WordRs.Add(new NGWordR { Regex = new Regex("w{3,}") });
			return ng;
		}

		[Fact]
		public void CheckCollectsEveryHit()
		{
			List<string> hits;
			var ng = MakeList();
			// The hits follow collection order: ID, tag, word, loose word, regex. The mail token
			// big matches the tag, and full-width ａｂｃ unifies to ABC.
			Assert.True(ng.Check(new ChatMessage { UserId = "u1", Mail = "184 big red", Text = "spam ａｂｃ wwww" }, out hits));
			Assert.Equal(new[] { "[ID]", "[TAG:big]", "spam", "ABC", "w{3,}" }, hits);

			// case-different plain word misses, half-width/upper-case variant hits the loose list
			Assert.True(ng.Check(new ChatMessage { UserId = "u2", Mail = "184", Text = "SPAM aBc" }, out hits));
			Assert.Equal(new[] { "ABC" }, hits);

			// ww has only two w characters, short of w{3,}. With no hit, Check returns false and
			// sets hits to null.
			Assert.False(ng.Check(new ChatMessage { UserId = "u2", Text = "fine ww" }, out hits));
			Assert.Null(hits);
			// a comment without a user id is checked for words too
			Assert.True(ng.Check(new ChatMessage { Text = "spam" }, out hits));
			Assert.Equal(new[] { "spam" }, hits);
		}

		[Fact]
		public void UnifyFoldsWidthAndCase()
		{
			Assert.Equal("OHAYO 123!", "ｏｈａｙｏ　１２３！".Unify());
			Assert.Equal("デス", "ﾃﾞｽ".Unify());
			Assert.Equal("OHAYO", StringUtility.Unify("ohayo"));
			// A null input gives an empty string rather than an exception.
			Assert.Equal("", StringUtility.Unify(null));
		}
	}
}
