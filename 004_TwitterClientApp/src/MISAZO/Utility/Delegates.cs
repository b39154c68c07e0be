using System;

namespace MISAZO.Utility
{
	/// <summary>引数なし、戻り値なし</summary>
	public delegate void DlgVoidVoid();

	/// <summary>引数1個、戻り値なし</summary>
	public delegate void DlgVoid<T>(T arg);

	/// <summary>引数2個、戻り値なし</summary>
	public delegate void DlgVoid<T1, T2>(T1 arg1, T2 arg2);

	/// <summary>引数なし、戻り値あり</summary>
	public delegate TResult Dlg<TResult>();

	/// <summary>引数2個、戻り値あり(戻り値の型は最後)</summary>
	public delegate TResult Dlg<T1, T2, TResult>(T1 arg1, T2 arg2);

	/// <summary>引数3個、戻り値あり(戻り値の型は最後)</summary>
	public delegate TResult Dlg<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);
}
