/*
 * A geographic watch target. Initialize reserves or reuses a tree in the client's AllGeo store
 * under GeoId, registers the target in TargetGeos and subscribes to the client's StatusAdded
 * event. Each added status whose coordinates fall inside Area goes into that tree, keyed by
 * creation time, and is then passed on through OnStatusAdded. The target reports itself as
 * streaming-checked rather than timer-checked, and Terminate undoes the subscription and the
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MISAZO.Utility;
using MISAZO.ObjectDB;
using System.Runtime.CompilerServices;

namespace TwitterClientApp.Model
{
	public class TargetGeo : TargetStatus
	{
		/// <summary>
		/// These static values are shared, so changing one changes DefaultOpenPoint or
		/// DefaultTalkPoint for every instance.
		/// </summary>
		public static int DefaultOpenPointValue = 1;
		public static int DefaultTalkPointValue = 1;

		public override bool IsStreamingCheck
		{
			get { return true; }
		}
		public override bool IsTimerCheck
		{
			get { return false; }
		}

		public override int DefaultOpenPoint
		{
			get { return DefaultOpenPointValue; }
		}
		public override int DefaultTalkPoint
		{
			get { return DefaultTalkPointValue; }
		}

		private long _GeoId;
		public long GeoId
		{
			get { return _GeoId; }
			set { _GeoId = value; }
		}

		private RectangleF _Area;
		public RectangleF Area
		{
			get { return _Area; }
			set 
			{
				_Area = value;
				if (AreaChanged != null)
				{
					AreaChanged(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler AreaChanged;

		public TargetGeo()
		{
		}
		/// <summary>
		/// GeoId starts at -1, so Initialize allocates a new tree unless AllGeo already contains
		/// that id.
		/// </summary>
		public TargetGeo(bool advancedMode, RectangleF area, bool streamingCheck, int openPoint, int talkPoint) : base (advancedMode, streamingCheck, false, 0, openPoint, talkPoint)
		{
			_GeoId = -1;
			_Area = area;
		}

		/// <summary>
		/// Validates the area: zero width or height, or more than one degree on either side,
		/// throws.
		/// </summary>
		private void ValidateArea()
		{
			if (_Area.Width == 0 || _Area.Height == 0)
			{
				throw new InvalidOperationException("範囲が空です。");
			}
			if (_Area.Width > 1f || _Area.Height > 1f)
			{
				throw new InvalidOperationException("範囲が広すぎます。(幅と高さはそれぞれ最大で1度まで)");
			}
		}

		public override void Initialize(TwitterClient tc)
		{
			lock (tc.TweetDB.SyncRoot)
			{
				// The check and the add both run under TweetDB.SyncRoot. A new tree gets null
				// entries at long.MinValue and long.MaxValue, and the id returned by AllGeo.Add
				// becomes _GeoId.
				if (!tc.AllGeo.Contains(_GeoId))
				{
					OdbSearchTreeLongKey<OdbStatus> list = new OdbSearchTreeLongKey<OdbStatus>(tc.TweetDB);
					list.Add(long.MinValue, null);
					list.Add(long.MaxValue, null);
					_GeoId = tc.AllGeo.Add(list);
				}
			}
			// The area is validated before registration, so a bad area throws with the target not
			// listed in TargetGeos.
			ValidateArea();
			tc.TargetGeos.Add(_GeoId, this);
			base.Initialize(tc);
			_Client.StatusAdded += Client_StatusAdded;
			// Each later Area assignment is validated. An invalid value throws from the setter
			// after _Area has already been stored.
			AreaChanged += new EventHandler(delegate(object sender, EventArgs e)
			{
				ValidateArea();
			});
		}
		public override void Terminate()
		{
			_Client.StatusAdded -= Client_StatusAdded;
			_Client.TargetGeos.Remove(_GeoId);
			base.Terminate();
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return _Client.AllGeo[_GeoId];
		}

		public override string ToString()
		{
			return "TargetGeo-" + _Area.ToString();
		}

		/// <summary>
		/// Returns null; statuses for this target arrive only through Client_StatusAdded.
		/// </summary>
		protected override object CheckGet()
		{
			return null;
		}

		private void Client_StatusAdded(object sender, OdbStatusAddedEventArgs arg)
		{
			// RectangleF.Contains takes (x, y), so GeoY is tested against the horizontal span and
			// GeoX against the vertical span.
			if (_Area.Contains((float)arg.Status.GeoY, (float)arg.Status.GeoX))
			{
				// The first delegate inserts the status into the existing tree, keyed by
				// CreatedAt.ToBinary() so entries sort by time. The second builds a replacement
				// tree with both null end entries plus this status.
				_Client.AllGeo.GetOrAdd(_GeoId,
					delegate(ref OdbSearchTreeLongKey<OdbStatus> list)
					{
						list.Add(arg.Status.CreatedAt.ToBinary(), arg.Status);
					},
					delegate()
					{
						return new OdbSearchTreeLongKey<OdbStatus>(_Client.TweetDB)
						{
							{ long.MinValue, null },
							{ long.MaxValue, null },
							{ arg.Status.CreatedAt.ToBinary(), arg.Status }
						};
					});
				OnStatusAdded(arg);
			}
		}
	}
}
