/*
 * A window listing follow relationships. SetLists merges the followed IDs, the follower IDs and
 * four optional change lists into one row per user. Each row is labelled as mutual, one-way in
 * either direction, or neither, and changed users are highlighted at the top. Names come from the
 * client's user dictionary when present; otherwise the numeric ID is shown. Double-clicking a
 * single row asks the main form to show that user, using the ID kept in the row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// フォロー・フォロワー一覧。相互/片思い/片思われの別と、前回からの増減を表示する
	/// 行をダブルクリックするとそのユーザーのツイート一覧を表示する
	/// </summary>
	public class FormFriendsAndFollowers : Form
	{
		private FormTwitter _Owner;

		private Label labelSummary;
		private ListView listView;

		public FormFriendsAndFollowers(FormTwitter owner)
		{
			_Owner = owner;
			InitializeComponent();
		}

		/// <summary>
		/// 一覧を設定する
		/// </summary>
		/// <param name="screenName">誰の一覧か</param>
		/// <param name="friends">フォローしているユーザーID</param>
		/// <param name="followers">フォローされているユーザーID</param>
		/// <param name="newFollowers">新しいフォロワー（null可）</param>
		/// <param name="lostFollowers">いなくなったフォロワー（null可）</param>
		/// <param name="newFriends">新しくフォローしたユーザー（null可）</param>
		/// <param name="lostFriends">フォローをやめたユーザー（null可）</param>
		internal void SetLists(string screenName, IEnumerable<long> friends, IEnumerable<long> followers,
			List<long> newFollowers, List<long> lostFollowers, List<long> newFriends, List<long> lostFriends)
		{
			// The sets remove duplicate IDs, so the summary counts distinct users.
			var friendSet = new HashSet<long>(friends);
			var followerSet = new HashSet<long>(followers);
			var changes = new Dictionary<long, string>();
			// AddChange overwrites entries, so an ID found in several lists keeps the last text.
			// For example, an ID in both newFollowers and newFriends shows "フォローした".
			AddChange(changes, newFollowers, "フォローされた");
			AddChange(changes, lostFollowers, "フォローが外れた");
			AddChange(changes, newFriends, "フォローした");
			AddChange(changes, lostFriends, "フォローをやめた");

			// The rows are friends first, then followers not already added, then changed IDs found
			// in neither set (such as a lost follower), so each ID appears exactly once.
			var all = new List<long>(friendSet);
			foreach (long id in followerSet) { if (!friendSet.Contains(id)) all.Add(id); }
			foreach (long id in changes.Keys) { if (!friendSet.Contains(id) && !followerSet.Contains(id)) all.Add(id); }

			Text = "フォロー一覧 - " + screenName;
			labelSummary.Text = string.Format("フォロー {0} / フォロワー {1} / 変化 {2}", friendSet.Count, followerSet.Count, changes.Count);
			listView.BeginUpdate();
			listView.Items.Clear();
			foreach (long id in all)
			{
				bool friend = friendSet.Contains(id);
				bool follower = followerSet.Contains(id);
				// "-" can only occur for users present solely in the change lists.
				string kind = friend ? (follower ? "相互フォロー" : "フォローしてる") : (follower ? "フォローされてる" : "-");
				string name = id.ToString();
				string sname = "";
				OdbUser ou;
				if (_Owner.Client.UserDic.TryGetValue(id, out ou))
				{
					name = ou.Name;
					sname = ou.ScreenName;
				}
				string change;
				changes.TryGetValue(id, out change);
				ListViewItem item = new ListViewItem(new string[] { sname, name, kind, change ?? "" });
				item.Tag = id;
				if (change != null) { item.BackColor = Color.LightYellow; }
				// Inserting at 0 puts changed rows on top, but in reverse of their order in all.
				if (change != null) { listView.Items.Insert(0, item); } else { listView.Items.Add(item); }
			}
			listView.EndUpdate();
		}

		private static void AddChange(Dictionary<long, string> changes, List<long> ids, string text)
		{
			if (ids == null) return;
			foreach (long id in ids) { changes[id] = text; }
		}

		private void listView_DoubleClick(object sender, EventArgs e)
		{
			if (listView.SelectedItems.Count == 1)
			{
				// Tag holds a boxed long, so the unboxing cast must stay long.
				_Owner.ShowUser((long)listView.SelectedItems[0].Tag, true);
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Text = "フォロー一覧";
			this.ClientSize = new Size(520, 400);
			labelSummary = new Label();
			labelSummary.Dock = DockStyle.Top;
			labelSummary.Height = 20;
			listView = new ListView();
			listView.Dock = DockStyle.Fill;
			listView.View = View.Details;
			listView.FullRowSelect = true;
			listView.Columns.Add("ScreenName", 120);
			listView.Columns.Add("名前", 150);
			listView.Columns.Add("関係", 110);
			listView.Columns.Add("変化", 110);
			listView.DoubleClick += new EventHandler(listView_DoubleClick);
			this.Controls.Add(listView);
			this.Controls.Add(labelSummary);
			this.ResumeLayout(false);
		}
	}
}
