/*
 * Base for settings classes stored as XML. The constructor builds an XmlSerializer for the derived
 * runtime type. Load deserializes a separate object, copies its serializable public members onto
 * this instance, and then always calls WriteSettings to push the values to their targets. Save
 * first calls ReadSettings to pull the current values, then serializes this instance, replacing
 * the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// XmlSerializerでファイルに保存・読み込みする設定の基底クラス
	/// 派生クラスの公開フィールド・プロパティが保存される
	/// </summary>
	public class SettingsBase
	{
		private XmlSerializer _Serializer;

		/// <summary>
		/// true: 読み込みに失敗したら初期値のまま続ける / false: 例外を投げる
		/// </summary>
		[XmlIgnore]
		public bool AutoInitializeOnLoadError
		{
			set { _AutoInitializeOnLoadError = value; }
			get { return _AutoInitializeOnLoadError; }
		} private bool _AutoInitializeOnLoadError = true;

		/// <summary>
		/// 実行時の型のXmlSerializerを作る。作れなければXmlSerializerInitializeException
		/// </summary>
		public SettingsBase()
		{
			try {
				// GetType gives the derived type, so each subclass's own members are serialized.
				// Any failure is wrapped so that callers can catch a single exception type.
				_Serializer = new XmlSerializer(this.GetType());
			} catch (Exception ex) {
				throw new XmlSerializerInitializeException(ex);
			}
		}

		/// <summary>
		/// 対象オブジェクト → 設定 (保存の前に呼ばれる)
		/// </summary>
		public virtual void ReadSettings()
		{
		}

		/// <summary>
		/// 設定 → 対象オブジェクト (読み込みの後に呼ばれる。ファイルが無い時も)
		/// </summary>
		public virtual void WriteSettings()
		{
		}

		/// <summary>
		/// ファイルから読み込み、読み込んだ値をこのインスタンスに写す
		/// </summary>
		/// <param name="path">設定ファイル</param>
		public void Load(string path)
		{
			if (File.Exists(path)) {
				object loaded;
				try {
					using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
						loaded = _Serializer.Deserialize(stream);
					}
				} catch {
					// With the default of true, a file that cannot be read leaves the current
					// values unchanged, and WriteSettings still runs.
					if (!_AutoInitializeOnLoadError) throw;
					loaded = null;
				}
				// Deserialize returns a new object, so its values are copied in instead of
				// replacing this instance.
				if (loaded != null) CopyFrom(loaded);
			}
			WriteSettings();
		}

		/// <summary>
		/// ファイルへ保存する
		/// </summary>
		/// <param name="path">設定ファイル</param>
		public void Save(string path)
		{
			ReadSettings();
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write)) {
				_Serializer.Serialize(stream, this);
			}
		}

		/// <summary>
		/// XmlSerializerが扱う公開フィールド・プロパティを写す
		/// </summary>
		private void CopyFrom(object src)
		{
			foreach (FieldInfo f in this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
				// Read-only and XmlIgnore fields are skipped because XmlSerializer does not fill
				// them from the file.
				if (f.IsInitOnly || f.IsDefined(typeof(XmlIgnoreAttribute), true)) continue;
				f.SetValue(this, f.GetValue(src));
			}
			foreach (PropertyInfo p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
				// Only public, read-write, non-indexer properties are copied. Because of its
				// XmlIgnore, AutoInitializeOnLoadError keeps its current value.
				if (p.GetGetMethod() == null || p.GetSetMethod() == null || p.GetIndexParameters().Length > 0 || p.IsDefined(typeof(XmlIgnoreAttribute), true)) continue;
				p.SetValue(this, p.GetValue(src, null), null);
			}
		}
	}
}
