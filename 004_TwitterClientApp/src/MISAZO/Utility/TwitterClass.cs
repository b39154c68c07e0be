using System;
using System.Collections.Generic;
using System.Globalization;
using MISAZO.JsonParser;
using System.Web;

namespace MISAZO.Utility
{
	#region -- EventArgs --


	#region "イベントハンドラ"
	// TwitterクラスではユーザストリーミングAPIと
	// 通常のAPIを同時にユーザが使うことを担保するため、
	// イベントハンドラでロックすると負荷がかかりすぎてしまう・・・

	/// <summary>
	/// つぶやきモニターイベント引数(Streaming専用モニターイベント)
	/// Twitterのユーザー状態が変化した場合に発火するイベント
	/// </summary>
	public class TwitterStatusReceivedEventArgs : EventArgs
	{
		/// <summary>
		/// Twitterのステータスを検出した場合にそのステータス型(クラス)を返す
		/// </summary>
		public TwitterStatus Status;


		public TwitterStatusReceivedEventArgs(TwitterStatus status)
		{ 
			Status = status; 
		}
	}

	/// <summary>
	/// つぶやき削除モニターイベント引数(Streaming専用モニターイベント)
	/// Twitterのユーザー状態が変化した場合に発火するイベント
	/// </summary>
	public class TwitterDeleteReceivedEventArgs : EventArgs
	{
		/// <summary>
		/// Twitterの削除情報を検出した場合にその削除型(クラス)を返す
		/// </summary>
		public TwitterDelete Delete;


		public TwitterDeleteReceivedEventArgs(TwitterDelete delete)
		{ 
			Delete = delete; 
		}
	}

	/// <summary>
	/// 制限通知モニターイベント引数(Streaming専用モニターイベント)
	/// Twitterの制限通知が指示された場合に発火するイベント
	/// </summary>
	public class TwitterLimitReceivedEventArgs: EventArgs
	{
		/// <summary>
		/// Twitterの制限通知情報を検出した場合にその制限型(クラス)を返す
		/// </summary>
		public TwitterLimit Limit;


		public TwitterLimitReceivedEventArgs(TwitterLimit limit)
		{ 
			Limit = limit; 
		}
	}

	/// <summary>
	/// 切断検出イベント引数(Streaming専用イベント)
	/// </summary>
	public class TwitterDisconnectedEventArgs : EventArgs
	{
		/// <summary>
		/// 例外情報
		/// </summary>
		public Exception Exception;


		/// <summary>
		/// ex is either a caught exception or one of the shared KeepAlive or Disconnect instances
		/// below. The streaming class passes those instances themselves, so handlers can tell the
		/// cause by reference comparison.
		/// </summary>
		public TwitterDisconnectedEventArgs(Exception ex)
		{ 
			Exception = ex;
		}


		/// <summary>
		/// キープアライブ（システムエラー由来の例外）
		/// 応答しなくなっており、切断扱いとして遷移している場合のエラーです。
		/// </summary>
		public static readonly System.Net.WebException KeepAlive
			= new System.Net.WebException("KeepAliveのチェックで切断を検出しました");


		/// <summary>
		/// 切断（システムエラー由来の例外）
		/// ネットワークが障害を起こした、もしくはTwitter社が切断した場合のエラーです。
		/// </summary>
		public static readonly System.Net.WebException Disconnect
			= new System.Net.WebException("コネクションが切断されました");
	}

	/// <summary>
	/// ストリーミングエラーイベント引数(Streaming専用イベント)
	/// </summary>
	public class TwitterStreamingErrorEventArgs : EventArgs
	{
		/// <summary>
		/// 例外情報
		/// </summary>
		public Exception Exception;

		/// <summary>
		/// エラーの場所を特定する情報
		/// </summary>
		public string ErrorText;

		/// <summary>
		/// 例外発生原因を特定するデータ
		/// </summary>
		public object ErrorData;


