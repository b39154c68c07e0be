/*
 * Checks that a settings dialog shows a user-control page that is built only when the dialog
 * opens, tells the page how the dialog closed, and writes the setting only after OK. Data gives
 * the dialog a Recorder setting and a Page, and both log into one Calls list whose order the test
 * compares.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MISAZO.XmlSerializerSetting;
using Xunit;

namespace Tests
{
	public class SettingFormTests
	{
		public class Recorder : SettingsBase
		{
			internal List<string> Calls = new List<string>();
			public override void WriteSettings() { Calls.Add("write"); }
		}
		class Page : ISettingUserControl
		{
			readonly Recorder _Setting;
			Control _Control;
			public Page(Recorder setting) { _Setting = setting; }
			public string GetName() { return "page"; }
			public Control GetUserControl() { return _Control; }
			/// <summary>
			/// The control exists only after this call, so finding it in the form proves the dialog
			/// called OnSettingFormShown before laying out the page.
			/// </summary>
			public void OnSettingFormShown(SettingForm form) { _Control = new Label { Name = "made at shown" }; _Setting.Calls.Add("shown"); }
			public void OnSettingFormClosed(SettingForm.CloseKind closeKind) { _Setting.Calls.Add("closed " + closeKind); }
		}
		class Data : ISettingFormData
		{
			public Recorder Rec = new Recorder();
			public Page PUser;
			public Data() { PUser = new Page(Rec); }
			public string Title { get { return "test"; } }
			public bool ExpandAll { get { return true; } }
			public SettingsBase Setting { get { return Rec; } }
		}

		[Fact]
		public void UserControlPageIsShownAndToldHowTheFormClosed()
		{
			foreach (bool ok in new[] { true, false }) {
				var data = new Data();
				Host.InSettingForm(() => { using (var f = new SettingForm(data)) f.ShowDialog(); }, form => {
					Assert.Contains(Host.All(form), c => c.Name == "made at shown");
					Host.Press(form, ok);
				});
				// On Cancel there is no write: the setting is written only after closed OK.
				Assert.Equal(ok ? new[] { "shown", "closed OK", "write" } : new[] { "shown", "closed Cancel" }, data.Rec.Calls);
			}
		}
	}
}
