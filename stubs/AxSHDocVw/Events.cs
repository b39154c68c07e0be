// Stand-in for Internet Explorer's ActiveX control (AxSHDocVw): the event argument classes and
// handler delegates of DWebBrowserEvents2 that the callers use, with the field names of the real wrapper.
namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);
	public delegate void DWebBrowserEvents2_StatusTextChangeEventHandler(object sender, DWebBrowserEvents2_StatusTextChangeEvent e);
	public delegate void DWebBrowserEvents2_NewWindow3EventHandler(object sender, DWebBrowserEvents2_NewWindow3Event e);

	public class DWebBrowserEvents2_BeforeNavigate2Event
	{
		public object pDisp;
		public object uRL;
		public object flags;
		public object targetFrameName;
		public object postData;
		public object headers;
		public bool cancel;

		public DWebBrowserEvents2_BeforeNavigate2Event(object pDisp, object uRL, object flags, object targetFrameName, object postData, object headers, bool cancel)
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
			this.flags = flags;
			this.targetFrameName = targetFrameName;
			this.postData = postData;
			this.headers = headers;
			this.cancel = cancel;
		}
	}

	public class DWebBrowserEvents2_DocumentCompleteEvent
	{
		public object pDisp;
		public object uRL;

		public DWebBrowserEvents2_DocumentCompleteEvent(object pDisp, object uRL)
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
		}
	}

	public class DWebBrowserEvents2_StatusTextChangeEvent
	{
		public string text;

		public DWebBrowserEvents2_StatusTextChangeEvent(string text)
		{
			this.text = text;
		}
	}

	public class DWebBrowserEvents2_NewWindow3Event
	{
		public object ppDisp;
		public bool cancel;
		public uint dwFlags;
		public string bstrUrlContext;
		public string bstrUrl;

		public DWebBrowserEvents2_NewWindow3Event(object ppDisp, bool cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
		{
			this.ppDisp = ppDisp;
			this.cancel = cancel;
			this.dwFlags = dwFlags;
			this.bstrUrlContext = bstrUrlContext;
			this.bstrUrl = bstrUrl;
		}
	}
}
