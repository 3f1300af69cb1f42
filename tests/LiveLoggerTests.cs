/*
 * Drives LiveLogger through its extension interfaces as the host would: it writes the config file
 * under the user's Personal folder, answers LiveLogger's message boxes with a timer, and feeds it
 * sessions built from URLs. Load writes or deletes the config and then calls OnLoad. Shown runs a
 * session through AutoTamperRequestBefore and adds it to the shared host list unless the session
 * gets a "ui-hide" flag. The constructor empties the log folder and the host list, because both
 * outlive each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Fiddler;
using LiveInspector;
using Xunit;

// LiveLogger's settings are static, so every test stays in this one class and they run one after another.
public class LiveLoggerTests
{
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    static readonly string Config = Path.Combine(Home, "Fiddler2", "Scripts", "Liveconfig.xml");
    static readonly string Logs = Path.Combine(Home, "Fiddler2", "LiveLogs");
    /// <summary>
    /// Allows two hosts and one extension, so the filter tests can tell allowed URLs from rejected
    /// ones.
    /// </summary>
    const string LocalConfig = "<LiveConfig><ValidHostNames>localhost;example.org</ValidHostNames><ValidFileExtensions>.aspx</ValidFileExtensions></LiveConfig>";

    readonly LiveLogger logger = new LiveLogger();

    public LiveLoggerTests()
    {
        // Deletes the logs so that the file counts in later asserts start from zero.
        if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
        FiddlerApplication.UI.Sessions.Clear();
    }

    // Calls action while a timer answers the first message box that opens; returns its caption, or null if none opened.
    static string Answer(DialogResult answer, Action action)
    {
        string caption = null;
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                // Ticks that find no open form do nothing, so the timer keeps polling until the
                // box appears.
                if (Application.OpenForms.Count == 0) return;
                timer.Stop();
                Form box = Application.OpenForms[0];
                caption = box.Text;
                // Setting DialogResult closes the modal box and returns the answer to the code
                // that opened it.
                box.DialogResult = answer;
            };
            timer.Start();
            action();
        }
        return caption;
    }

    string Load(string configXml, DialogResult answer = DialogResult.OK)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        // A null config means the file is absent, not empty.
        if (configXml == null) File.Delete(Config); else File.WriteAllText(Config, configXml);
        return Answer(answer, ((IFiddlerExtension)logger).OnLoad);
    }

    bool Shown(string url)
    {
        Session session = new Session(url);
        ((IAutoTamper)logger).AutoTamperRequestBefore(session);
        bool shown = !session.oFlags.ContainsKey("ui-hide");
        if (shown) FiddlerApplication.UI.Sessions.Add(session);
        return shown;
    }

    [Fact]
    public void FilterKeepsOnlyPlainHttpToListedHostsAndExtensions()
    {
        Assert.Null(Load(LocalConfig));
        Assert.True(Shown("http://localhost/a.aspx"));
        Assert.True(Shown("http://example.org/b.aspx?x=1.jpg"));
        Assert.True(Shown("http://LocalHost/Dir/C.ASPX"));
        Assert.False(Shown("https://localhost/a.aspx"));
        Assert.False(Shown("http://www.localhost/a.aspx"));
        Assert.False(Shown("http://other.org/a.aspx"));
        Assert.False(Shown("http://localhost/a.html"));
        Assert.False(Shown("http://localhost/a.jpg?page.aspx"));
    }

    [Fact]
    public void SettingsRestoreDefaultExtensionsOrHideEverything()
    {
        // Without ValidFileExtensions any extension passes, even ".dll".
        Load("<LiveConfig><ValidHostNames>localhost</ValidHostNames></LiveConfig>");
        Assert.True(Shown("http://localhost/a.html"));
        Assert.True(Shown("http://localhost/a.dll"));

        // A missing or malformed config opens a box with an empty caption and then hides
        // everything.
        Assert.Equal("", Load(null));
        Assert.False(Shown("http://localhost/a.html"));

        Assert.Equal("", Load("<LiveConfig><ValidHostNames>localhost"));
        Assert.False(Shown("http://localhost/a.html"));
    }

    void Unload()
    {
        ((IFiddlerExtension)logger).OnBeforeUnload();
    }

    [Fact]
    public void OlderLogsAreDeletedOnlyOnYes()
    {
        Load(LocalConfig);
        string old = Path.Combine(Logs, "old.zip");
        File.WriteAllText(old, "");
        // A zip already in the log folder triggers the "Log File Delete" prompt, and only Yes
        // removes it.
        Assert.Equal("Log File Delete", Load(LocalConfig, DialogResult.No));
        Assert.True(File.Exists(old));
        Assert.Equal("Log File Delete", Load(LocalConfig, DialogResult.Yes));
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void ExitSavesListedSessionsOnlyAfterAMatch()
    {
        Load(LocalConfig);
        Shown("http://other.org/a.aspx");
        Unload();
        // A session that was filtered out never reaches the list, so there is nothing to save.
        Assert.Empty(Directory.GetFiles(Logs));

        Shown("http://localhost/a.aspx");
        Unload();
        // The archive name starts with "Log_" and the date in yyyyMMMdd form, and it holds one
        // entry for each listed session.
        string zip = Assert.Single(Directory.GetFiles(Logs, "Log_" + DateTime.Today.ToString("yyyyMMMdd") + "_*.zip"));
        using (ZipArchive archive = new ZipArchive(File.OpenRead(zip)))
        using (StreamReader reader = new StreamReader(Assert.Single(archive.Entries).Open()))
        {
            Assert.Equal("http://localhost/a.aspx", reader.ReadToEnd());
        }
    }

    [Fact]
    public void CommandLoadsAnArchiveAndStopsFilteringUntilAnotherCommand()
    {
        Load(LocalConfig);
        Shown("http://localhost/a.aspx");
        Unload();
        string zip = Assert.Single(Directory.GetFiles(Logs));
        FiddlerApplication.UI.Sessions.Clear();

        // While an archive is loaded, every session is shown, and unloading writes no new log.
        Assert.True(logger.OnExecAction(zip));
        Assert.Equal("http://localhost/a.aspx", Assert.Single(FiddlerApplication.UI.Sessions).fullUrl);
        Assert.True(Shown("https://other.org/a.jpg"));
        File.Delete(zip);
        Unload();
        Assert.Empty(Directory.GetFiles(Logs));

        // A path that no longer exists is not handled, and filtering resumes.
        Assert.False(logger.OnExecAction(zip));
        Assert.False(Shown("https://other.org/a.jpg"));
    }
}