		/// <summary>
		/// The streaming class passes the shared DataParse instance as ex, the failed text plus the
		/// exception details as text, and null as data.
		/// </summary>
		public TwitterStreamingErrorEventArgs(
			Exception ex, string text, object data)
		{
			Exception = ex;
			ErrorText = text;
			ErrorData = data;
		}


		#region "例外データ定義"
		/// <summary>
		/// パースに失敗しました（システムエラー由来の例外）
		/// </summary>
		public static readonly Exception DataParse = new System.Exception("パースに失敗しました");


		/// <summary>
		/// 未確認のタグを検出しました（システムエラー由来の例外）
		/// </summary>
		public static readonly Exception UnknownTag
			= new System.Exception("未確認のタグを検出しました(読み飛ばしました)");
		#endregion
	}
	#endregion


	#region "公開エンティティ"

	/// <summary>
	/// Status属性
	/// </summary>
	public class TwitterStatus
	{
		/// <summary>
		/// 状態ID
		/// </summary>
		public long Id;

		/// <summary>
		/// 発言日時
		/// </summary>
		public DateTime CreatedAt;

		/// <summary>
		/// 投稿文
		/// </summary>
		public string Text;

		/// <summary>
		/// 投稿に使用したツール
		/// </summary>
		public string Source;

		/// <summary>
		/// 140文字以上の投稿の場合true
		/// </summary>
		public bool Truncated;

		/// <summary>
		/// お気に入り済みの場合true
		/// </summary>
		public bool Favorited;

		/// <summary>
		/// リツイート済みの場合true
		/// </summary>
		public bool Retweeted;

		/// <summary>
		/// リツイート数
		/// </summary>
		public int RetweetCount;

		/// <summary>
		/// 返信先のつぶやきID
		/// </summary>
		public long InReplyToStatusId;

		/// <summary>
		/// 返信先のユーザーID
		/// </summary>
		public long InReplyToUserId;

		/// <summary>
		/// 返信先のユーザー名
		/// </summary>
		public string InReplyToScreenName;

		/// <summary>
		/// つぶやいたユーザー
		/// </summary>
		public TwitterUser User;

		/// <summary>
		/// リツイート元のつぶやき
		/// </summary>
		public TwitterStatus RetweetedStatus;

		/// <summary>
		/// ジオタグ情報
		/// </summary>
		public TwitterGeo Geo;

		/// <summary>
		/// ジオタグ座標
		/// </summary>
		public TwitterGeo Coordinates;


