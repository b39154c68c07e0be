/*
 * A settings panel for a keyword target, holding the keyword, its matching kind, separate search
 * and streaming queries, and a search language. A new target starts with the Unify kind and "ALL".
 * Editing loads all five fields from the existing TargetKeyword. Accept requires a keyword,
 * test-compiles it when the kind is Regex, and writes the values back only for an existing target.
 * Because both query properties fall back to the trimmed keyword, a target that passes Accept
 * never receives an empty query.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の設定部品：キーワード
	/// 検索(タイマー)とストリーミングのクエリは空ならキーワードが使われる
	/// </summary>
	public class ControlTargetSettingKeyword : UserControl, ITargetSettingControl
	{
		/// <summary>【p-s】オーナー画面</summary>
		private FormTargetSetting _Owner;
		/// <summary>【p】表示対象（新規ならnull）</summary>
		private FormTwitter.ViewProviderKeyword _ViewProvider;

		private TextBox textBoxKeyword;
		private ComboBox comboBoxKind;
		private TextBox textBoxSearchQuery;
		private TextBox textBoxStreamingQuery;
		private ComboBox comboBoxSearchLang;

		/// <summary>
		/// 新しいキーワードを追加する
		/// </summary>
		/// <param name="keyword">キーワードの初期値(null可)</param>
		public ControlTargetSettingKeyword(string keyword)
		{
			InitializeComponent();
			textBoxKeyword.Text = keyword ?? "";
			// The combo index and TargetKeyword.Kind are converted by plain casts, both here and
			// in the Kind property. The item order must therefore match the enum's values.
			comboBoxKind.SelectedIndex = (int)TargetKeyword.Kind.Unify;
			comboBoxSearchLang.SelectedIndex = 0;
		}

		/// <summary>
		/// 既存のキーワードの設定
		/// </summary>
		public ControlTargetSettingKeyword(FormTwitter.ViewProviderKeyword viewProvider)
		{
			InitializeComponent();
			_ViewProvider = viewProvider;
			TargetKeyword target = (TargetKeyword)viewProvider.Target;
			textBoxKeyword.Text = target.Keyword;
			comboBoxKind.SelectedIndex = (int)target.KeywordKind;
			textBoxSearchQuery.Text = target.SearchQuery;
			textBoxStreamingQuery.Text = target.StreamingQuery;
			// "ALL" is selected first so a valid choice remains when the lookup fails. A null
			// SearchLang is looked up as "ALL", and a value missing from the list gives IndexOf
			// -1, which leaves ALL selected.
			comboBoxSearchLang.SelectedIndex = 0;
			int lang = comboBoxSearchLang.Items.IndexOf(target.SearchLang ?? "ALL");
			if (lang >= 0) comboBoxSearchLang.SelectedIndex = lang;
		}

		/// <summary>キーワードの種類</summary>
		public TargetKeyword.Kind Kind { get { return (TargetKeyword.Kind)comboBoxKind.SelectedIndex; } }
		/// <summary>キーワード</summary>
		public string Keyword { get { return textBoxKeyword.Text.Trim(); } }
		/// <summary>検索APIのクエリ</summary>
		public string SearchQuery { get { return textBoxSearchQuery.Text.Trim().Length == 0 ? Keyword : textBoxSearchQuery.Text.Trim(); } }
		/// <summary>ストリーミングのtrack</summary>
		public string StreamingQuery { get { return textBoxStreamingQuery.Text.Trim().Length == 0 ? Keyword : textBoxStreamingQuery.Text.Trim(); } }
		/// <summary>検索の言語（ALLは全て）</summary>
		public string SearchLang { get { return (string)comboBoxSearchLang.SelectedItem; } }

		public FormTwitter.ViewProviderTarget ViewProvider { get { return _ViewProvider; } }
		/// <summary>
		/// An empty keyword shows the generic label, so the tree node still has text.
		/// </summary>
		public string Title { get { return Keyword.Length == 0 ? "キーワード" : Keyword; } }
		public string Description { get { return "キーワードを含むツイートが抽出されます。\r\n正規表現の場合は取得済みのツイートからのみ抽出されます。"; } }
		public string PointDescriptionA { get { return "キーワードを含むツイートに対する処理"; } }
		public string PointDescriptionB { get { return null; } }
		public string PointDescriptionC { get { return null; } }

		public void Initialize(FormTargetSetting owner)
		{
			_Owner = owner;
		}

		public bool Accept()
		{
			if (Keyword.Length == 0)
			{
				MessageBox.Show(this, "キーワードを入力してください。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			if (Kind == TargetKeyword.Kind.Regex)
			{
				// The Regex is built only to validate the pattern. Its error message is shown and
				// the dialog stays open.
				try { new Regex(Keyword); }
				catch (ArgumentException ex)
				{
					MessageBox.Show(this, "正規表現が正しくありません。\n" + ex.Message, "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
			}
			if (_ViewProvider != null)
			{
				TargetKeyword target = (TargetKeyword)_ViewProvider.Target;
				target.KeywordKind = Kind;
				target.Keyword = Keyword;
				target.SearchQuery = SearchQuery;
				target.StreamingQuery = StreamingQuery;
				// The selected item is stored as is, so "ALL" is saved as that string; the
				// constructor also reads null as ALL.
				target.SearchLang = SearchLang;
			}
			return true;
		}

		public void Cancel()
		{
		}

		/// <summary>
		/// The labels and the input controls share rows 26 px apart, with the inputs at x=110 in
		/// the same row order as the labels.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			string[] labels = new string[] { "キーワード", "種類", "検索クエリ", "ストリーミング", "検索の言語" };
			for (int i = 0; i < labels.Length; i++)
			{
				Label label = new Label();
				label.Text = labels[i];
				label.AutoSize = true;
				label.Location = new Point(0, i * 26 + 3);
				this.Controls.Add(label);
			}
			textBoxKeyword = new TextBox();
			textBoxKeyword.Location = new Point(110, 0);
			textBoxKeyword.Width = 240;
			comboBoxKind = new ComboBox();
			comboBoxKind.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxKind.Items.AddRange(new object[] { "そのまま", "全角半角・大文字小文字を区別しない", "正規表現" });
			comboBoxKind.Location = new Point(110, 26);
			comboBoxKind.Width = 240;
			textBoxSearchQuery = new TextBox();
			textBoxSearchQuery.Location = new Point(110, 52);
			textBoxSearchQuery.Width = 240;
			textBoxStreamingQuery = new TextBox();
			textBoxStreamingQuery.Location = new Point(110, 78);
			textBoxStreamingQuery.Width = 240;
			comboBoxSearchLang = new ComboBox();
			comboBoxSearchLang.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxSearchLang.Items.AddRange(new object[] { "ALL", "ja", "en", "fr", "de", "it", "es", "nl", "pt", "ru", "ko", "th", "ar", "zh" });
			comboBoxSearchLang.Location = new Point(110, 104);
			comboBoxSearchLang.Width = 100;
			this.Controls.AddRange(new Control[] { textBoxKeyword, comboBoxKind, textBoxSearchQuery, textBoxStreamingQuery, comboBoxSearchLang });
			this.Name = "ControlTargetSettingKeyword";
			this.Size = new Size(360, 130);
			this.ResumeLayout(false);
		}
	}
}
