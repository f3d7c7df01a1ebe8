/*
 * Drives a WinForms launcher in-process: each test builds a fresh Launcher over its own temporary
 * data folder, shows it, reads its private controls and fields through reflection, and clicks its
 * buttons. A UI-thread timer sweeps the open forms every 100 ms, records each dialog's caption,
 * and either closes it or hands it to the test's answer callback, so modal dialogs never block a
 * test. Slow work is awaited by pumping the message loop, and the self-test modes run Launcher.exe
 * as a separate mono process. Tests run one at a time because they share the current directory and
 * the process-wide list of open forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the launcher through its own controls, with the stand-ins of stubs/ (the tests run with
/// stubs/ as the current directory). Each dialog the launcher opens is closed, and its caption noted.
/// </summary>
public class LauncherTests : IDisposable {
    /// <summary>
    /// Folder of the test assembly; Launcher.exe and the payload paths are resolved from here,
    /// independent of the current directory.
    /// </summary>
    private static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A fresh GUID per instance gives every test its own data folder, which Dispose removes
    /// recursively.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captions in the order they were found; a dialog the answer callback leaves open is recorded
    /// again on each later tick.
    /// </summary>
    private readonly List<string> dialogs = new List<string>();
    /// <summary>
    /// A Forms timer ticks on the UI thread, so it also fires inside a modal dialog's own message
    /// loop, and that is how a dialog opened by a click gets closed before the click returns.
    /// </summary>
    private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
    private readonly Launcher form;
    /// <summary>
    /// When set, each found dialog goes to this callback instead of being closed.
    /// </summary>
    private Action<Form> answer;

    // The runner moves the current directory to the test assembly's folder; the launcher finds the
    // Windows stand-ins relative to stubs/, as when it is started from there.
    static LauncherTests() { Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(App, "../../../../stubs")); }

    /// <summary>
    /// The folder must exist before the Launcher is built over it, and the timer runs before Show
    /// so that a dialog raised while showing is also caught.
    /// </summary>
    public LauncherTests() {
        Directory.CreateDirectory(dir);
        form = new Launcher(dir);
        // ToList snapshots the forms because closing one changes Application.OpenForms during the
        // loop; the launcher itself and hidden forms are skipped.
        closer.Tick += delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form && open.Visible).ToList()) { dialogs.Add(open.Text); if (answer != null) answer(open); else open.Close(); } };
        closer.Start();
        form.Show();
        Application.DoEvents();
    }

    /// <summary>
    /// The timer is disposed first so no tick touches forms once the launcher is gone.
    /// </summary>
    public void Dispose() { closer.Dispose(); form.Dispose(); Directory.Delete(dir, true); }

    /// <summary>
    /// Reads a private instance field by name; a wrong name makes GetField return null and the call
    /// throws, and value-type fields such as busy are unboxed by the cast.
    /// </summary>
    private T Get<T>(string field) { return (T)typeof(Launcher).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    private string State { get { return Get<Label>("state").Text; } }
    private string Work { get { return Get<TextBox>("work").Text; } }
    private void Click(string button) { Get<Button>(button).PerformClick(); }
    /// <summary>
    /// Pumps messages every 20 ms for at most 120 seconds and returns false on timeout, so callers
    /// fail through Assert.True instead of hanging.
    /// </summary>
    private static bool WaitFor(Func<bool> condition) {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 120; Thread.Sleep(20)) { Application.DoEvents(); if (condition()) return true; }
        return false;
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file without dashes; for example, the digest bytes AB 01
    /// become "ab01".
    /// </summary>
    private static string Hash(string path) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant(); }
    private static int RunLauncher(string mode, string folder) {
        // The exe path and the folder are wrapped in quotes because the folders contain spaces;
        // the run may take 120000 ms before the assert fails.
        using (Process run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(App, "Launcher.exe") + "\" " + mode + " \"" + folder + "\"") { UseShellExecute = false })) {
            Assert.True(run.WaitForExit(120000));
            return run.ExitCode;
        }
    }

    /// <summary>A CUE with one track, naming its profile in the REM line that the preparation stand-in reads.</summary>
    private string Disc(string profile, long trackBytes) {
        // One folder per profile, so a test can build several discs side by side; SetLength sizes
        // the track without writing its bytes.
        string disc = Path.Combine(dir, "disc " + profile);
        Directory.CreateDirectory(disc);
        using (FileStream track = File.Create(Path.Combine(disc, "track 01.bin"))) track.SetLength(trackBytes);
        File.WriteAllText(Path.Combine(disc, "game.cue"), "REM PROFILE " + profile + "\nFILE \"track 01.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        return Path.Combine(disc, "game.cue");
    }
    /// <summary>
    /// The default track is 3 &lt;&lt; 20 bytes, which is 3 MiB, and position is the index in
    /// gameChoice.
    /// </summary>
    private void StartPreparing(int position, string profile, long trackBytes = 3 << 20) {
        Get<ComboBox>("gameChoice").SelectedIndex = position;
        Get<TextBox>("cue").Text = Disc(profile, trackBytes);
        Click("prepare");
    }
    /// <summary>
    /// Waits until busy clears and then requires the success state, so a failed preparation fails
    /// here.
    /// </summary>
    private void Prepare(int position, string profile) {
        StartPreparing(position, profile);
        Assert.True(WaitFor(() => !Get<bool>("busy")));
        Assert.Equal("Ready to play.", State);
    }
    /// <summary>
    /// Calls the private RunGraphicsTool directly with a report that names only a profile_id,
    /// skipping any file choice.
    /// </summary>
    private void AttachGraphics(string profile) {
        string report = Path.Combine(dir, "packs-report.json");
        File.WriteAllText(report, "{\"profile_id\": \"" + profile + "\"}");
        typeof(Launcher).GetMethod("RunGraphicsTool", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { report });
    }

    [Fact]
    public void SelfTestPasses() {
        string root = Path.Combine(dir, "self-test");
        int code = RunLauncher("--self-test", root);
        // If passed.txt is missing, the assert message is the text of any failed.txt in the root.
        Assert.True(File.Exists(Path.Combine(root, "passed.txt")), string.Concat(Directory.GetFiles(root, "failed.txt").Select(File.ReadAllText)));
        Assert.Equal(0, code);
    }

    [Fact]
    public void StartsReadyToPrepare() {
        Assert.Equal("Select your CUE or CHD image and click Prepare game.", State);
        Assert.True(Get<Button>("prepare").Enabled);
        Assert.False(Get<Button>("play").Enabled);
    }

    [Fact]
    public void BrowseTakesTheChosenDisc() {
        string disc = Disc("scenario1-usa-v1_001", 1);
        // Mono's dialog opens in the folder it last showed (kept in ~/.mono/mwf_config) and refuses
        // a file while that folder is gone, so it is first moved to the disc's folder.
        answer = dialog => { foreach (string path in new[] { Path.GetDirectoryName(disc), disc }) { dialog.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path; dialog.AcceptButton.PerformClick(); } };
        Click("selectDisc");
        Assert.Equal(disc, Get<TextBox>("cue").Text);
    }

    [Fact]
    public void PrepareMakesTheChosenGamePlayable() {
        // Index 2 paired with its matching profile; the work folder name and the three-step
        // progress bar are checked after.
        Prepare(2, "scenario2-translation-v24");
        Assert.EndsWith("-Scenario2-v24", Work);
        Assert.True(Get<Button>("play").Enabled);
        Assert.Equal(3, Get<ProgressBar>("progress").Maximum);
        Assert.Contains("\"profile_id\": \"scenario2-translation-v24\"", File.ReadAllText(Path.Combine(Work, "desktop-ready.json")));
    }

    [Fact]
    public void PrepareWithoutDiscStartsNothing() {
        // No CUE has been chosen, so exactly one dialog is expected and no worker process may
        // exist.
        Click("prepare");
        Assert.Single(dialogs);
        Assert.Null(Get<Process>("worker"));
    }

    [Fact]
    public void PrepareStopsOnADiscOfAnotherScenario() {
        // Index 0 with a disc naming another scenario's profile.
        StartPreparing(0, "scenario3-translation-v25_1");
        Assert.True(WaitFor(() => dialogs.Count > 0));
        Assert.Equal(new[] { "Preparation stopped" }, dialogs);
        Assert.Equal("Preparation did not finish. Your saves were kept.", State);
        Assert.False(File.Exists(Path.Combine(Work, "desktop-ready.json")));
    }

    [Fact]
    public void CancelEndsPreparationAndClosingAsksFirst() {
        // 64L << 30 bytes, which is 64 GiB, keeps the reading step running long enough to close
        // and cancel during it.
        StartPreparing(0, "scenario1-usa-v1_001", 64L << 30);
        Assert.True(WaitFor(() => State.StartsWith("Reading")));
        Process worker = Get<Process>("worker");
        // Closing while busy must only raise the "Preparation is running" dialog, which the timer
        // closes, so the form and the worker stay alive.
        form.Close();
        Assert.Equal(new[] { "Preparation is running" }, dialogs);
        Assert.True(form.Visible && !worker.HasExited);
        Click("cancel");
        Assert.True(WaitFor(() => !Get<bool>("busy")));
        Assert.Equal("Preparation cancelled. Your saves were kept; you can retry.", State);
        Assert.True(worker.HasExited);
    }

    [Fact]
    public void SelfTestReadyPlaysAPreparedGame() {
        Prepare(1, "scenario1-translation");
        // Runs the prepared work folder through a separate launcher process and then inspects the
        // launch log it wrote.
        Assert.Equal(0, RunLauncher("--self-test-ready", Work));
        Assert.True(File.Exists(Path.Combine(Work, "play-passed.txt")));
        string log = File.ReadAllText(Path.Combine(Work, "desktop-launch.log"));
        Assert.Contains("powershell.exe -NoProfile -ExecutionPolicy Bypass -File", log);
        Assert.Contains("ran with: --disc " + Get<TextBox>("cue").Text + " --saves " + Work + " --headless --vblanks 1800", log);
    }

    [Fact]
    public void PlayShowsTheGameRunningUntilItExits() {
        Prepare(3, "scenario3-translation-v25_1");
        Click("play");
        Assert.Equal("Game running. Close the game to change setup or import saves.", State);
        Assert.False(Get<Button>("prepare").Enabled);
        Assert.True(WaitFor(() => Get<Process>("game") == null));
        Assert.Equal("Ready to play.", State);
        // The save import is expected to be run with the payload's python.exe under the test
        // assembly folder.
        Assert.Equal(Path.Combine(App, "payload", "python", "python.exe"), File.ReadAllText(Path.Combine(Work, "save-import-python.txt")));
    }

    [Fact]
    public void GameErrorIsReported() {
        Prepare(0, "scenario1-usa-v1_001");
        // native-build.txt holds the name of the subfolder that contains saturn.exe.
        string exe = Path.Combine(Work, File.ReadAllText(Path.Combine(Work, "native-build.txt")), "saturn.exe"), ready = Path.Combine(Work, "desktop-ready.json");
        string before = Hash(exe);
        // The game is replaced by a script that exits with code 3, and its new hash replaces the
        // old one in desktop-ready.json, so the recorded hash still matches the file.
        File.WriteAllText(exe, "#!/bin/sh\nexit 3\n");
        File.WriteAllText(ready, File.ReadAllText(ready).Replace(before, Hash(exe)));
        Click("play");
        Assert.True(WaitFor(() => Get<Process>("game") == null));
        Assert.Equal("Game stopped with an error. See desktop-launch.log in your data folder.", State);
    }

    [Fact]
    public void SaveFolderAndGameToolsOpen() {
        // Before any preparation, opening the save folder only raises a dialog.
        Click("openFolder");
        Assert.Equal(new[] { "Save folder" }, dialogs);
        Prepare(2, "scenario2-translation-v24");
        Click("import");
        Click("controller");
        Click("openFolder");
        // They run on by themselves; their folder stays until they end.
        Assert.True(WaitFor(() => Directory.GetDirectories("/proc/self/task").All(task => File.ReadAllText(task + "/children").Trim() == "")));
        Assert.Equal(new[] { "Save folder" }, dialogs);
    }

    [Fact]
    public void GraphicsAttachAndDetach() {
        Prepare(2, "scenario2-translation-v24");
        string packs = Path.Combine(Work, "ai-packs.json");
        AttachGraphics("scenario2-translation-v24");
        // Attaching writes ai-packs.json and enables returning to the original artwork; clicking
        // that button removes the file and disables the button again.
        Assert.True(File.Exists(packs) && Get<Button>("originalGraphics").Enabled);
        Assert.Equal("Optional artwork attached. Choose AI graphics in the game's menu.", State);
        Click("originalGraphics");
        Assert.False(File.Exists(packs) || Get<Button>("originalGraphics").Enabled);
        Assert.Equal("Original artwork selected. Saves are unchanged.", State);
    }

    [Fact]
    public void GraphicsRefusesPacksOfAnotherGame() {
        Prepare(2, "scenario2-translation-v24");
        // A report naming another game's profile must raise the "Optional graphics" dialog and
        // write no packs file.
        AttachGraphics("scenario3-translation-v25_1");
        Assert.Equal(new[] { "Optional graphics" }, dialogs);
        Assert.False(File.Exists(Path.Combine(Work, "ai-packs.json")));
    }
}