		/// <summary>
		/// This lets code in this assembly create an instance without JSON, with every field at its
		/// default.
		/// </summary>
		internal TwitterStatus()
		{
		}


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">Twitterの状態を示すstatus属性(Jsonタグ)</param>
		public TwitterStatus(JsonObject tag)
		{
			// Keys with a JSON null are skipped and unknown keys are ignored, so absent values
			// keep their defaults: 0, false, null or DateTime.MinValue.
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				// 情報を取得(小文字で取得することが大事)
				// 通常のキーは数値、文字列、真偽値
				// 数値は整数(int)、桁あふれの発生する桁数、浮動小数点(double)
				switch (tagPair.Key)
				{
					case "id":
						Id = tagPair.Value.Long;
						break;

					// If parsing fails, TryParseExact sets CreatedAt to DateTime.MinValue and no
					// error is raised. The text carries an offset and DateTimeStyles.None is used,
					// so a successful result is adjusted to local time.
					case "created_at":
						//created_at": "Sat Oct 23 13:15:36 +0000 2010" <- Twitter API-Docより
						DateTime.TryParseExact(
							tagPair.Value.String, "ddd MMM dd HH:mm:ss zzzz yyyy",
							WebTwitter._Culture, DateTimeStyles.None, out CreatedAt);
						break;

					case "text":
						Text = tagPair.Value.String;
						break;

					case "source":
						Source = tagPair.Value.String;
						break;

					case "truncated":
						Truncated = tagPair.Value.Bool;
						break;

					case "favorited":
						Favorited = tagPair.Value.Bool;
						break;

					case "retweeted":
						Retweeted = tagPair.Value.Bool;
						break;

					case "retweet_count":
						switch (tagPair.Value.Kind)
						{
							case JsonKind.Int:
								RetweetCount = tagPair.Value.Int;
								break;
							case JsonKind.String:
								// The string form may carry a "+", for example "100+" becomes 100.
								// An unparsable string leaves 0. Kinds other than Int and String
								// leave the field untouched.
								int.TryParse(tagPair.Value.String.Replace("+", ""), out RetweetCount);
								break;
						}
						break;

					case "in_reply_to_status_id":
						InReplyToStatusId = tagPair.Value.Long;
						break;

					case "in_reply_to_user_id":
						InReplyToUserId = tagPair.Value.Long;
						break;

					case "in_reply_to_screen_name":
						InReplyToScreenName = tagPair.Value.String;
						break;

					case "user":
						// The nested user is parsed in full by TwitterUser, with the same null and
						// unknown-key rules.
						User = new TwitterUser(tagPair.Value as JsonObject);
						break;

					case "retweeted_status":
						// The nested status is built by this same constructor, so how deep it goes
						// depends only on the input.
						RetweetedStatus = new TwitterStatus(tagPair.Value as JsonObject);
						break;

					case "geo":
						Geo = new TwitterGeo(tagPair.Value as JsonObject);
						break;

					case "coordinates":
						Coordinates = new TwitterGeo(tagPair.Value as JsonObject);
						break;
				}
			}
		}
	}


	/// <summary>
	/// DirectMessage属性
	/// </summary>
	public class TwitterDirectMessage
	{
		/// <summary>
		/// ダイレクトメッセージID
		/// </summary>
		public long Id;

		/// <summary>
		/// 送信者
		/// </summary>
		public long SenderId;

		/// <summary>
		/// 送信文
		/// </summary>
		public string Text;

		/// <summary>
		/// 受信者
		/// </summary>
		public long RecipientId;

		/// <summary>
		/// ダイレクトメッセージを送った日時
		/// </summary>
		public DateTime CreatedAt;

		/// <summary>
		/// 送信者のユーザー名
		/// </summary>
		public string SenderScreenName;

		/// <summary>
		/// 受信者のユーザー名
		/// </summary>
		public string RecipientScreenName;

		/// <summary>
		/// 送信者
		/// </summary>
		public TwitterUser Sender;

		/// <summary>
		/// 受信者
		/// </summary>
		public TwitterUser Recipient;


		internal TwitterDirectMessage()
		{
		}


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">ダイレクトメッセージのJsonObject形式</param>
		public TwitterDirectMessage(JsonObject tag)
		{
			// As in TwitterStatus, null values are skipped and unknown keys are ignored.
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				switch (tagPair.Key)
				{
					case "id":
						Id = tagPair.Value.Long;
						break;

					case "sender_id":
						SenderId = tagPair.Value.Long;
						break;

					case "text":
						Text = tagPair.Value.String;
						break;

					case "recipient_id":
						RecipientId = tagPair.Value.Long;
						break;

					// This uses the same format and failure rule as TwitterStatus.CreatedAt.
					case "created_at":
						//created_at": "Sat Oct 23 13:15:36 +0000 2010" <- Twitter API-Docより
						DateTime.TryParseExact(
							tagPair.Value.String, "ddd MMM dd HH:mm:ss zzzz yyyy",
							WebTwitter._Culture, DateTimeStyles.None, out CreatedAt);
						break;

					case "sender_screen_name":
						SenderScreenName = tagPair.Value.String;
						break;

					case "recipient_screen_name":
						RecipientScreenName = tagPair.Value.String;
						break;

					case "sender":
						Sender = new TwitterUser(tagPair.Value as JsonObject);
						break;

					case "recipient":
						Recipient = new TwitterUser(tagPair.Value as JsonObject);
						break;
				}
			}
		}
	}


	/// <summary>
	/// Delete属性
	/// </summary>
	public class TwitterDelete
	{
		/// <summary>
		/// 状態ID
		/// </summary>
		public long StatusId;

		/// <summary>
		/// ユーザID
		/// </summary>
		public long UserId;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">Delete属性</param>
		public TwitterDelete(JsonObject tag)
		{
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				switch (tagPair.Key)
				{
					case "status":
						// Only the nested "status" object is read. For example,
						// {"status":{"id":1234,"user_id":56}} gives StatusId 1234 and UserId 56,
						// and other keys are ignored.
						foreach (KeyValuePair<string, JsonItem> stPair in tagPair.Value.Object)
						{
							if (stPair.Value.Kind == JsonKind.Null)
								continue;
							switch (stPair.Key)
							{
								case "id":
									StatusId = stPair.Value.Long;
									break;

								case "user_id":
									UserId = stPair.Value.Long;
									break;
							}
						}
						break;
				}
			}
		}
	}


	/// <summary>
	/// Limit属性
	/// </summary>
	public class TwitterLimit
	{
		/// <summary>
		/// 制限ですり抜けたつぶやきの数
		/// </summary>
		public int Track;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">Limit属性</param>
		public TwitterLimit(JsonObject tag)
		{
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				switch (tagPair.Key)
				{
					case "track":
						// For example, {"track":42} gives Track 42. The streaming class copies
						// this value into its Limit property.
						Track = tagPair.Value.Int;
						break;
				}
			}
		}
	}


	/// <summary>
	/// User属性
	/// </summary>
	public class TwitterUser
	{
		/// <summary>
		/// ユーザーID
		/// </summary>
		public long Id;

		/// <summary>
		/// ユーザー登録日
		/// </summary>
		public DateTime CreatedAt;

		/// <summary>
		/// ユーザー名
		/// </summary>
		public string ScreenName;

		/// <summary>
		/// 表示名
		/// </summary>
		public string Name;

		/// <summary>
		/// 住所を書いていることが多いが、実際には適当に好きなことを書く人が多い
		/// </summary>
		public string Location;

		/// <summary>
		/// プロフィール
		/// </summary>
		public string Description;

		/// <summary>
		/// URL
		/// </summary>
		public string Url;

		/// <summary>
		/// ユーザーに設定されたアイコン
		/// </summary>
		public string ProfileImageUrl;

		/// <summary>
		/// つぶやきを非公開にしているかどうか
		/// </summary>
		public bool Protected;

		/// <summary>
		/// 通知設定
		/// </summary>
		public bool Notifications;

		/// <summary>
		/// 公式が認証したユーザかどうか
		/// </summary>
		public bool Verified;

		/// <summary>
		/// 位置情報を有効にして投稿しているかどうか
		/// </summary>
		public bool GeoEnabled;

		/// <summary>
		/// フォローしているかどうか
		/// </summary>
		public bool Following;

		/// <summary>
		/// フォロワー数
		/// </summary>
		public int FollowersCount;

		/// <summary>
		/// フォロー数
		/// </summary>
		public int FriendsCount;

		/// <summary>
		/// リストに追加されている数
		/// </summary>
		public int ListedCount;

		/// <summary>
		/// お気に入り数
		/// </summary>
		public int FavouritesCount;

		/// <summary>
		/// つぶやき数
		/// </summary>
		public int StatusesCount;

		/// <summary>
		/// UTCからのオフセット
		/// </summary>
		public int UtcOffset;

		/// <summary>
		/// タイムゾーン
		/// </summary>
		public string TimeZone;

		/// <summary>
		/// プロフィール背景画像を設定しているか
		/// </summary>
		public bool ProfileUseBackgroundImage;

		/// <summary>
		/// 背景画像をタイル状表示するかどうか
		/// </summary>
		public bool ProfileBackgroundTile;

		/// <summary>
		/// 背景画像のURL
		/// </summary>
		public string ProfileBackgroundImageUrl;

		/// <summary>
		/// 背景"塗"色
		/// </summary>
		public string ProfileBackgroundColor;

		/// <summary>
		/// 文字色
		/// </summary>
		public string ProfileTextColor;

		/// <summary>
		/// ハイパーリンク"文"字色
		/// </summary>
		public string ProfileLinkColor;

		/// <summary>
		/// サイドバー背景色
		/// </summary>
		public string ProfileSidebarFillColor;

		/// <summary>
		/// サイドバー枠線色
		/// </summary>
		public string ProfileSidebarBorderColor;

		/// <summary>
		/// 言語コード
		/// </summary>
		public string Lang;

		/// <summary>
		/// 属しているグループがcontributors指定されているかどうか
		/// </summary>
		public bool ContributorsEnabled;

		/// <summary>
		/// インラインメディアをすべて表示するかどうか
		/// </summary>
		public bool ShowAllInlineMedia;


		internal TwitterUser()
		{
		}


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">ユーザー情報のJsonObject形式</param>
		public TwitterUser(JsonObject tag)
		{
			// Null values are skipped, so for example "utc_offset": null leaves UtcOffset at 0.
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				// 情報を取得(小文字で取得することが大事)
				// 通常のキーは数値、文字列、真偽値
				// 数値は整数(int)、桁あふれの発生する桁数、浮動小数点(double)
				switch (tagPair.Key)
				{
					case "id":
						Id = tagPair.Value.Long;
						break;

					case "screen_name":
						ScreenName = tagPair.Value.String;
						break;

					case "name":
						Name = tagPair.Value.String;
						break;

					case "location":
						Location = tagPair.Value.String;
						break;

					case "description":
						Description = tagPair.Value.String;
						break;

					case "profile_image_url":
						ProfileImageUrl = tagPair.Value.String;
						break;

					case "url":
						Url = tagPair.Value.String;
						break;

					case "protected":
						Protected = tagPair.Value.Bool;
						break;

					case "notifications":
						Notifications = tagPair.Value.Bool;
						break;

					case "verified":
						Verified = tagPair.Value.Bool;
						break;

					case "following":
						Following = tagPair.Value.Bool;
						break;

					case "followers_count":
						FollowersCount = tagPair.Value.Int;
						break;

					case "friends_count":
						FriendsCount = tagPair.Value.Int;
						break;

					case "favourites_count":
						FavouritesCount = tagPair.Value.Int;
						break;

					case "listed_count":
						ListedCount = tagPair.Value.Int;
						break;

					case "statuses_count":
						StatusesCount = tagPair.Value.Int;
						break;

					case "profile_use_background_image":
						ProfileUseBackgroundImage = tagPair.Value.Bool;
						break;

					case "profile_background_tile":
						ProfileBackgroundTile = tagPair.Value.Bool;
						break;

					case "profile_background_image_url":
						ProfileBackgroundImageUrl = tagPair.Value.String;
						break;

					case "profile_background_color":
						ProfileBackgroundColor = tagPair.Value.String;
						break;

					case "profile_text_color":
						ProfileTextColor = tagPair.Value.String;
						break;

					case "profile_link_color":
						ProfileLinkColor = tagPair.Value.String;
						break;

					case "profile_sidebar_fill_color":
						ProfileSidebarFillColor = tagPair.Value.String;
						break;

					case "profile_sidebar_border_color":
						ProfileSidebarBorderColor = tagPair.Value.String;
						break;

					// This uses the same format and failure rule as TwitterStatus.CreatedAt.
					case "created_at":
						DateTime.TryParseExact(
							tagPair.Value.String, "ddd MMM dd HH:mm:ss zzzz yyyy",
							WebTwitter._Culture, DateTimeStyles.None, out CreatedAt);
						break;

					case "utc_offset":
						UtcOffset = tagPair.Value.Int;
						break;

					case "time_zone":
						TimeZone = tagPair.Value.String;
						break;

					case "geo_enabled":
						GeoEnabled = tagPair.Value.Bool;
						break;

					case "lang":
						Lang = tagPair.Value.String;
						break;

					case "contributors_enabled":
						ContributorsEnabled = tagPair.Value.Bool;
						break;

					case "show_all_inline_media":
						ShowAllInlineMedia = tagPair.Value.Bool;
						break;
				}
			}
		}
	}


	/// <summary>
	/// RateLimit属性
	/// </summary>
	public class TwitterRateLimit
	{
		/// <summary>
		/// 最大回数
		/// </summary>
		public int HourlyLimit;

		/// <summary>
		/// Twitterのサーバー時刻を用いてTwitter社が決定したリセット日時の算出済情報
		/// </summary>
		public DateTime ResetTime;

		/// <summary>
		/// 残りの実行回数
		/// </summary>
		public int RemainingHits;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">RateLimit属性</param>
		public TwitterRateLimit(JsonObject tag)
		{
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				switch (tagPair.Key)
				{
					case "hourly_limit":
						HourlyLimit = tagPair.Value.Int;
						break;

					case "reset_time_in_seconds":
						// The seconds value is passed on as a long, and UnixTimeToDateTime does
						// the conversion.
						ResetTime = UnixTimeToDateTime.Parse(tagPair.Value.Long);
						break;

					case "remaining_hits":
						RemainingHits = tagPair.Value.Int;
						break;
				}
			}
		}
	}


	/// <summary>
	/// ジオタグ情報
	/// </summary>
	public class TwitterGeo
	{
		/// <summary>
		/// 文字列の種類
		/// </summary>
		public string GeoType;

		/// <summary>
		/// 緯度経度の位置情報
		/// </summary>
		public TwitterGeoRSS GeoRSS;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tag">ジオタグ情報のJsonObject形式</param>
		public TwitterGeo(JsonObject tag)
		{
			foreach (KeyValuePair<string, JsonItem> tagPair in tag.ObjectEx)
			{
				if (tagPair.Value.Kind == JsonKind.Null)
					continue;

				switch (tagPair.Key)
				{
					case "type":
						GeoType = tagPair.Value.String;
						break;

					case "coordinates":
						JsonArray array = tagPair.Value as JsonArray;
						// Coordinates are taken only from an array of exactly two numbers, the
						// first to X and the second to Y. Any other length leaves GeoRSS null.
						if (array.ArrayEx.Count == 2)
						{
							GeoRSS = new TwitterGeoRSS();

							GeoRSS.X = array[0].Double;
							GeoRSS.Y = array[1].Double;
						}
						break;
				}
			}
		}
	}


	/// <summary>
	/// 緯度経度の位置情報
	/// </summary>
	public class TwitterGeoRSS
	{
		/// <summary>
		/// 地軸
		/// </summary>
		public double X;

		/// <summary>
		/// 赤道
		/// </summary>
		public double Y;
	}


	/// <summary>
	/// ユーザー詳細情報を省略した簡易ステータス情報
	/// </summary>
	public class TwitterStatusShort
	{
		/// <summary>
		/// 状態ID
		/// </summary>
		public long Id;

		/// <summary>
		/// 発言日時
		/// </summary>
		public DateTime CreatedAt;

		/// <summary>
		/// 投稿文
		/// </summary>
		public string Text;

		/// <summary>
		/// 投稿に使用したツール
		/// </summary>
		public string Source;

		/// <summary>
		/// 日本語の場合ja。日本語以外ならfr、en、等の2文字の言語辞書
		/// </summary>
		public string IsoLanguageCode;

		/// <summary>
		/// ユーザーに設定されたアイコン
		/// </summary>
		public string ProfileImageUrl;

		/// <summary>
		/// つぶやいたユーザ名
		/// </summary>
		public string FromUser;

		/// <summary>
		/// つぶやいたユーザID
		/// </summary>
		public long FromUserId;

		/// <summary>
		/// つぶやいた対象のユーザ名
		/// </summary>
		public string ToUser;

		/// <summary>
		/// つぶやいた対象のユーザID
		/// </summary>
		public long ToUserId;

		/// <summary>
		/// つぶやきのメタデータ
		/// </summary>
		public string Metadata;

		/// <summary>
		/// ジオタグ情報の地軸情報
		/// </summary>
		public double GeoX;

		/// <summary>
		/// ジオタグ情報の赤道情報
		/// </summary>
		public double GeoY;


		internal TwitterStatusShort()
		{
		}


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="json">つぶやき状態情報のJsonObject形式</param>
		public TwitterStatusShort(JsonObject json)
		{
			string createdAt = null;
			// This loop has no JsonKind.Null skip. Each key is read through the TryGet helpers
			// instead.
			foreach (var pair in json.ObjectEx)
			{
				switch (pair.Key)
				{
					case "id":
						pair.Value.TryGetLong(ref this.Id); continue;
					case "created_at":
						if (pair.Value.TryGetString(ref createdAt))
							DateTime.TryParse(createdAt, out this.CreatedAt);
						continue;
					case "text":
						pair.Value.TryGetString(ref this.Text); continue;

					case "source":
						pair.Value.TryGetString(ref this.Source);

						if (this.Source != null)
						{
							// Jsonの変換意図解釈から対象外となったエスケープ制御文字の元に戻す
							Source = HttpUtility.HtmlDecode(Source);
						}
						continue;

					case "iso_language_code": pair.Value.TryGetString(ref this.IsoLanguageCode); continue;
					case "profile_image_url": pair.Value.TryGetString(ref this.ProfileImageUrl); continue;
					case "from_user":
						pair.Value.TryGetString(ref this.FromUser); continue;
					case "to_user":
						pair.Value.TryGetString(ref this.ToUser); continue;
					case "from_user_id":
						pair.Value.TryGetLong(ref this.FromUserId); continue;
					case "to_user_id":
						pair.Value.TryGetLong(ref this.ToUserId); continue;

					case "metadata":
						// 配下が空ハッシュのためにToStringする
						// 取得に失敗した場合もあり得るので、nullのままとする
						this.Metadata = pair.Value.ToString(); continue;
					case "geo":
						// 座標情報の形式が複数あるため、
						// Point形式で読めなかった場合は別の形式で読み込む
						if (pair.Value.Kind != JsonKind.Null)
						{
							bool readok = false;
							// Any exception while reading the Point form is swallowed so the
							// fallback below can run.
							try
							{
								// A geo object whose type is not "Point" goes to the fallback
								// without throwing.
								if (pair.Value["type"].String.Equals("Point"))
								{
									this.GeoX = pair.Value["coordinates"][0].Double;
									this.GeoY = pair.Value["coordinates"][1].Double;
									// readok is set only after both values are read, so a partial
									// Point read still leads to the fallback, and GeoX may already
									// hold the first value.
									readok = true;
								}
// ReSharper disable EmptyGeneralCatchClause
							}
							catch (Exception)
// ReSharper restore EmptyGeneralCatchClause
							{
							}
							finally
							{
								// The fallback runs in finally, and only when the Point read did
								// not finish. It takes the second element's own "coordinates" pair
								// from a four-element array. An exception thrown here is not
								// caught and leaves the constructor.
								if (!readok)
								{
									// Any other length leaves GeoX and GeoY unchanged, at 0 unless
									// the Point read set them.
									if (pair.Value["coordinates"].ArrayEx.Count == 4)
									{
										this.GeoX = pair.Value["coordinates"][1]["coordinates"][0].Double;
										this.GeoY = pair.Value["coordinates"][1]["coordinates"][1].Double;
									}
								}
							}
						}
						continue;
				}
			}
		}
	}


	#endregion
	#endregion
}
