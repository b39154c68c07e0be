namespace MISAZO.Utility
{
	/// <summary>
	/// SkypeController.Receivedのハンドラ
	/// </summary>
	public delegate void SkypeMessageEventHandler(object sender, SkypeMessageEventArgs e);
}
