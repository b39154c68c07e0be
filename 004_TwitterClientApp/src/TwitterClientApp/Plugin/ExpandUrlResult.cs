using System;

namespace TwitterClientApp.Plugin
{
	/// <summary>
	/// IUrlExpandExtension.ExpandUrlの結果
	/// </summary>
	public class ExpandUrlResult
	{
		/// <summary>リンクの代わりに使うAタグ（null/空なら既定のリンク）</summary>
		public string AnchorTag;
		/// <summary>ツイートの下に追加するタグ（サムネイルなど）</summary>
		public string AdditionalTag;
		/// <summary>次にツイートを表示するときにページを読み込み直す必要があるか</summary>
		public bool NeedReload;
		/// <summary>真ならExpandUrlParallelを別スレッドで呼ぶ</summary>
		public bool RunExpandUrlParallel;
		/// <summary>ExpandUrlParallelに渡す引数</summary>
		public object ExpandUrlParallelArg;

		public ExpandUrlResult()
		{
		}

		public ExpandUrlResult(string anchorTag, string additionalTag)
		{
			AnchorTag = anchorTag;
			AdditionalTag = additionalTag;
		}
	}

	/// <summary>
	/// IUrlExpandExtension.ExpandUrlParallelの結果（表示済みのページへ後から反映される）
	/// </summary>
	public class ExpandUrlParallelResult
	{
		/// <summary>リンクを置き換えるAタグ（null/空なら置き換えない）</summary>
		public string AnchorTag;
		/// <summary>追加タグの領域に足すタグ</summary>
		public string AdditionalTag;
		/// <summary>次回のExpandUrlにcacheDataとして渡すデータ（nullならキャッシュしない）</summary>
		public object CacheData;
		/// <summary>キャッシュの有効期限</summary>
		public DateTime CacheExpires;
	}
}
