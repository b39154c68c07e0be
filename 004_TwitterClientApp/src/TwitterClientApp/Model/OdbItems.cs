/*
 * Defines the records the Twitter client keeps in its object database: full users, short users,
 * statuses, direct messages and a block of item counts. Each record is built either from API data
 * by a constructor, or empty and then filled by DBRead. DBWrite writes a format version and then
 * the fields in a fixed order, and DBRead must read them back in that same order. Links to other
 * records are stored as their database positions and turned back into objects through DBHandle.DB.
 * Statuses add themselves to their author's StatusList and to the client's reply dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Threading;
using System.IO;
using System.ComponentModel;
using MISAZO.Utility;
using MISAZO.ObjectDB;

namespace TwitterClientApp.Model
{
    /// <summary>
    /// A full user record. Equality compares Id only, so two instances with the same Id but
    /// different profile data count as equal.
    /// </summary>
    public sealed class OdbUser : IOdbItem, IEquatable<OdbUser>
    {
        /// <summary>
        /// Written at the start of every record. Version 2 added ListedCount at the end of the
        /// record, and DBRead reads it only when the stored version is at least 2.
        /// </summary>
        public const ushort FormatVersion = 2;

        /// <summary>
        /// A counter shared by all OdbUser constructions. It is added to CreatedAt as ticks and
        /// cycles through 0..9999, so users built in a row with the same API timestamp get distinct
        /// values. For example, three users created at the same second get +0, +1 and +2 ticks. The
        /// largest shift, 9999 ticks, is just under one millisecond.
        /// </summary>
        static private int _AdjustCreatedAt;

        public long Id;
        public DateTime CreatedAt;
        public string ScreenName;
        public string Name;
        public string Location;
        public string Description;
        public string Url;
        public string ProfileImageUrl;
        public bool Protected;
        public bool Notifications;
        public bool Verified;
        public bool GeoEnabled;
        public bool Following;
        public int FollowersCount;
        public int FriendsCount;
        public int ListedCount;
        public int FavouritesCount;
        public int StatusesCount;
        public int UtcOffset;
        public string TimeZone;
        public string Lang;
        public bool ContributorsEnabled;

        /// <summary>
        /// The user's statuses, keyed by each status's CreatedAt.ToBinary(). In the database it is
        /// stored only as a position.
        /// </summary>
        public OdbSearchTreeLongKey<OdbStatus> StatusList;
        
        private OdbItemHandle _DBHandle;

        public OdbUser()
        {
        }

        /// <summary>
        /// Null strings from the API become empty strings here, so DBWrite and later readers get
        /// non-null text from this path.
        /// </summary>
        public OdbUser(TwitterUser tu, TwitterClient tc)
        {
            Id = tu.Id;
            CreatedAt = tu.CreatedAt.AddTicks(_AdjustCreatedAt);
            ScreenName = tu.ScreenName == null ? string.Empty : tu.ScreenName;
            Name = tu.Name == null ? string.Empty : tu.Name;
            Location = tu.Location == null ? string.Empty : tu.Location;
            Description = tu.Description == null ? string.Empty : tu.Description;
            Url = tu.Url == null ? string.Empty : tu.Url;
            ProfileImageUrl = tu.ProfileImageUrl == null ? string.Empty : tu.ProfileImageUrl;
            Protected = tu.Protected;
            Notifications = tu.Notifications;
            Verified = tu.Verified;
            GeoEnabled = tu.GeoEnabled;
            Following = tu.Following;
            FollowersCount = tu.FollowersCount;
            FriendsCount = tu.FriendsCount;
            FavouritesCount = tu.FavouritesCount;
            StatusesCount = tu.StatusesCount;
            UtcOffset = tu.UtcOffset;
            TimeZone = tu.TimeZone == null ? string.Empty : tu.TimeZone;
            Lang = tu.Lang == null ? string.Empty : tu.Lang;
            ContributorsEnabled = tu.ContributorsEnabled;
            ListedCount = tu.ListedCount;

            // The increment runs after CreatedAt has taken the current value, so this user uses
            // the value before the increment. After 9999 the counter resets to 0.
            if(++_AdjustCreatedAt >= 10000) {
                _AdjustCreatedAt = 0;
            }

            // Creates the status tree in the client's TweetDB and seeds it with a null entry at
            // long.MinValue and one at long.MaxValue. Every real key added later therefore falls
            // between two existing entries.
            StatusList = new OdbSearchTreeLongKey<OdbStatus>(tc.TweetDB, 64);
            StatusList.Add(long.MinValue, null);
            StatusList.Add(long.MaxValue, null);
        }


        #region インターフェイスメンバの実装

        public OdbItemHandle DBHandle
        {
            get { return _DBHandle; }
            set { _DBHandle = value; }
        }

        public void DBAdd()
        {
            // do nothing
        }

        public void DBRemove()
        {
            // do nothing
        }

        /// <summary>
        /// The field order here is the on-disk layout. StatusList goes out as its database
        /// position, and ListedCount is written last because version 2 appended it. Any new field
        /// must also go at the end, with a higher FormatVersion, so that older records still read
        /// correctly.
        /// </summary>
        public void DBWrite(System.IO.BinaryWriter writer)
        {
            writer.Write(FormatVersion);

            writer.Write(Id);
            writer.Write(CreatedAt.ToBinary());
            writer.Write(ScreenName == null ? string.Empty : ScreenName);
            writer.Write(Name == null ? string.Empty : Name);
            writer.Write(Location == null ? string.Empty : Location);
            writer.Write(Description == null ? string.Empty : Description);
            writer.Write(Url == null ? string.Empty : Url);
            writer.Write(ProfileImageUrl == null ? string.Empty : ProfileImageUrl);
            writer.Write(Protected);
            writer.Write(Notifications);
            writer.Write(Verified);
            writer.Write(GeoEnabled);
            writer.Write(Following);
            writer.Write(FollowersCount);
            writer.Write(FriendsCount);
            writer.Write(FavouritesCount);
            writer.Write(StatusesCount);
            writer.Write(UtcOffset);
            writer.Write(TimeZone == null ? string.Empty : TimeZone);
            writer.Write(Lang == null ? string.Empty : Lang);
            writer.Write(ContributorsEnabled);
            // StatusList and its DBHandle must both exist when this runs. Users built by the API
            // constructor always have the tree.
            writer.Write(StatusList.DBHandle.Position);
            writer.Write(ListedCount);
        }

        /// <summary>
        /// The reads mirror DBWrite field by field. The DBHandle must be assigned before this call,
        /// because the StatusList position is resolved through _DBHandle.DB.
        /// </summary>
        public void DBRead(System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadUInt16();
            Id = reader.ReadInt64();
            CreatedAt = DateTime.FromBinary(reader.ReadInt64());
            ScreenName = reader.ReadString();
            Name = reader.ReadString();
            Location = reader.ReadString();
            Description = reader.ReadString();
            Url = reader.ReadString();
            ProfileImageUrl = reader.ReadString();
            Protected = reader.ReadBoolean();
            Notifications = reader.ReadBoolean();
            Verified = reader.ReadBoolean();
            GeoEnabled = reader.ReadBoolean();
            Following = reader.ReadBoolean();
            FollowersCount = reader.ReadInt32();
            FriendsCount = reader.ReadInt32();
            FavouritesCount = reader.ReadInt32();
            StatusesCount = reader.ReadInt32();
            UtcOffset = reader.ReadInt32();
            TimeZone = reader.ReadString();
            Lang = reader.ReadString();
            ContributorsEnabled = reader.ReadBoolean();
            long statusList = reader.ReadInt64();

            // Version 1 records end after the StatusList position, so ListedCount stays 0 for
            // them.
            if (version >= 2)
            {
                ListedCount = reader.ReadInt32();
            }

            // The tree is resolved only after every field has been read, turning the stored
            // position back into the tree object.
            StatusList = _DBHandle.DB.GetItem<OdbSearchTreeLongKey<OdbStatus>>(statusList);
        }
        #endregion

        #region IEquatable<OdbUser> メンバ

        public bool Equals(OdbUser other)
        {
            if (other == null) 
            {
                return false;
            }
            else
            {
                return Id.Equals(other.Id);
            }
        }
        #endregion
    }

    /// <summary>
    /// A short user record holding only id, screen name, image URL and language code. Like OdbUser,
    /// equality compares Id only.
    /// </summary>
    public sealed class OdbUserShort : IOdbItem, IEquatable<OdbUserShort>
    {
        public const ushort FormatVersion = 1;

        public long Id;
        public string ScreenName;
        public string ProfileImageUrl;
        public string IsoLanguageCode;

        private OdbItemHandle _DBHandle;

        public OdbUserShort()
        {
        }

        /// <summary>
        /// Null arguments are stored as empty strings.
        /// </summary>
        public OdbUserShort(long id, string screenName, string profileImageUrl, string isoLanguageCode)
        {
            Id = id;
            ScreenName = screenName == null ? string.Empty : screenName;
            ProfileImageUrl = profileImageUrl == null ? string.Empty : profileImageUrl;
            IsoLanguageCode = isoLanguageCode == null ? string.Empty : isoLanguageCode;
        }

        public OdbItemHandle DBHandle
        {
            get { return _DBHandle; }
            set { _DBHandle = value; }
        }

        public void DBAdd()
        {
            // do nothing
        }

        public void DBRemove()
        {
            // do nothing
        }

        public void DBWrite(System.IO.BinaryWriter writer)
        {
            writer.Write(FormatVersion);

            writer.Write(Id);
            writer.Write(ScreenName == null ? string.Empty : ScreenName);
            writer.Write(ProfileImageUrl == null ? string.Empty : ProfileImageUrl);
            writer.Write(IsoLanguageCode == null ? string.Empty : IsoLanguageCode);
        }

        /// <summary>
        /// The version is read to move past the header, but this format has one layout, so it does
        /// not change what is read.
        /// </summary>
        public void DBRead(System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadUInt16();
            Id = reader.ReadInt64();
            ScreenName = reader.ReadString();
            ProfileImageUrl = reader.ReadString();
            IsoLanguageCode = reader.ReadString();
        }

        public bool Equals(OdbUserShort other)
        {
            if (other == null)
            {
                return false;
            }
            else
            {
                return Id.Equals(other.Id);
            }
        }
    }

    /// <summary>
    /// A status record. It is either fully built from an API status (FullInformation true) or
    /// partly built from a short search result (FullInformation false), and the two differ in which
    /// fields are set and stored.
    /// </summary>
    public sealed class OdbStatus : IOdbItem, IEquatable<OdbStatus>
    {
        public const ushort FormatVersion = 1;

        /// <summary>
        /// Works like OdbUser's counter but is separate from it. It keeps statuses with the same
        /// API timestamp apart as keys in the author's StatusList.
        /// </summary>
        static private int _AdjustCreatedAt;
        
        public long Id;
        public DateTime CreatedAt;
        public string Text;
        public string Source;
        public bool Favorited;
        public long InReplyToStatusId;
        public long InReplyToUserId;
        public string InReplyToScreenName;
        public OdbUser User;
        public OdbStatus RetweetedStatus;
        public double GeoX;
        public double GeoY;
        public bool Opened;
        public bool Deleted;
        public bool FullInformation;
        /// <summary>
        /// FromUserId and ToUserId are filled only by the short constructor and are stored only
        /// when FullInformation is false.
        /// </summary>
        public long FromUserId;
        public long ToUserId;
        
        private OdbItemHandle _DBHandle;
        /// <summary>
        /// Not set by any constructor, but kept across DBWrite and DBRead.
        /// </summary>
        private string _AnnotationsText;

        public string TextEx
        {
            get
            {
                return RetweetedStatus == null || !string.IsNullOrEmpty(Text) ? Text : "RT @" + RetweetedStatus.User.ScreenName + ": " + RetweetedStatus.TextEx;
            }
        }

        public OdbStatus()
        {
        }

        /// <summary>
        /// Builds a full status, links it to its user, optionally to a retweeted status, and
        /// registers it under the ids it replies to or retweets. The userUpdate flag is passed on
        /// to TryAddAndGetUser.
        /// </summary>
        public OdbStatus(TwitterStatus ts, TwitterClient tc, bool userUpdate)
        {
            Id = ts.Id;
            CreatedAt = ts.CreatedAt.AddTicks(_AdjustCreatedAt);
            // Retweets store an empty Text so that TextEx can build the text from the retweeted
            // status. A null Text is stored as empty too.
            Text = ts.Text == null ? string.Empty : ts.RetweetedStatus == null ? ts.Text : string.Empty;
            Source = ts.Source == null ? string.Empty : ts.Source;
            Favorited = ts.Favorited;
            InReplyToStatusId = ts.InReplyToStatusId;
            InReplyToUserId = ts.InReplyToUserId;
            InReplyToScreenName = ts.InReplyToScreenName == null ? string.Empty : ts.InReplyToScreenName;

            if (++_AdjustCreatedAt >= 10000)
            {
                _AdjustCreatedAt = 0;
            }

            // Geo is preferred over Coordinates. When neither has GeoRSS data, GeoX and GeoY stay
            // 0.
            if (ts.Geo != null && ts.Geo.GeoRSS != null)
            {
                GeoX = ts.Geo.GeoRSS.X;
                GeoY = ts.Geo.GeoRSS.Y;
            }
            else if (ts.Coordinates != null && ts.Coordinates.GeoRSS != null)
            {
                GeoX = ts.Coordinates.GeoRSS.X;
                GeoY = ts.Coordinates.GeoRSS.Y;
            }

            FullInformation = true;
            // User must come back non-null: the next line dereferences it, and DBWrite writes its
            // position.
            tc.TryAddAndGetUser(ts.User, out User, userUpdate);
            // The key is the adjusted CreatedAt, so the author's statuses stay in time order, and
            // statuses with the same API timestamp do not share a key.
            User.StatusList.Add(CreatedAt.ToBinary(), this);

            if (ts.RetweetedStatus != null)
            {
                tc.TryAddAndGetStatus(ts.RetweetedStatus, out RetweetedStatus, true, false, true, null);
                if (RetweetedStatus != null)
                {
                    // Adds this retweet to the list for the original status's Id. If a list for
                    // that Id already exists it is extended; if not, a new OdbCollection is
                    // created in TweetDB holding just this status.
                    tc.ReplyStatusDic.GetOrAdd(RetweetedStatus.Id,
                        delegate(ref OdbCollection<OdbStatus> list) { list.Add(this); },
                        delegate() { var list = new OdbCollection<OdbStatus>(tc.TweetDB); list.Add(this); return list; }
                    );
                }
                DBHandle.WriteLater();
            }

            // An InReplyToStatusId of 0 means no reply target. Otherwise this status is added to
            // the reply list for the target Id, in the same way as retweets are, so replies and
            // retweets of one status share that status's list.
            if (InReplyToStatusId != 0)
            {
                tc.ReplyStatusDic.GetOrAdd(InReplyToStatusId,
                    delegate(ref OdbCollection<OdbStatus> list) { list.Add(this); },
                    delegate() { var list = new OdbCollection<OdbStatus>(tc.TweetDB); list.Add(this); return list; }
                );
            }
        }

        /// <summary>
        /// Builds a partial status from a short search result. Favorited is false, and the reply
        /// and status ids are left 0.
        /// </summary>
        public OdbStatus(TwitterStatusShort ts, TwitterClient tc)
        {
            Id = ts.Id;
            CreatedAt = ts.CreatedAt.AddTicks(_AdjustCreatedAt);
            Text = ts.Text == null ? string.Empty : ts.Text;
            Source = ts.Source == null ? string.Empty : ts.Source;
            Favorited = false;
            InReplyToScreenName = ts.ToUser == null ? string.Empty : ts.ToUser;
            GeoX = ts.GeoX;
            GeoY = ts.GeoY;
            FullInformation = false;
            FromUserId = ts.FromUserId;
            ToUserId = ts.ToUserId;

            if (++_AdjustCreatedAt >= 10000)
            {
                _AdjustCreatedAt = 0;
            }

            // The sender is looked up by lowercased screen name. If it is not found, the status
            // points at the client's shared UnknownUser, and a short user record is added from the
            // same search result.
            if (!tc.NameDic.TryGetValue(ts.FromUser.ToLower(), out User))
            {
                User = tc.UnknownUser;
                OdbUserShort userShort;
                tc.TryAddAndGetUserShort(ts, out userShort);
            }
        }


        #region インターフェイスメンバの実装

        public OdbItemHandle DBHandle
        {
            get { return _DBHandle; }
            set { _DBHandle = value; }
        }

        public void DBAdd()
        {
            // do nothing
        }

        public void DBRemove()
        {
        }

        /// <summary>
        /// The layout must match DBRead exactly. User is written as a position and needs a database
        /// handle. A missing RetweetedStatus is written as 0, which DBRead reads back as null.
        /// </summary>
        public void DBWrite(System.IO.BinaryWriter writer)
        {
            writer.Write(FormatVersion);

            writer.Write(Id);
            writer.Write(CreatedAt.ToBinary());
            writer.Write(Text == null ? string.Empty : Text);
            writer.Write(Source == null ? string.Empty : Source);
            writer.Write(Favorited);
            writer.Write(InReplyToStatusId);
            writer.Write(InReplyToUserId);
            writer.Write(InReplyToScreenName == null ? string.Empty : InReplyToScreenName);
            writer.Write(GeoX);
            writer.Write(GeoY);
            writer.Write(User.DBHandle.Position);
            writer.Write(RetweetedStatus == null ? 0L : RetweetedStatus.DBHandle.Position);
            writer.Write(_AnnotationsText == null ? string.Empty : _AnnotationsText);
            writer.Write(Opened);
            writer.Write(Deleted);
            writer.Write(FullInformation);
            // The two id fields are written only for partial statuses. The FullInformation flag
            // written just before lets DBRead know whether they follow.
            if (!FullInformation)
            {
                writer.Write(FromUserId);
                writer.Write(ToUserId);
            }
        }

        /// <summary>
        /// The DBHandle must be set before this call, since User and RetweetedStatus are resolved
        /// through _DBHandle.DB once all fields are read.
        /// </summary>
        public void DBRead(System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadUInt16();
            Id = reader.ReadInt64();
            CreatedAt = DateTime.FromBinary(reader.ReadInt64());
            Text = reader.ReadString();
            Source = reader.ReadString();
            Favorited = reader.ReadBoolean();
            InReplyToStatusId = reader.ReadInt64();
            InReplyToUserId = reader.ReadInt64();
            InReplyToScreenName = reader.ReadString();
            GeoX = reader.ReadDouble();
            GeoY = reader.ReadDouble();
            long user = reader.ReadInt64();
            long retweetedStatus = reader.ReadInt64();
            _AnnotationsText = reader.ReadString();
            Opened = reader.ReadBoolean();
            Deleted = reader.ReadBoolean();
            FullInformation = reader.ReadBoolean();
            // Reads the trailing ids only when the stored flag says the status is partial,
            // matching DBWrite. For full statuses they stay 0.
            if (!FullInformation)
            {
                FromUserId = reader.ReadInt64();
                ToUserId = reader.ReadInt64();
            }

            User = _DBHandle.DB.GetItem<OdbUser>(user);
            // A stored 0 means the status is not a retweet.
            RetweetedStatus = retweetedStatus == 0 ? null : _DBHandle.DB.GetItem<OdbStatus>(retweetedStatus);
        }
        #endregion

        #region IEquatable<OdbStatus> メンバ

        public bool Equals(OdbStatus other)
        {
            if (other == null)
            {
                return false;
            }
            else
            {
                return Id.Equals(other.Id);
            }
        }
        #endregion
    }

    /// <summary>
    /// A direct message record whose sender and recipient point at full OdbUser records. Equality
    /// compares Id only.
    /// </summary>
    public sealed class OdbDirectMessage : IOdbItem, IEquatable<OdbDirectMessage>
    {
        public const ushort FormatVersion = 1;

        /// <summary>
        /// A timestamp counter separate from the user and status counters, with the same 0..9999
        /// tick cycle.
        /// </summary>
        static private int _AdjustCreatedAt;
        
        public long Id;
        public DateTime CreatedAt;
        public string Text;
        public OdbUser Sender;
        public OdbUser Recipient;
        public bool Opened;
        public bool Deleted;

        private OdbItemHandle _DBHandle;

        public OdbDirectMessage()
        {
        }

        public OdbDirectMessage(TwitterDirectMessage td, TwitterClient tc)
        {
            Id = td.Id;
            CreatedAt = td.CreatedAt.AddTicks(_AdjustCreatedAt);
            Text = td.Text == null ? string.Empty : td.Text;

            if (++_AdjustCreatedAt >= 10000)
            {
                _AdjustCreatedAt = 0;
            }

            // Both users are added or found with the update flag set to true. Sender and Recipient
            // must come back non-null, since DBWrite writes both positions.
            tc.TryAddAndGetUser(td.Sender, out Sender, true);
            tc.TryAddAndGetUser(td.Recipient, out Recipient, true);
        }


        #region インターフェイスメンバの実装

        public OdbItemHandle DBHandle
        {
            get { return _DBHandle; }
            set { _DBHandle = value; }
        }

        public void DBAdd()
        {
            // do nothing
        }

        public void DBRemove()
        {
            // do nothing
        }

        /// <summary>
        /// Sender and Recipient are stored as positions. This order must match DBRead.
        /// </summary>
        public void DBWrite(System.IO.BinaryWriter writer)
        {
            writer.Write(FormatVersion);

            writer.Write(Id);
            writer.Write(CreatedAt.ToBinary());
            writer.Write(Text == null ? string.Empty : Text);
            writer.Write(Sender.DBHandle.Position);
            writer.Write(Recipient.DBHandle.Position);
            writer.Write(Opened);
            writer.Write(Deleted);
        }

        /// <summary>
        /// Once the fields are read, both users are resolved from their positions through the
        /// assigned DBHandle.
        /// </summary>
        public void DBRead(System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadUInt16();
            Id = reader.ReadInt64();
            CreatedAt = DateTime.FromBinary(reader.ReadInt64());
            Text = reader.ReadString();
            long sender = reader.ReadInt64();
            long recipient = reader.ReadInt64();
            Opened = reader.ReadBoolean();
            Deleted = reader.ReadBoolean();

            Sender = _DBHandle.DB.GetItem<OdbUser>(sender);
            Recipient = _DBHandle.DB.GetItem<OdbUser>(recipient);
        }
        #endregion

        #region IEquatable<OdbDirectMessage> メンバ

        public bool Equals(OdbDirectMessage other)
        {
            if (other == null)
            {
                return false;
            }
            else
            {
                return Id.Equals(other.Id);
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds the database's item counts. It has no Id and does not implement IEquatable.
    /// </summary>
    public sealed class OdbDBInfo : IOdbItem
    {
        /// <summary>
        /// Version 2 appended ImageCount and ShortUrlCount after the first three counts.
        /// </summary>
        public const ushort FormatVersion = 2;

        public int StatusCount;
        public int DirectMessageCount;
        public int UserCount;
        public int ImageCount;
        public int ShortUrlCount;

        private OdbItemHandle _DBHandle;

        public OdbDBInfo()
        {
        }

        #region インターフェイスメンバの実装

        public OdbItemHandle DBHandle
        {
            get { return _DBHandle; }
            set { _DBHandle = value; }
        }

        public void DBAdd()
        {
            // do nothing
        }

        public void DBRemove()
        {
            // do nothing
        }

        public void DBWrite(System.IO.BinaryWriter writer)
        {
            writer.Write(FormatVersion);

            writer.Write(StatusCount);
            writer.Write(DirectMessageCount);
            writer.Write(UserCount);
            writer.Write(ImageCount);
            writer.Write(ShortUrlCount);
        }

        public void DBRead(System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadUInt16();
            StatusCount = reader.ReadInt32();
            DirectMessageCount = reader.ReadInt32();
            UserCount = reader.ReadInt32();
            // Version 1 records stop after UserCount, so ImageCount and ShortUrlCount stay 0 when
            // they are read.
            if (version >= 2)
            {
                ImageCount = reader.ReadInt32();
                ShortUrlCount = reader.ReadInt32();
            }
        }
        #endregion
    }
}
