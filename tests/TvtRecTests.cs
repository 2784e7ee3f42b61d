/*
 * Tests the recorder application and its preferences file: the program's entry point is launched
 * on a separate thread and events are read back from the main form's list box, preferences are
 * round-tripped through the XML file beside the test binaries, the write-suppression switch is
 * checked, and bad or missing files are read. Each test deletes that file when done so the others
 * start from a clean state.
 */
using Ixrodor.Providers.Twitter;
using Ixrodor.TvtRec;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class TvtRecTests
{
	static string PreferenceFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tvtrec.pref.xml");

	[Fact]
	public void MainListsBroadcastEventsAndWritesPreferencesOnClose()
	{
		File.Delete(PreferenceFile);
		// The entry point runs on its own thread so the test can keep polling, and Windows Forms
		// needs that thread set to a single-threaded apartment before Start.
		var main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
		main.SetApartmentState(ApartmentState.STA);
		main.Start();

		MainForm form = null;
		// The form appears on the other thread at an unknown moment, so the test polls the open
		// forms for up to 10 seconds.
		Assert.True(SpinWait.SpinUntil(() => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null, 10000));
		var list = form.Controls.OfType<ListBox>().Single();
		string line = null;
		// Posts the event up to 20 times, half a second apart, until a first list entry appears;
		// the items are read through Invoke because they belong to the UI thread.
		for (int i = 0; i < 20 && line == null; i++)
		{
			PluginClientTests.Post("EVENT_SERVICECHANGE", "0003", 32736, 1025);
			Thread.Sleep(500);
			line = (string)form.Invoke(new Func<object>(() => list.Items.Cast<object>().FirstOrDefault()));
		}
		Assert.Equal("EVENT_SERVICECHANGE Enabled, Preview RECORD_STATUS_NOTRECORDING TSID=32736 SID=1025", line);

		form.Invoke(new MethodInvoker(form.Close));
		// Closing the form must end the entry point within 10 seconds, and the close is expected
		// to have written the preferences file.
		Assert.True(main.Join(10000));
		Assert.True(File.Exists(PreferenceFile));
		File.Delete(PreferenceFile);
	}

	[Fact]
	public void WriteThenReadRoundTripsAndCloneCopies()
	{
		var prefs = new Preferences { UserId = "user", Password = "secret" };
		prefs.Nicojk.Enabled = true;
		prefs.Twitter.Enabled = true;
		var info = new OAuthAccessInfo();
		TwitterService.AccessInfo = info;
		try
		{
			Assert.True(prefs.Write());
			var clone = prefs.Clone();
			// After Write and Clone, the static access info is a different object from the one
			// assigned, and once it is cleared, Preferences.Read sets it again; these calls change
			// shared static state, which the finally block resets.
			Assert.NotSame(info, TwitterService.AccessInfo);
			TwitterService.AccessInfo = null;
			foreach (var read in new[] { clone, Preferences.Read() })
			{
				Assert.Equal("user", read.UserId);
				Assert.Equal("secret", read.Password);
				Assert.True(read.Nicojk.Enabled);
				Assert.True(read.Twitter.Enabled);
			}
			Assert.NotNull(TwitterService.AccessInfo);
		}
		finally
		{
			TwitterService.AccessInfo = null;
			File.Delete(PreferenceFile);
		}
	}

	[Fact]
	public void WriteForbiddenLeavesTheFileUntouched()
	{
		File.WriteAllText(PreferenceFile, "kept");
		// WriteForbidden is static, so the finally block must clear it or later writes in other
		// tests would also be suppressed; Write still reports success.
		Preferences.WriteForbidden = true;
		try
		{
			Assert.True(new Preferences { UserId = "other" }.Write());
			Assert.Equal("kept", File.ReadAllText(PreferenceFile));
		}
		finally
		{
			Preferences.WriteForbidden = false;
			File.Delete(PreferenceFile);
		}
	}

	[Fact]
	public void MalformedFileThrowsWhileAMissingOneGivesDefaults()
	{
		File.WriteAllText(PreferenceFile, "<Preferences userid=");
		try
		{
			// Truncated XML must surface as an InvalidOperationException or a subclass of it, not
			// be silently replaced with defaults.
			Assert.ThrowsAny<InvalidOperationException>(() => Preferences.Read());
		}
		finally
		{
			File.Delete(PreferenceFile);
		}
		// With the file deleted, Read returns defaults: no user id and Twitter disabled.
		var defaults = Preferences.Read();
		Assert.Null(defaults.UserId);
		Assert.False(defaults.Twitter.Enabled);
	}
}
