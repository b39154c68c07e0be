/*
 * A settings panel for a user target. For a new target, Accept resolves the typed name or numeric
 * ID to a user through the client and keeps that user's ID. For an existing target, the ID is
 * kept, the box is read-only, and Accept passes without a lookup. Initialize must run before
 * Accept, because Accept reaches the client through the owner form. For an existing target with no
 * known screen name, Initialize also fills the box from the client's user dictionary.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の設定部品：ユーザー
	/// </summary>
	public class ControlTargetSettingUser : UserControl, ITargetSettingControl
	{
		/// <summary>【p-s】オーナー画面</summary>
		private FormTargetSetting _Owner;
		/// <summary>【p】表示対象（新規ならnull）</summary>
		private FormTwitter.ViewProviderUser _ViewProvider;
		/// <summary>【p】ユーザーID（Acceptで決まる）</summary>
		private long _UserId;

		private TextBox textBoxScreenName;

		/// <summary>
		/// 新しいユーザーを追加する
		/// </summary>
		/// <param name="userName">ユーザー名の初期値(null可)</param>
		public ControlTargetSettingUser(string userName)
		{
			InitializeComponent();
			textBoxScreenName.Text = userName ?? "";
		}

		/// <summary>
		/// 既存のユーザーの設定（ユーザーは変えられない）
		/// </summary>
		public ControlTargetSettingUser(FormTwitter.ViewProviderUser viewProvider)
		{
			InitializeComponent();
			_ViewProvider = viewProvider;
			TargetUser target = (TargetUser)viewProvider.Target;
			_UserId = target.UserId;
			// The numeric ID is shown until a screen name is known.
			textBoxScreenName.Text = target.ScreenName ?? target.UserId.ToString();
			textBoxScreenName.ReadOnly = true;
		}

		/// <summary>ユーザーID</summary>
		public long UserId { get { return _UserId; } }

		public FormTwitter.ViewProviderTarget ViewProvider { get { return _ViewProvider; } }
		public string Title { get { return textBoxScreenName.Text.Trim().Length == 0 ? "ユーザー" : textBoxScreenName.Text.Trim(); } }
		public string Description { get { return "指定したユーザーのツイートが抽出されます。\r\nユーザー宛のツイートと自分関連のツイートも別に抽出されます。"; } }
		public string PointDescriptionA { get { return "ユーザーのツイートに対する処理"; } }
		public string PointDescriptionB { get { return "知らないユーザー宛のツイートに対する処理"; } }
		public string PointDescriptionC { get { return "返信に対する処理"; } }

		public void Initialize(FormTargetSetting owner)
		{
			_Owner = owner;
			// 名前がまだ分からない取得対象は、取得済みのユーザー情報から名前を出す
			OdbUser ou;
			if (_ViewProvider != null && ((TargetUser)_ViewProvider.Target).ScreenName == null
				&& owner.FormTwitter.Client.UserDic.TryGetValue(_UserId, out ou))
			{
				textBoxScreenName.Text = ou.ScreenName;
			}
		}

		/// <summary>
		/// 新規ならユーザー名からユーザーIDを取得する（取得できなければ閉じない）
		/// </summary>
		public bool Accept()
		{
			if (_ViewProvider != null)
				return true;
			// The main form converts the text first. An all-digit result is then looked up as an
			// ID, so a screen name made only of digits is treated as an ID: "12345" is looked up
			// as user 12345.
			string name = _Owner.FormTwitter.ConvertToSimpleScreenName(textBoxScreenName.Text);
			long id;
			OdbUser ou = null;
			// A failed lookup throws, which keeps the dialog open and shows the error text.
			try
			{
				if (long.TryParse(name, out id))
					_Owner.FormTwitter.Client.TryGetAndAddUser(id, out ou);
				else if (name.Length > 0)
					_Owner.FormTwitter.Client.TryGetAndAddUser(name, out ou);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "ユーザー情報の取得に失敗しました。\n" + ex.Message, "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			// Covers both empty input, where no lookup is made, and a lookup that found no user.
			if (ou == null)
			{
				MessageBox.Show(this, "ユーザーが見つかりませんでした。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			_UserId = ou.Id;
			return true;
		}

		public void Cancel()
		{
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label label = new Label();
			label.Text = "ユーザー名(@なし)";
			label.AutoSize = true;
			label.Location = new Point(0, 3);
			textBoxScreenName = new TextBox();
			textBoxScreenName.Location = new Point(110, 0);
			textBoxScreenName.Width = 240;
			this.Controls.Add(label);
			this.Controls.Add(textBoxScreenName);
			this.Name = "ControlTargetSettingUser";
			this.Size = new Size(360, 26);
			this.ResumeLayout(false);
		}
	}
}
