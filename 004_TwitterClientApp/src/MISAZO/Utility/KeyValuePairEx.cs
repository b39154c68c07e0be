/*
 * Mutable key-value pair with a parameterless constructor and settable properties, the shape XML
 * serialization needs to read and write it.
 */
namespace MISAZO.Utility
{
	/// <summary>
	/// XMLシリアライズできる書き換え可能なキーと値の組
	/// </summary>
	public class KeyValuePairEx<TKey, TValue>
	{
		private TKey _Key;
		private TValue _Value;

		public TKey Key
		{
			get { return _Key; }
			set { _Key = value; }
		}

		public TValue Value
		{
			get { return _Value; }
			set { _Value = value; }
		}

		public KeyValuePairEx()
		{
		}

		public KeyValuePairEx(TKey key, TValue value)
		{
			_Key = key;
			_Value = value;
		}
	}
}
