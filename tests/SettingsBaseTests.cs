/*
 * Tests SettingsBase's save, load and construction through small subclasses. Sample counts its
 * ReadSettings and WriteSettings hooks, so the tests can check which hook runs on save and on
 * load, and when a load falls back to defaults. Unserializable holds an interface-typed member,
 * which makes construction throw.
 */
using System;
using System.IO;
using MISAZO.XmlSerializerSetting;
using Xunit;

namespace Tests
{
	public class SettingsBaseTests
	{
		public class Sample : SettingsBase
		{
			public int Number = 1;
			public string Text { get; set; } = "default";
			internal int Written, Read;
			public override void ReadSettings() { Read++; }
			public override void WriteSettings() { Written++; }
		}
		public class Unserializable : SettingsBase
		{
			public IDisposable Member;
		}

		static string TempFile() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".setting"); }

		[Fact]
		public void SaveThenLoadCopiesValuesAndRunsHooks()
		{
			string path = TempFile();
			try {
				var saved = new Sample { Number = 7, Text = "kept" };
				saved.Save(path);
				// Saving runs ReadSettings and loading runs WriteSettings, so the counts cross
				// over.
				Assert.Equal(1, saved.Read);
				var loaded = new Sample();
				loaded.Load(path);
				Assert.Equal(7, loaded.Number);
				Assert.Equal("kept", loaded.Text);
				Assert.Equal(1, loaded.Written);
			} finally { File.Delete(path); }
		}

		[Fact]
		public void MissingOrBrokenFileKeepsDefaultsUnlessStrict()
		{
			string path = TempFile();
			var missing = new Sample();
			missing.AutoInitializeOnLoadError = false;
			// Even in strict mode, a missing file neither throws nor changes the defaults, and
			// WriteSettings still runs once.
			missing.Load(path);
			Assert.Equal(1, missing.Number);
			Assert.Equal(1, missing.Written);
			try {
				File.WriteAllText(path, "<Sample><Number>oops");
				var lenient = new Sample();
				lenient.Load(path);
				Assert.Equal(1, lenient.Number);
				Assert.Equal("default", lenient.Text);
				Assert.Equal(1, lenient.Written);
				var strict = new Sample();
				strict.AutoInitializeOnLoadError = false;
				Assert.ThrowsAny<Exception>(() => strict.Load(path));
				// A strict load of broken XML throws before WriteSettings runs.
				Assert.Equal(0, strict.Written);
			} finally { File.Delete(path); }
		}

		[Fact]
		public void SerializerFailureIsReportedAtConstruction()
		{
			Assert.Throws<XmlSerializerInitializeException>(() => new Unserializable());
		}
	}
}
