/*
 * Abstract base for one fetch target. It holds that target's check flags, timer interval, points
 * and unread ids, and every property setter raises its own Changed event. Initialize binds the
 * target to a client and puts it into the client's UpdateTimer when the timer check applies.
 * SettingChange redoes that registration, and Terminate unbinds the target. Each fetch runs in two
 * steps: CheckGetStart returns the result of CheckGet, and CheckUpdateStart hands that result to
 * CheckUpdate while holding the client's CheckUpdateSync lock. Both steps are wrapped in Started
 * and Finished events.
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
    public abstract class Target
    {
        protected TwitterClient _Client;
        /// <summary>
        /// The flag is true until Initialize, and Terminate sets it back.
        /// </summary>
        protected bool _IsTerminated = true;

        protected bool _StreamingCheck;
        protected bool _TimerCheck;
        protected int _TimerCheckSpan;
        protected long _TimerCheckSinceId;
        protected DateTime _TimerCheckPrev;
        protected bool _AdvancedMode;
        protected int _OpenPoint;
        protected int _TalkPoint;

        /// <summary>
        /// XML serialization uses the SaveNotReadIds text, because NotReadIds itself is excluded.
        /// </summary>
        protected HashSetEx<long> _NotReadIds = new HashSetEx<long>();

        public Target()
        { }

        public Target(bool advancedMode, bool streamingCheck, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
        {
            _AdvancedMode = advancedMode;
            _StreamingCheck = streamingCheck;
            _TimerCheck = timerCheck;
            _TimerCheckSpan = timerCheckSpan;
            _OpenPoint = openPoint;
            _TalkPoint = talkPoint;
        }

        [XmlIgnore]
        public abstract bool IsStreamingCheck { get; }

        [XmlIgnore]
        public abstract bool IsTimerCheck { get; }

        [XmlIgnore]
        public abstract int DefaultOpenPoint { get; }

        [XmlIgnore]
        public abstract int DefaultTalkPoint { get; }

        /// <summary>
        /// Every setter raises its event even when the value does not change.
        /// </summary>
        public bool StreamingCheck { get { return _StreamingCheck; } set { _StreamingCheck = value; if (StreamingCheckChanged != null) StreamingCheckChanged(this, EventArgs.Empty); } }
        public bool TimerCheck { get { return _TimerCheck; } set { _TimerCheck = value; if (TimerCheckChanged != null) TimerCheckChanged(this, EventArgs.Empty); } }
        public int TimerCheckSpan { get { return _TimerCheckSpan; } set { _TimerCheckSpan = value; if (TimerCheckSpanChanged != null) TimerCheckSpanChanged(this, EventArgs.Empty); } }
        public long TimerCheckSinceId { get { return _TimerCheckSinceId; } set { _TimerCheckSinceId = value; if (TimerCheckSinceIdChanged != null) TimerCheckSinceIdChanged(this, EventArgs.Empty); } }
        public DateTime TimerCheckPrev { get { return _TimerCheckPrev; } set { _TimerCheckPrev = value; if (TimerCheckPrevChanged != null) TimerCheckPrevChanged(this, EventArgs.Empty); } }
        public bool AdvancedMode { get { return _AdvancedMode; } set { _AdvancedMode = value; if (AdvancedModeChanged != null) AdvancedModeChanged(this, EventArgs.Empty); } }
        public int OpenPoint { get { return _OpenPoint; } set { _OpenPoint = value; if (OpenPointChanged != null) OpenPointChanged(this, EventArgs.Empty); } }
        public int TalkPoint { get { return _TalkPoint; } set { _TalkPoint = value; if (TalkPointChanged != null) TalkPointChanged(this, EventArgs.Empty); } } 

        /// <summary>
        /// Each id is followed by a comma, so {1, 2} is written as "1,2,". Reading "1,2," gives
        /// "1", "2" and "", and the empty part is skipped. Ids are added to the existing set rather
        /// than replacing it. A part that is not a number makes long.Parse throw.
        /// </summary>
        public string SaveNotReadIds
        {
            get
            {
                StringBuilder ret = new StringBuilder();
                if (_NotReadIds != null)
                {
                    foreach (long item in _NotReadIds)
                    {
                        ret.Append(item);
                        ret.Append(',');
                    }
                }
                return ret.ToString();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (string item in value.Split(','))
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            _NotReadIds.Add(long.Parse(item));
                        }
                    }
                }
            }
        }

        [XmlIgnore]
        public bool IsTerminated { get { return _IsTerminated; } }

        [XmlIgnore]
        public HashSetEx<long> NotReadIds { get { return _NotReadIds; } }

        [XmlIgnore]
        public TwitterClient Client { get { return _Client; } }

        public event EventHandler CheckGetStarted;
        public event EventHandler CheckGetFinished;
        public event EventHandler CheckUpdateStarted;
        public event EventHandler CheckUpdateFinished;

        public event EventHandler StreamingCheckChanged;
        public event EventHandler TimerCheckChanged;
        public event EventHandler TimerCheckSpanChanged;
        public event EventHandler TimerCheckSinceIdChanged;
        public event EventHandler TimerCheckPrevChanged;
        public event EventHandler AdvancedModeChanged;
        public event EventHandler OpenPointChanged;
        public event EventHandler TalkPointChanged;

        public virtual void Initialize(TwitterClient tc)
        {
            _Client = tc;
            _IsTerminated = false;

            // Only targets that support timer checks and have them turned on join UpdateTimer.
            if (IsTimerCheck && _TimerCheck)
            {
                _Client.UpdateTimer.Add(this);
            }
        }

        public virtual void SettingChange()
        {
            // Removing before adding keeps a repeated call from adding the target twice, and
            // leaves it out when the timer is off. This needs _Client, so the target must be
            // initialized and not terminated.
            if (_Client.UpdateTimer.Contains(this))
            {
                _Client.UpdateTimer.Remove(this);
            }

            if (IsTimerCheck && _TimerCheck)
            {
                _Client.UpdateTimer.Add(this);
            }
        }

        public virtual void Terminate()
        {
            // After this, SettingChange and CheckUpdateStart have no client to use.
            _Client = null;
            _IsTerminated = true;
        }

        protected abstract object CheckGet();
        protected abstract void CheckUpdate(object getData, bool disableAlert);

        public object CheckGetStart()
        {
            // CheckGetFinished is raised even when CheckGet throws, and the exception then passes
            // on to the caller.
            try
            {
                if (CheckGetStarted != null)
                {
                    CheckGetStarted(this, EventArgs.Empty);
                }
                return CheckGet();
            }
            finally
            {
                if (CheckGetFinished != null)
                {
                    CheckGetFinished(this, EventArgs.Empty);
                }
            }
        }

        public void CheckUpdateStart(object getData, bool disableAlert)
        {
            try
            {
                int retryCount = 0;
                bool contFlag;

                // The lock is polled with TryEnter every 10 ms, and DoEvents runs between tries. A
                // caller on the UI thread therefore keeps pumping messages while another update
                // holds the lock.
                do
                {
                    if (Monitor.TryEnter(_Client.CheckUpdateSync))
                    {
                        try
                        {
                            if (CheckUpdateStarted != null)
                            {
                                CheckUpdateStarted(this, EventArgs.Empty);
                            }

                            CheckUpdate(getData, disableAlert);

                            contFlag = false;
                        }
                        finally
                        {
                            contFlag = false;
                            // The lock is released even when CheckUpdate throws. The exception
                            // then leaves through the outer finally.
                            Monitor.Exit(_Client.CheckUpdateSync);
                        }
                    }
                    else
                    {
                        retryCount++;
                        contFlag = true;
                        Thread.Sleep(10);
                        Application.DoEvents();
                    }

                } while (contFlag);
            }
            finally
            {
                // CheckUpdateFinished is raised on every way out, whether or not an exception was
                // thrown.
                if (CheckUpdateFinished != null)
                {
                    CheckUpdateFinished(this, EventArgs.Empty);
                }
            }
        }
    }
}
