/*
 * Keeps two dictionaries, one for each direction, in step so that every pair can be found from
 * either key.
 */
using System.Collections.Generic;

namespace MISAZO.Utility
{
	/// <summary>
	/// 双方向に引ける一対一の辞書(Forward: A→B, Reverse: B→A)
	/// </summary>
	public class TwoWayDictionary<TForward, TReverse>
	{
		private Dictionary<TForward, TReverse> _Forward = new Dictionary<TForward, TReverse>();
		private Dictionary<TReverse, TForward> _Reverse = new Dictionary<TReverse, TForward>();

		/// <summary>
		/// 追加する。どちらかのキーが既にあれば例外
		/// </summary>
		public void Add(TForward forward, TReverse reverse)
		{
			// Reverse is added first. If the forward add then throws on a duplicate, the reverse
			// entry is removed before rethrowing, so no half pair is left behind.
			_Reverse.Add(reverse, forward);
			try
			{
				_Forward.Add(forward, reverse);
			}
			catch
			{
				_Reverse.Remove(reverse);
				throw;
			}
		}

		public TReverse this[TForward forward]
		{
			get { return _Forward[forward]; }
		}

		public bool ContainsForward(TForward forward)
		{
			return _Forward.ContainsKey(forward);
		}

		public bool RemoveForward(TForward forward)
		{
			TReverse reverse;
			if (_Forward.TryGetValue(forward, out reverse))
			{
				_Forward.Remove(forward);
				_Reverse.Remove(reverse);
				return true;
			}
			return false;
		}

		public bool TryGetReverse(TReverse reverse, out TForward forward)
		{
			return _Reverse.TryGetValue(reverse, out forward);
		}
	}
}
