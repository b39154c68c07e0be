/*
 * Tests the HTML and XML tree parser. Each test builds a Parser over a literal string and calls
 * ParseTree, then walks the resulting HtmlItem nodes with Find, the indexer, Items and
 * GetAttributeValue. The first test reads an XML answer, and the second reads a loosely written
 * HTML page with forms. The third writes the tree back with ToHtml, both flat and indented.
 */
using System.Collections.Generic;
using MISAZO.HtmlParser;
using Xunit;

namespace Tests
{
	public class HtmlParserTests
	{
		[Fact]
		public void XmlAnswerTreeAsNicoCodeReadsIt()
		{
			var p = new Parser("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<getplayerstatus status=\"ok\" time=\"12\">\n <stream>\n  <title>A &amp; B</title>\n  <description></description>\n </stream>\n <ms><addr>h</addr><param>1</param></ms>\n</getplayerstatus>");
			p.ParseTree();
			HtmlItem root = p.Find("getplayerstatus")[0];
			Assert.Equal("ok", root.GetAttributeValue("status"));
			Assert.Null(root.GetAttributeValue("nothing"));
			HtmlItem stream = root.Find("stream", false)[0];
			// whitespace text nodes are children too, with no name
			Assert.Null(stream.Items[0].Name);
			HtmlItem title = stream.Find("title", false)[0];
			Assert.Equal("A & B", title[0].Text);
			Assert.Empty(stream.Find("description", false)[0].Items);
			// in XML, HTML void names (param) still hold their content
			Assert.Equal("1", p.Find("param")[0][0].Text);
			// Find with false searches direct children only. addr sits inside ms, so this search
			// misses it, while the deep search on the next line finds it exactly once.
			Assert.Empty(root.Find("addr", false));
			Assert.Single(root.Find("addr", true));
		}

		[Fact]
		public void LenientHtmlPageFormsAndPin()
		{
			// The '<form>' inside the script is script text, not a tag, so only one form is found
			// below. The unquoted, single-quoted and upper-case attributes and the unclosed li and
			// p elements test the lenient reading.
			var p = new Parser("<!DOCTYPE html><HTML><BODY><script>if (a<b) document.write('<form>');</script>"
				+ "<FORM id=login_form action='/x'><ul><li>one<li>two</ul>"
				+ "<input type=\"hidden\" name=\"authenticity_token\" value=\"t&amp;1\"><INPUT TYPE=HIDDEN NAME=oauth_token VALUE='q\"r'>"
				+ "<input type=text name=\"session[username_or_email]\" value=\"\"><br><p>a<p>b</FORM>"
				+ "<div id=\"oauth_pin\">\n  1234567\n</div><div class=\"oauth-errors\">Invalid password</div></BODY></HTML>");
			p.ParseTree();

			List<HtmlItem> forms = p.Find("form");
			Assert.Single(forms);
			Assert.Equal("login_form", forms[0].GetAttributeValue("id"));
			Assert.Equal(2, forms[0].Find("li", true).Count);
			// Both p elements are direct children of the form, so the second p closes the first
			// instead of nesting inside it.
			Assert.Equal(2, forms[0].Find("p", false).Count);
			// Upper-case TYPE=HIDDEN is collected too, and entities in values are decoded, so
			// t&amp;1 becomes t&1.
			var hidden = Utility.GetFormHiddenItems(forms[0]);
			Assert.Equal(2, hidden.Count);
			Assert.Equal("t&1", hidden["authenticity_token"]);
			Assert.Equal("q\"r", hidden["oauth_token"]);

			// the void input/br do not swallow what follows; the div after the form sits under BODY
			Assert.Equal("1234567", p.Find((string)null, "id", "oauth_pin")[0].Items[0].Text.Trim());
			Assert.Equal("Invalid password", p.Find((string)null, "class", "oauth-errors")[0][0].Text);
			Assert.Equal(2, p.Find("body")[0].Find("div", false).Count);
		}

		[Fact]
		public void ToHtmlWritesBackAndFormats()
		{
			string html = "<html><head><title>t</title></head><body><p class=\"a\">x<br>y</p><!-- c --></body></html>";
			var p = new Parser(html);
			p.ParseTree();
			// ToHtml(false) reproduces the input exactly, including the void br without a close
			// tag and the comment.
			Assert.Equal(html, p.ToHtml(false));
			// Each node goes on its own line ending in CRLF, indented one tab per depth. The title
			// text sits under html, head and title, so it gets three tabs.
			Assert.Equal("<html>\r\n\t<head>\r\n\t\t<title>\r\n\t\t\tt\r\n\t\t</title>\r\n\t</head>\r\n\t<body>\r\n\t\t<p class=\"a\">\r\n\t\t\tx\r\n\t\t\t<br>\r\n\t\t\ty\r\n\t\t</p>\r\n\t\t<!-- c -->\r\n\t</body>\r\n</html>\r\n", p.ToHtml(true));
		}
	}
}
