using System;
using System.ComponentModel;
using MISAZO.Utility;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using MISAZO.Controls;
using MISAZO.BouyomiChanApp;
using System.Runtime.CompilerServices;

namespace TwitterClientApp.Model
{
	//更新したユーザーの情報
	public class UserUpdateEventArgs : EventArgs
	{
		private UserUpdateInformation _Information;
		public UserUpdateInformation Information
		{
			get { return _Information; }
		}

		public UserUpdateEventArgs(UserUpdateInformation information)
		{
			this._Information = information;
		}
	}
	/// <summary>
	/// Describes one changed profile field of a user, with its old and new value and how the user
	/// relates to this client.
	/// </summary>
	public class UserUpdateInformation
	{
		public enum Kind
		{
			ScreenName,
			Name,
			Description,
			Url,
			ProfileImageUrl,

			Lang,
			Location,
			TimeZone,
			UtcOffset,
			FollowersCount,
			FriendsCount,
			ListedCount,
			Protected,
			Verified,
			GeoEnabled,
			ContributorsEnabled,
		}

		OdbUser _User;
		public OdbUser User { get { return _User; } }
		Kind _UpdateKind;
		public Kind UpdateKind { get { return _UpdateKind; } }
		object _PrvValue;
		public object PrvValue { get { return _PrvValue; } }
		object _NewValue;
		public object NewValue { get { return _NewValue; } }
		bool _IsTargetUser;
		public bool IsTargetUser { get { return _IsTargetUser; } }
		bool _IsFriend;
		public bool IsFriend { get { return _IsFriend; } }
		bool _IsFollower;
		public bool IsFollower { get { return _IsFollower; } }
		public UserUpdateInformation(
			TwitterClient client,
			OdbUser user,
			Kind updateKind,
			object prvValue,
			object newValue)
		{
			_User = user;
			_UpdateKind = updateKind;
			_PrvValue = prvValue;
			_NewValue = newValue;
			// The relation flags are captured when the object is built and are not refreshed
			// later.
			_IsTargetUser = client.TargetUsers.ContainsKey(_User.Id);
			_IsFriend = client.Setting.Friends.Contains(_User.Id);
			_IsFollower = client.Setting.Followers.Contains(_User.Id);

		}
	}
	public class TargetEventArgs : EventArgs
	{
		Target _Target;
		public Target Target { get { return _Target; } }
		public TargetEventArgs(Target target)
		{
			this._Target = target;
		}
	}
	public class TargetExceptionEventArgs : TargetEventArgs
	{
		Exception _Exception;
		public Exception Exception { get { return _Exception; } }
		public TargetExceptionEventArgs(Target target, Exception exception)
			: base(target)
		{
			this._Exception = exception;
		}
	}

	public class OdbStatusEventArgs : EventArgs
	{
		OdbStatus _Status;
		public OdbStatus Status { get { return _Status; } }
		public OdbStatusEventArgs(OdbStatus status)
		{
			this._Status = status;
		}
	}
	public class OdbDirectMessageEventArgs : EventArgs
	{
		OdbDirectMessage _DirectMessage;
		public OdbDirectMessage DirectMessage { get { return _DirectMessage; } }
		public OdbDirectMessageEventArgs(OdbDirectMessage directMessage)
		{
			this._DirectMessage = directMessage;
		}
	}
	public class OdbUserEventArgs : EventArgs
	{
		OdbUser _User;
		public OdbUser User { get { return _User; } }
		public OdbUserEventArgs(OdbUser user)
		{
			this._User = user;
		}
	}
	public class OdbUserShortEventArgs : EventArgs
	{
		OdbUserShort _User;
		public OdbUserShort User { get { return _User; } }
		public OdbUserShortEventArgs(OdbUserShort user)
		{
			this._User = user;
		}
	}
	/// <summary>
	/// Carries a new post to handlers; the open and talk points and the alert flag can be set by
	/// handlers, and the rest is fixed at construction.
	/// </summary>
	public class OdbStatusAddedEventArgs : EventArgs
	{
		OdbStatus _Status;
		bool _AboutMe;
		bool _IsTargetUser;
		bool _IsFriend;
		bool _IsFollower;
		string _NormalizeText;
		int _OpenPoint;
		int _TalkPoint;
		bool _DisableAlert;

