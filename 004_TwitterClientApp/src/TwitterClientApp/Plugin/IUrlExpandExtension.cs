/*
 * Contract for URL expansion extensions. Each one has an ID, a title and a settings object, and
 * the settings round-trip through a string with SerializeSetting and DeserializeSetting. Expansion
 * runs either per link (with the href, the link text, the view it is shown in and cache data) or
 * in parallel from a single argument object.
 */
using System;

namespace TwitterClientApp.Plugin
{
	public interface IUrlExpandExtension
	{
		/// <summary>拡張機能に割り当てられているIDを取得します</summary>
		string Id { get; }

    /// <summary>拡張機能のタイトルを取得します</summary>
    string Title { get; }

    /// <summary>変更する可能性がある設定項目部分を取得します</summary>
    object Setting { get; }

    /// <summary>設定をfnf.Xmlエレメント形式でシリアライズします</summary>
    /// <returns>misazo.Xmlエレメント形式でシリアライズされた設定</returns>
    string SerializeSetting();

    /// <summary>misazo.Xmlエレメント形式でシリアライズされた設定をデシリアライズします</summary>
    /// <param name="settingText">misazo.Xmlエレメント形式でシリアライズされた設定</param>
    void DeserializeSetting(string settingText);

    /// <summary>url展開を行うのに使われます</summary>
    /// <param name="href">url展開の対象となるurl</param>
    /// <param name="text">url展開の対象となるテキスト</param>
    /// <returns>url展開結果</returns>
    ExpandUrlResult ExpandUrl(string href, string text, UrlExpandExtensionView view, object cacheData);

    /// <summary>url展開を並列に行うのに使われます</summary>
    /// <returns>url展開結果</returns>
    ExpandUrlParallelResult ExpandUrlParallel(Object arg);
	}

  /// <summary>
  /// Tells ExpandUrl where the result will be shown: the current tweet, another tweet, a popup
  /// tweet or a profile.
  /// </summary>
  public enum UrlExpandExtensionView
  {
    CurrentTweet,
    NotCurrentTweet,
    PopupTweet,
    Profile,
  }
}
