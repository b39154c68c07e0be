/*
 * Tests the controls and the setting-serialization helpers, with every form made on the shared UI
 * thread that Host starts. Ui runs work there through Host.OnUi, and WaitFor polls a condition on
 * that thread for up to 20 seconds. Dialogs that block in ShowDialog or Show are posted through a
 * WindowsFormsSynchronizationContext captured on the UI thread, so the test thread can wait on an
 * event and still reach the dialog through Ui. Roll exposes the counts of shown and delayed items,
 * and the settings classes are checked by an XmlSerializer round trip.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using MISAZO.Controls;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using Xunit;

namespace Tests
{
	/// <summary>
	/// MISAZO.Controls / XmlSerializerSetting extras under Mono + Xvfb. Every form is made on the one STA UI
	/// thread of the test run; the test thread hands work to it and waits with timeouts.
	/// </summary>
	public class ControlsTests
	{
		// forms live on the one UI thread of the test run (Host's, in ClipboardTests.cs)
		static readonly SynchronizationContext _Post = Host.OnUi(() => new WindowsFormsSynchronizationContext());
		/// <summary>
		/// Ui and WaitFor are the only ways these tests touch forms from the test thread.
		/// </summary>
		static T Ui<T>(Func<T> f) { return Host.OnUi(f); }
		static void Ui(Action a) { Host.OnUi(() => { a(); return 0; }); }

		static void WaitFor(Func<bool> cond, string what)
		{
			// The deadline is set once, so the 20 seconds count from the call, with the condition
			// checked every 20 ms.
			var end = DateTime.Now.AddSeconds(20);
			while (!Ui(cond))
			{
				Assert.True(DateTime.Now < end, "timed out: " + what);
				Thread.Sleep(20);
			}
		}

		class Roll : AlertRollForm
		{
			/// <summary>
			/// The final 2 matches the two items that the alert test expects to stay shown.
			/// </summary>
			public Roll() : base("roll", "<html><body></body></html>", true, 2) { }
			/// <summary>
			/// These read the base form's item collections, so they are used only inside Ui or
			/// WaitFor.
			/// </summary>
			public int Shown => _ShownItems.Count;
			public int Delayed => _DelayItems.Count;
		}

		[Fact]
		public void EachControlAndFormOpens()
		{
			// Builds each control and form, shows it, then disposes it; the test passes if nothing
			// throws.
			Ui(() =>
			{
				var forms = new Form[]
				{
					new WebBrowserSingle(300, 200, "<p>x</p>", true, false),
					new WebBrowserSingle(-1, -1, "title", "http://example.com/", false),
					new LoadingCircleForm(),
					new PleaseWaitBox("t", "x", PleaseWaitBoxMode.Cancel),
				};
				var host = new Form();
				var strip = new ToolStrip();
				strip.Items.Add(new ToolStripButtonGray { Gray = true, Image = new Bitmap(16, 16), DisplayStyle = ToolStripItemDisplayStyle.Image });
				var web = new WebBrowserSmartScroll { Dock = DockStyle.Fill, AutoScrollRectVisible = true, HeightMargin = 4 };
				var box = new TextBox();
				host.Controls.AddRange(new Control[] { web, strip, new AdsPanel(), new LoadingCircle { LoadingAnimation = true }, box });
				host.Show();
				FormAlignment.SetFormLocation(host, FormLocation.Center);
				ControlBlinker.BlinkBackGround(box, Color.GreenYellow);
				foreach (var f in forms) { f.Show(); f.Refresh(); }
				var lcf = new LoadingCircleForm();
				FormShowWithoutActivate.Show(lcf);
				host.Refresh();
				lcf.Dispose();
				foreach (var f in forms) f.Dispose();
				host.Dispose();
			});
		}

		[Fact]
		public void AlertRollFormPopsUpItemsAndHoldsDelayedOnes()
		{
			var roll = Ui(() =>
			{
				// With delayed showing on, items come one per 300 ms, and Opacity starts at 0 so
				// the fade-in to 1 can be observed.
				var r = new Roll { DelayShowEnable = true, DelayShowWait = 300, AutoHideEnable = false };
				r.LateResolveAlertCreating += (s, e) => e.Html = "<div>" + e.Item + "</div>";
				r.Opacity = 0;
				r.Show();
				return r;
			});
			try
			{
				// items added before the page is loaded wait, then come one per DelayShowWait
				Ui(() => { roll.AddLateResolveAlert("a"); roll.AddLateResolveAlert("b"); roll.AddLateResolveAlert("c"); });
				WaitFor(() => roll.Shown == 1, "first item shown");
				Assert.Equal(2, Ui(() => roll.Delayed));
				// at most 2 items are kept shown; the popup fades in
				WaitFor(() => roll.Delayed == 0 && roll.Opacity == 1, "delayed items shown, popped up");
				Assert.Equal(2, Ui(() => roll.Shown));
				Ui(() => roll.Clear());
				WaitFor(() => roll.Shown == 0 && roll.Opacity == 0, "cleared and faded out");
				var ended = false;
				// CloseEx is called from the test thread, not through Ui, and closing must not
				// raise EndClicked.
				roll.EndClicked += (s, e) => ended = true;
				roll.CloseEx();
				WaitFor(() => roll.IsDisposed || !roll.Visible, "closed from another thread");
				Assert.False(ended);
			}
			finally { Ui(() => roll.Dispose()); }
		}

		[Fact]
		public void SmartScrollShowsHeaderedPageAndHandsOtherNavigationsOn()
		{
			var w = Ui(() =>
			{
				var f = new Form();
				var web = new WebBrowserSmartScroll { Dock = DockStyle.Fill, Header = "<!-- h -->" };
				f.Controls.Add(web);
				f.Show();
				return web;
			});
			string asked = null;
			bool cancel = false;
			Ui(() =>
			{
				// The handler records every URL and cancels only when pDisp is the browser's
				// top-level Application object.
				w.BeforeNavigate += (s, e) => { asked = e.uRL as string; if (e.pDisp == w.Browser.Application) { e.cancel = true; cancel = true; } };
				w.ShowHtml("<p>body</p>", true);
			});
			WaitFor(() => w.Document != null, "document complete");
			Ui(() =>
			{
				Assert.Equal("<!-- h --><p>body</p>", w.Document.outerHTML);
				Assert.StartsWith(new Uri(WebBrowserSmartScroll.TempRootFoloder).AbsoluteUri, w.Document.url);
				// asked is still null, so loading the page through ShowHtml did not reach
				// BeforeNavigate.
				Assert.Null(asked);
				Assert.Null(w.Document2.GetSelectionText(false));
				w.Navigate("cmd://showuser@1");
			});
			// Navigate raised BeforeNavigate synchronously inside the Ui call, and the handler
			// cancelled it.
			Assert.Equal("cmd://showuser@1", asked);
			Assert.True(cancel);
			Ui(() => w.FindForm().Dispose());
		}

		[TypeConverter(typeof(KindConverter))]
		public enum Kind { AllUrl, NotUse }
		/// <summary>
		/// AddTable gives each Kind its display text, and the Kind enum uses this converter through
		/// its TypeConverter attribute.
		/// </summary>
		public class KindConverter : EnumStringConverter<Kind>
		{
			public KindConverter(Type type) : base(type) { AddTable(Kind.AllUrl, "全てのURL"); AddTable(Kind.NotUse, "利用しない"); }
		}
		public class Page : ISettingPropertyGrid
		{
			public string GetName() { return "page"; }
			public Kind Use { get; set; } = Kind.NotUse;
		}
		/// <summary>
		/// SettingForm is given this data; the test then finds Use in the grid and writes through
		/// to PBase.
		/// </summary>
		class Data : ISettingFormData
		{
			public Page PBase = new Page();
			public string Title { get { return "t"; } }
			public bool ExpandAll { get { return true; } }
			public SettingsBase Setting { get; } = new SettingsBase();
		}

		[Fact]
		public void SettingFormShowsEnumByItsText()
		{
			var data = new Data();
			Host.InSettingForm(() => { using (var f = new SettingForm(data)) f.ShowDialog(); }, form =>
			{
				var grid = Host.All(form).OfType<PropertyGrid>().Single();
				GridItem item = grid.SelectedGridItem;
				while (item.Parent != null) item = item.Parent;
				// Climbs to the root item, then searches its children and grandchildren for the
				// one labelled Use.
				var use = item.GridItems.Cast<GridItem>().SelectMany(g => g.GridItems.Cast<GridItem>().Concat(new[] { g })).First(g => g.Label == "Use");
				var conv = use.PropertyDescriptor.Converter;
				Assert.Equal("利用しない", conv.ConvertToString(use.Value));
				// The standard values come back in enum order, each shown by its table text.
				Assert.Equal(new[] { "全てのURL", "利用しない" }, conv.GetStandardValues().Cast<object>().Select(conv.ConvertToString).ToArray());
				// The text is converted back to Kind.AllUrl and set on PBase before OK is pressed;
				// the check after the dialog closes reads it from data.
				use.PropertyDescriptor.SetValue(data.PBase, conv.ConvertFromString("全てのURL"));
				Host.Press(form, true);
			});
			Assert.Equal(Kind.AllUrl, data.PBase.Use);
		}

		[Fact]
		public void PleaseWaitBoxReturnsWhenItsWorkerDisposesIt()
		{
			// With 300 ms the worker disposes the box while it is shown; with 0 the worker is
			// joined first, so the box is already disposed when ShowDialog is called.
			foreach (int delay in new[] { 300, 0 }) // disposed while shown / before it is shown
			{
				var done = new ManualResetEvent(false);
				// Posted instead of run through Ui because ShowDialog blocks; done is set once it
				// returns.
				_Post.Post(_ =>
				{
					using (var frm = new PleaseWaitBox("t", "x", PleaseWaitBoxMode.Cancel))
					{
						var worker = new Thread(() => { Thread.Sleep(delay); frm.Title = "w"; frm.LabelText = "1/2"; frm.ProgressValue = 50; frm.Dispose(); });
						worker.Start();
						if (delay == 0) worker.Join();
						frm.ShowDialog(null);
					}
					done.Set();
				}, null);
				Assert.True(done.WaitOne(20000), "ShowDialog did not return, delay " + delay);
			}
		}

		[Fact]
		public void LoadingActionRunsItsActionAndRethrows()
		{
			int ran = 0;
			Ui(() =>
			{
				using (var f = new Form())
				{
					f.Show();
					// ran changes from 0 only inside the action, so the check shows the action
					// finished before LoadingAction returned.
					LoadingCircleForm.LoadingAction(f, true, delegate { Thread.Sleep(100); ran = Thread.CurrentThread.ManagedThreadId; });
					Assert.NotEqual(0, ran);
					// An exception thrown in the action must reach the caller as the same type.
					Assert.Throws<InvalidOperationException>(() => LoadingCircleForm.LoadingAction(f, true, new DlgVoidVoid(() => { throw new InvalidOperationException(); })));
				}
			});
		}

		[Fact]
		public void InputBoxGivesTextOnOkAndNullOnCancel()
		{
			foreach (bool ok in new[] { true, false })
			{
				string got = "unset";
				var done = new ManualResetEvent(false);
				// got starts as "unset" so that the null returned on Cancel can be told apart from
				// no result at all.
				_Post.Post(_ => { got = InputBox.Show("t", "p", "def"); done.Set(); }, null);
				WaitFor(() => Application.OpenForms.OfType<InputBox>().Any(f => f.Visible), "input box open");
				Ui(() =>
				{
					var box = Application.OpenForms.OfType<InputBox>().First();
					// Appending "!" to the default makes OK return "def!", while Cancel returns
					// null.
					box.Controls.OfType<TextBox>().First().Text += "!";
					(ok ? box.AcceptButton : box.CancelButton).PerformClick();
				});
				Assert.True(done.WaitOne(20000));
				Assert.Equal(ok ? "def!" : null, got);
			}
		}

		[Fact]
		public void FormSettingsRoundTripThroughXml()
		{
			Ui(() =>
			{
				// The settings object captures the roll's bounds and options, goes through an XML
				// string, and is written onto a fresh Roll.
				var s = new AlertRollForm.XssAlertRollForm();
				using (var roll = new Roll { TopMostEx = false, AutoHideEnable = false, AutoHideWait = 1234, DelayShowEnable = true, DelayShowWait = 321 })
				{
					roll.Bounds = new Rectangle(40, 50, 260, 170);
					s.ReadSetting(roll);
				}
				var ser = new XmlSerializer(typeof(AlertRollForm.XssAlertRollForm));
				var sw = new StringWriter();
				ser.Serialize(sw, s);
				s = (AlertRollForm.XssAlertRollForm)ser.Deserialize(new StringReader(sw.ToString()));
				using (var roll = new Roll())
				{
					s.WriteSetting(roll);
					Assert.Equal(new Rectangle(40, 50, 260, 170), roll.Bounds);
					Assert.Equal(new object[] { false, false, 1234, true, 321 },
						new object[] { roll.TopMostEx, roll.AutoHideEnable, roll.AutoHideWait, roll.DelayShowEnable, roll.DelayShowWait });
				}
				// a minimised window is kept as a normal one
				var fs = new XSSForm();
				// A minimised window is read; its bounds survive the round trip and its state
				// comes back as Normal.
				using (var f = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(10, 20, 300, 200), WindowState = FormWindowState.Minimized })
					fs.ReadSetting(f);
				ser = new XmlSerializer(typeof(XSSForm));
				sw = new StringWriter();
				ser.Serialize(sw, fs);
				fs = (XSSForm)ser.Deserialize(new StringReader(sw.ToString()));
				using (var f = new Form())
				{
					fs.WriteSetting(f);
					Assert.Equal(new Rectangle(10, 20, 300, 200), f.Bounds);
					Assert.Equal(FormWindowState.Normal, f.WindowState);
				}
			});
		}
	}
}