		public OdbStatus Status { get { return _Status; } }
		public bool AboutMe { get { return _AboutMe; } }
		public bool IsTargetUser { get { return _IsTargetUser; } }
		public bool IsFriend { get { return _IsFriend; } }
		public bool IsFollower { get { return _IsFollower; } }
		public string NormalizeText { get { return _NormalizeText; } }
		public int OpenPoint { get { return _OpenPoint; } set { _OpenPoint = value; } }
		public int TalkPoint { get { return _TalkPoint; } set { _TalkPoint = value; } }
		public bool DisableAlert { get { return _DisableAlert; } set { _DisableAlert = value; } }

		public OdbStatusAddedEventArgs(OdbStatus status, TwitterClient client, bool disableAlert)
		{
			// Reads User.Id, so a post without a user makes this constructor throw.
			long id = status.User.Id;
			this._Status = status;
			// Text is normalized once here so handlers can compare against the same form.
			this._NormalizeText = StringUtility.Unify(_Status.TextEx);
			this._AboutMe = client.CheckStatusAboutMe(_Status);
			this._IsTargetUser = client.TargetUsers.ContainsKey(id);
			this._IsFriend = client.Setting.Friends.Contains(id);
			this._IsFollower = client.Setting.Followers.Contains(id);
			this._DisableAlert = disableAlert;
		}
	}
	public class OdbStatusOpenedEventArgs : EventArgs
	{
		OdbStatus _Status;
		public OdbStatus Status { get { return _Status; } }

		public OdbStatusOpenedEventArgs(OdbStatus status, TwitterClient client)
		{
			this._Status = status;
		}
	}

	public class OdbDirectMessageAddedEventArgs : EventArgs
	{
		OdbDirectMessage _DirectMessage;
		int _OpenPoint;
		int _TalkPoint;
		bool _DisableAlert;

		public OdbDirectMessage DirectMessage { get { return _DirectMessage; } }
		public int OpenPoint { get { return _OpenPoint; } set { _OpenPoint = value; } }
		public int TalkPoint { get { return _TalkPoint; } set { _TalkPoint = value; } }
		public bool DisableAlert { get { return _DisableAlert; } set { _DisableAlert = value; } }

		/// <summary>
		/// The client argument is not used; the open and talk points start at zero.
		/// </summary>
		public OdbDirectMessageAddedEventArgs(OdbDirectMessage directMessage, TwitterClient client, bool disableAlert)
		{
			this._DirectMessage = directMessage;
			this._DisableAlert = disableAlert;
		}
	}
	public class OdbDirectMessageOpenedEventArgs : EventArgs
	{
		OdbDirectMessage _DirectMessage;
		public OdbDirectMessage DirectMessage { get { return _DirectMessage; } }

		public OdbDirectMessageOpenedEventArgs(OdbDirectMessage directMessage, TwitterClient client)
		{
			this._DirectMessage = directMessage;
		}
	}

	public class TwitterStatusListEventArgs : EventArgs
	{
		TwitterStatus[] _Items;
		public TwitterStatus[] Items
		{
			get { return _Items; }
		}
		public TwitterStatusListEventArgs(TwitterStatus[] items)
		{
			this._Items = items;
		}
	}

	public class TalkEventArgs : EventArgs
	{
		public int _TalkTaskId;
		public object _TalkItem;
		public int TalkTaskId
		{
			get { return _TalkTaskId; }
		}
		public object TalkItem
		{
			get { return _TalkItem; }
		}
		public TalkEventArgs( int taskId, object item )
		{
			_TalkTaskId = taskId;
			_TalkItem = item;
		}
	}

}
