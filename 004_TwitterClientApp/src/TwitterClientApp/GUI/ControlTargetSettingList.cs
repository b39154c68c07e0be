/*
 * A settings panel for a list target written as "@user/slug". For a new target, Accept checks the
 * typed text and sets ListId in a normalized form. For an existing target, the box is read-only,
 * ListId comes from the TargetList, and Accept passes without checking. ListId stays null for a
 * new target until Accept succeeds.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の設定部品：リスト（"@ユーザー名/リスト名"）
	/// </summary>
	public class ControlTargetSettingList : UserControl, ITargetSettingControl
	{
		/// <summary>【p-s】オーナー画面</summary>
		private FormTargetSetting _Owner;
		/// <summary>【p】表示対象（新規ならnull）</summary>
		private FormTwitter.ViewProviderList _ViewProvider;
		/// <summary>【p】リストID（Acceptで決まる）</summary>
		private string _ListId;

		private TextBox textBoxListId;

		/// <summary>
		/// 新しいリストを追加する
		/// </summary>
		/// <param name="listName">"@user/slug"の初期値(null可)</param>
		public ControlTargetSettingList(string listName)
		{
			InitializeComponent();
			textBoxListId.Text = listName ?? "";
		}

		/// <summary>
		/// 既存のリストの設定（リストは変えられない）
		/// </summary>
		public ControlTargetSettingList(FormTwitter.ViewProviderList viewProvider)
		{
			InitializeComponent();
			_ViewProvider = viewProvider;
			_ListId = ((TargetList)viewProvider.Target).ListId;
			textBoxListId.Text = _ListId;
			textBoxListId.ReadOnly = true;
		}

		/// <summary>リストID（"@user/slug"）</summary>
		public string ListId { get { return _ListId; } }

		public FormTwitter.ViewProviderTarget ViewProvider { get { return _ViewProvider; } }
		/// <summary>
		/// Uses the raw trimmed text, so before Accept it can differ from ListId, for example by
		/// lacking the "@".
		/// </summary>
		public string Title { get { return textBoxListId.Text.Trim().Length == 0 ? "リスト" : textBoxListId.Text.Trim(); } }
		public string Description { get { return "指定したリストのツイートが抽出されます。\r\nタイマーにより定期的に取得できます。"; } }
		public string PointDescriptionA { get { return "リストのツイートに対する処理"; } }
		public string PointDescriptionB { get { return null; } }
		public string PointDescriptionC { get { return null; } }

		public void Initialize(FormTargetSetting owner)
		{
			_Owner = owner;
		}

		public bool Accept()
		{
			// An existing target's list cannot be changed, so there is nothing to validate.
			if (_ViewProvider != null)
				return true;
			string text = textBoxListId.Text.Trim();
			// A leading "@" is optional. The user part allows letters, digits and underscores, and
			// the slug also allows hyphens. Example: "foo/my-list" is accepted and normalized to
			// "@foo/my-list".
			Match m = Regex.Match(text, @"^@?(?<user>[0-9a-zA-Z_]+)/(?<slug>[-0-9a-zA-Z_]+)$");
			if (!m.Success)
			{
				MessageBox.Show(this, "リストは「@ユーザー名/リスト名」の形で指定してください。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			_ListId = "@" + m.Groups["user"].Value + "/" + m.Groups["slug"].Value;
			return true;
		}

		public void Cancel()
		{
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label label = new Label();
			label.Text = "リスト(@user/slug)";
			label.AutoSize = true;
			label.Location = new Point(0, 3);
			textBoxListId = new TextBox();
			textBoxListId.Location = new Point(110, 0);
			textBoxListId.Width = 240;
			this.Controls.Add(label);
			this.Controls.Add(textBoxListId);
			this.Name = "ControlTargetSettingList";
			this.Size = new Size(360, 26);
			this.ResumeLayout(false);
		}
	}
}
