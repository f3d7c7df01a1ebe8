/*
 * Shows a fixed-size Windows Forms window where the user picks one of four game entries, points it
 * at a disc image and a data folder, runs a bundled Python preparation script, and then starts the
 * prepared game through a PowerShell script. Each entry's key looks up, through small parallel
 * tables, the scenario number passed to preparation and a data-folder suffix. Its disc and folder
 * paths are kept in a JSON settings file that falls back to a per-user location when the
 * application folder can't be written. A readiness check compares the data folder's
 * desktop-ready.json, native-build.txt and the built executable's SHA-256 against the package
 * build ID and the chosen entry, and that result decides which buttons are enabled. Child
 * processes report on worker threads, so their handlers post UI changes to the form's thread, and
 * the busy flag both locks the controls during preparation and mutes change handlers while paths
 * are swapped in code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing;

/// <summary>
/// Game keys 0–3 index Scenarios, DataSuffixes and the saved per-game entries, while combo-box
/// positions follow a different order; DisplayGames turns a position into a key.
/// </summary>
internal class Launcher : Form {
    /// <summary>
    /// Known profile IDs in scenario order, used only when the profiles folder is absent: a match's
    /// index plus one gives the scenario, and only the first entry counts as the original USA
    /// Scenario 1.
    /// </summary>
    private static readonly string[] Profiles = new string[] {"scenario1-usa-v1_001","scenario2-translation-v24","scenario3-translation-v25_1"};
    private static readonly int[] Scenarios = new int[] {1,2,3,1};
    /// <summary>
    /// Position 1 (translated Scenario 1) is key 3, so keys 0–2 line up with scenarios 1–3 while
    /// the translated entry still prepares as scenario 1 through Scenarios[3].
    /// </summary>
    private static readonly int[] DisplayGames = new int[] {0,3,1,2};
    /// <summary>
    /// Appended to the default data folder: key 0 uses the bare default and every other key gets
    /// its own folder, so entries never share saves or prepared files.
    /// </summary>
    private static readonly string[] DataSuffixes = new string[] {"","-Scenario2-v24","-Scenario3-v25_1","-Scenario1-Translated"};
    private readonly string root, defaultDataRoot; private int activeGame;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly TextBox cue, work; private readonly Button selectDisc, selectWork, prepare, play, cancel, controller, import, openFolder, graphics, originalGraphics;
    private readonly Label state; private readonly ProgressBar progress;
    private readonly ComboBox gameChoice;
    private Process worker, game; private string settingsPath, fallbackSettingsPath, packageId;
    private bool busy, cancelled; private string lastError, smokePlayRoot;

    /// <summary>
    /// JavaScriptSerializer returns nested JSON objects as dictionaries too, which the casts to
    /// Dictionary&lt;string,object&gt; elsewhere rely on.
    /// </summary>
    private Dictionary<string,object> Read(string path){return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));}
    /// <summary>
    /// Reads the primary file when it exists or when no fallback is set, otherwise the fallback, so
    /// settings stored only at the fallback still load; throws if the chosen file is missing, which
    /// callers catch.
    /// </summary>
    private Dictionary<string,object> ReadSavedSettings(){ return Read(File.Exists(settingsPath)||string.IsNullOrEmpty(fallbackSettingsPath)?settingsPath:fallbackSettingsPath); }
    /// <summary>
    /// Scans every profile JSON for a matching id and returns its scenario, 0 when none matches,
    /// and throws when two files share the ID; without the folder, "scenario3-translation-v25_1" is
    /// index 2 and gives 3.
    /// </summary>
    private int ProfileScenario(string identifier){
        string dir=Path.Combine(root,"payload","app","profiles");
        if(!Directory.Exists(dir))return Array.IndexOf(Profiles,identifier)+1;
        int found=0;
        foreach(string file in Directory.GetFiles(dir,"*.json")){
            Dictionary<string,object> profile=Read(file);if((string)profile["id"]!=identifier)continue;
            if(found!=0)throw new Exception("Duplicate revision profile ID");
            found=Convert.ToInt32(profile["scenario"]);
        }
        return found;
    }
    /// <summary>
    /// Scenarios 1–3 become keys 0–2, except that a scenario-1 profile other than Profiles[0] is
    /// the translated entry, key 3; an unknown ID yields scenario 0 and so -1.
    /// </summary>
    private int ProfileGame(string identifier){int scenario=ProfileScenario(identifier);if(scenario<1||scenario>3)return -1;return scenario==1&&identifier!=Profiles[0]?3:scenario-1;}
    /// <summary>
    /// Once the change handler is attached, this runs the per-game path swap unless busy is set or
    /// the position is unchanged.
    /// </summary>
    private void SelectGame(int key){gameChoice.SelectedIndex=Array.IndexOf(DisplayGames,key);}
    /// <summary>
    /// Quotes one argument for a Windows command line: backslashes stay literal unless they come
    /// before a quote or the closing quote, where they are doubled. Example: C:\a\ becomes "C:\a\\"
    /// and a\"b becomes "a\\\"b".
    /// </summary>
    private static string Quote(string value){StringBuilder sb=new StringBuilder("\"");int pending=0;foreach(char c in value){if(c=='\\'){pending++;}else{if(c=='"'){sb.Append('\\',pending*2+1);sb.Append('"');}else{sb.Append('\\',pending);sb.Append(c);}pending=0;}}sb.Append('\\',pending*2);return sb.Append('"').ToString();}
    /// <summary>
    /// Lowercase hex with no separators, the form Ready compares against executable_sha256.
    /// </summary>
    private static string Hash(string path){using(FileStream f=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Posts work to the form's thread from process callbacks; if the form is disposed or has no
    /// handle yet, the action is dropped, not queued.
    /// </summary>
    private void Ui(Action action){ if(!IsDisposed && IsHandleCreated) BeginInvoke(action); }
    private Label TextAt(string text,int x,int y,int width,int height){Label label=new Label{Text=text,Left=x,Top=y,Width=width,Height=height};Controls.Add(label);return label;}
    private void ButtonAt(Button button,string text,int x,int y,int width,EventHandler click){button.Text=text;button.SetBounds(x,y,width,34);button.Click+=click;Controls.Add(button);}

    public Launcher(string testRoot) {
        root=AppDomain.CurrentDomain.BaseDirectory;
        cue=new TextBox(); work=new TextBox(); selectDisc=new Button(); selectWork=new Button(); prepare=new Button(); play=new Button(); cancel=new Button(); controller=new Button(); import=new Button(); openFolder=new Button(); graphics=new Button(); originalGraphics=new Button();
        state=new Label(); gameChoice=new ComboBox(); progress=new ProgressBar();
        this.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Text="Shining Force III Native";ClientSize=new Size(850,455);MinimumSize=MaximumSize=Size;Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
        TextAt("Shining Force III Native",24,20,800,35).Font=new Font("Segoe UI",20,FontStyle.Bold);
        TextAt("Game",25,65,120,25);gameChoice.DropDownStyle=ComboBoxStyle.DropDownList;gameChoice.SetBounds(155,62,667,28);gameChoice.Items.AddRange(new object[]{"Scenario 1 — original USA","Scenario 1 — translated (experimental)","Scenario 2 — translated (experimental)","Scenario 3 — translated (experimental)"});gameChoice.SelectedIndex=0;Controls.Add(gameChoice);
        // Owner drawing paints each item in the form font; e.Index is -1 when there is no item to
        // draw.
        gameChoice.DrawMode=DrawMode.OwnerDrawFixed;gameChoice.DrawItem+=delegate(object sender,DrawItemEventArgs e){e.DrawBackground();if(e.Index>=0)using(SolidBrush textBrush=new SolidBrush(e.ForeColor))e.Graphics.DrawString(gameChoice.Items[e.Index].ToString(),Font,textBrush,e.Bounds);e.DrawFocusRectangle();};
        TextAt("Choose your disc once. The app prepares it automatically, then you can play.\nNo compiler installation or commands needed. Your disc files stay on your PC.",25,99,790,48);
        TextAt("Disc CUE / CHD",25,160,120,25);cue.SetBounds(155,157,535,28);Controls.Add(cue);
        ButtonAt(selectDisc, "Browse...", 702, 154, 120, delegate(object a,EventArgs b){ using(OpenFileDialog f=new OpenFileDialog{Filter="Saturn disc image (*.cue;*.chd)|*.cue;*.chd",Title="Choose your own supported Saturn disc"}) if(f.ShowDialog(this)==DialogResult.OK)cue.Text=f.FileName; });
        TextAt("Game and saves",25,206,125,25);work.SetBounds(155,203,535,28);Controls.Add(work);
        ButtonAt(selectWork, "Choose...", 702, 200, 120, delegate(object a,EventArgs b){ using(FolderBrowserDialog f=new FolderBrowserDialog{Description="Choose the folder for this game's saves, quick states and prepared files. Choosing a different folder does not move existing saves.",SelectedPath=work.Text}) if(f.ShowDialog(this)==DialogResult.OK){work.Text=f.SelectedPath; RefreshReady();} });
        TextAt("Saves and quick states are stored in this folder. Changing folders does not move them.\nPreparation can take several minutes and needs several GB of free space.",25,239,795,40);
        state.SetBounds(25,281,795,25);Controls.Add(state);
        progress.SetBounds(25,312,795,14);Controls.Add(progress);
        ButtonAt(prepare, "Prepare game", 25, 346, 140, Prepare);
        ButtonAt(play, "Play", 175, 346, 80, Play);
        ButtonAt(controller, "Controller setup", 265, 346, 155, delegate(object a,EventArgs b){LaunchControllerSetup();});
        ButtonAt(import, "Save manager", 430, 346, 125, delegate(object a,EventArgs b){LaunchScript("import-saturn-save.ps1", true);});
        ButtonAt(openFolder, "Open save folder", 565, 346, 145, delegate(object a,EventArgs b){ if(Directory.Exists(work.Text)) Process.Start("explorer.exe", Quote(work.Text)); else MessageBox.Show(this, "This folder does not exist yet. It will be created when you prepare the game.", "Save folder"); });
        ButtonAt(cancel, "Cancel", 720, 346, 100, delegate(object a,EventArgs b){CancelWorker();});
        ButtonAt(graphics, "Optional graphics...", 25, 397, 180, delegate(object a,EventArgs b){SelectGraphics();});
        ButtonAt(originalGraphics, "Use original graphics", 215, 397, 200, delegate(object a,EventArgs b){RunGraphicsTool(null);});
        TextAt("Optional local artwork; build packs from your own disc.",430,403,395,34);
        // By default settings sit beside the executable, while the fallback settings and the
        // default data folder sit under the user's local application data.
        fallbackSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SFIII Native","launcher.json");settingsPath=Path.Combine(root,"launcher-settings.json");work.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SFIII Native","Game");
        // Test runs keep settings and data inside the test folder and clear the fallback so
        // nothing outside it is read or written.
        if(testRoot!=null){settingsPath=Path.Combine(testRoot,"launcher.json");fallbackSettingsPath=null;work.Text=Path.Combine(testRoot,"Game");}
        // Fixed before saved settings load, so per-game default folders always derive from this
        // base, not from a remembered folder.
        defaultDataRoot=work.Text;
        // Restores the last session; the selection is clamped to 0–3 and applied before the change
        // handler below is attached, so it triggers no swap. Any failure, such as no settings
        // file, keeps the defaults.
        try{Dictionary<string,object> saved=ReadSavedSettings();cue.Text=(string)saved["cue"];work.Text=(string)saved["work"];if(saved.ContainsKey("selected")){activeGame=Math.Max(0,Math.Min(Scenarios.Length-1,Convert.ToInt32(saved["selected"])));SelectGame(activeGame);}}catch{}
        // SaveSettings runs before activeGame changes so the outgoing entry's paths are stored
        // under its own key; the new entry then gets its saved paths or an empty disc and its
        // suffixed default folder. busy blocks re-entry and the TextChanged refreshes during the
        // swap, and the second save records the new selection.
        gameChoice.SelectedIndexChanged+=delegate{if(busy)return;SaveSettings();activeGame=DisplayGames[gameChoice.SelectedIndex];busy=true;cue.Text="";work.Text=defaultDataRoot+DataSuffixes[activeGame];try{Dictionary<string,object> games=(Dictionary<string,object>)ReadSavedSettings()["games"];Dictionary<string,object> entry=(Dictionary<string,object>)games[activeGame.ToString()];cue.Text=(string)entry["cue"];work.Text=(string)entry["work"];}catch{}busy=false;SaveSettings();RefreshReady();};
        // Without a readable build_id, packageId stays null, which keeps Prepare disabled and the
        // extraction message shown.
        try{packageId=(string)Read(Path.Combine(root,"payload","package.json"))["build_id"];}catch{state.Text="Extract the complete application ZIP before running it.";prepare.Enabled=false;}
        cue.TextChanged+=delegate{ if(!busy) RefreshReady(); }; work.TextChanged+=delegate{ if(!busy) RefreshReady(); }; Shown+=delegate{ RefreshReady(); };
        // Declining keeps the form open; otherwise the worker's process tree is killed before
        // closing.
        FormClosing+=delegate(object sender, FormClosingEventArgs e){if(busy&&MessageBox.Show(this,"Cancel preparation and close? Existing saves will be kept.","Preparation is running",MessageBoxButtons.YesNo)!=DialogResult.Yes)e.Cancel=true;else CancelWorker();};
    }

    /// <summary>
    /// Rewrites the whole file with the current paths at top level and under activeGame in the
    /// games map, which is read back first so other entries survive. On an I/O or access error the
    /// same data goes to the fallback; other errors, or no fallback, propagate.
    /// </summary>
    private void SaveSettings(){Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));Dictionary<string,object> games=new Dictionary<string,object>();try{games=(Dictionary<string,object>)ReadSavedSettings()["games"];}catch{}games[activeGame.ToString()]=new Dictionary<string,object>{{"cue",cue.Text},{"work",work.Text}};string data=json.Serialize(new Dictionary<string,object>{{"cue",cue.Text},{"work",work.Text},{"selected",activeGame},{"games",games}});try{File.WriteAllText(settingsPath,data);}catch(Exception ex){if(string.IsNullOrEmpty(fallbackSettingsPath)||!(ex is IOException||ex is UnauthorizedAccessException))throw;Directory.CreateDirectory(Path.GetDirectoryName(fallbackSettingsPath));File.WriteAllText(fallbackSettingsPath,data);}}
    private bool Ready(){
        // Requires desktop-ready.json to match the entry, disc and package: a file without
        // profile_id counts only for key 0, the disc must equal source as full paths ignoring
        // case, and native-build.txt must name the same single build-desktop-* folder with the
        // current build ID. An empty disc box is filled from source as a side effect; any missing
        // file or key gives false.
        try{Dictionary<string,object> ready=Read(Path.Combine(work.Text,"desktop-ready.json"));string expected=(string)ready["cue"];string source=ready.ContainsKey("source")?(string)ready["source"]:expected;if(!ready.ContainsKey("profile_id")&&activeGame!=0)return false;if(ready.ContainsKey("profile_id")&&ProfileGame((string)ready["profile_id"])!=activeGame)return false;if(string.IsNullOrWhiteSpace(cue.Text))cue.Text=source;if(!string.Equals(Path.GetFullPath(cue.Text),Path.GetFullPath(source),StringComparison.OrdinalIgnoreCase))return false;string build=File.ReadAllText(Path.Combine(work.Text,"native-build.txt")).Trim();string dir=ready.ContainsKey("build_directory")?(string)ready["build_directory"]:"build-desktop-"+packageId;if(!Regex.IsMatch(dir,"^build-desktop-[A-Za-z0-9_-]+$")||build!=dir||(string)ready["build_id"]!=packageId)return false;
            // Both recorded disc files must still exist and saturn.exe's hash must equal the
            // recorded one, so a replaced or incomplete executable isn't playable.
            string exePath=Path.Combine(work.Text,build,"saturn.exe");return File.Exists(source)&&File.Exists(expected)&&Hash(exePath)==(string)ready["executable_sha256"];
        }catch{return false;}
    }
    /// <summary>
    /// Recomputes every control from Ready() and whether a game process is held; skipped while busy
    /// so SetBusy's locked state stands. Cancel is only ever enabled by SetBusy(true).
    /// </summary>
    private void RefreshReady(){if(busy)return;bool ready=Ready();bool running=game!=null;play.Enabled=ready&&!running;controller.Enabled=ready&&!running;import.Enabled=ready&&!running;graphics.Enabled=ready&&!running;originalGraphics.Enabled=ready&&!running&&File.Exists(Path.Combine(work.Text,"ai-packs.json"));gameChoice.Enabled=!running;prepare.Enabled=packageId!=null&&!running;selectDisc.Enabled=selectWork.Enabled=cue.Enabled=work.Enabled=!running;cancel.Enabled=false;state.Text=packageId==null?"Extract the complete application ZIP before running it.":running?"Game running. Close the game to change setup or import saves.":(ready?"Ready to play.":"Select your CUE or CHD image and click Prepare game.");}
    /// <summary>
    /// Shows an indeterminate bar until a status report with a total switches it to continuous;
    /// clearing busy hands control states back to RefreshReady.
    /// </summary>
    private void SetBusy(bool value){busy=value;gameChoice.Enabled=!value;prepare.Enabled=play.Enabled=controller.Enabled=import.Enabled=graphics.Enabled=originalGraphics.Enabled=selectDisc.Enabled=selectWork.Enabled=cue.Enabled=work.Enabled=!value;cancel.Enabled=value;progress.Style=value?ProgressBarStyle.Marquee:ProgressBarStyle.Blocks;progress.Value=0;if(!value)RefreshReady();}

    /// <summary>
    /// Paths are made absolute and saved first so the worker and later Ready checks see the same
    /// full paths. The entry's scenario number, not its key, is passed, so key 3 prepares as
    /// scenario 1.
    /// </summary>
    private void Prepare(object sender, EventArgs e){ if(!File.Exists(cue.Text)){MessageBox.Show(this,"Choose your supported CUE or CHD image first.");return;} try{work.Text=Path.GetFullPath(work.Text);cue.Text=Path.GetFullPath(cue.Text);SaveSettings();cancelled=false;lastError=null;string py=Path.Combine(root,"payload","python","python.exe"),script=Path.Combine(root,"payload","app","desktop","prepare.py");if(worker!=null)worker.Dispose();worker=new Process();worker.StartInfo=new ProcessStartInfo(py,"-X utf8 -B "+Quote(script)+" --cue "+Quote(cue.Text)+" --work "+Quote(work.Text)+" --scenario "+Scenarios[activeGame]){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};worker.EnableRaisingEvents=true;
        // Only stdout lines starting with "SF3_STATUS " are parsed: the text after those 11
        // characters is JSON with message, phase, total and done. For total 40, done 10 the bar
        // shows 10 of 40; done is capped at total, an error phase keeps the message for the final
        // dialog, and malformed lines are ignored.
        worker.OutputDataReceived+=delegate(object s, DataReceivedEventArgs output){if(output.Data!=null&&output.Data.StartsWith("SF3_STATUS ")){try{Dictionary<string,object> data=json.Deserialize<Dictionary<string,object>>(output.Data.Substring(11));Ui(delegate{state.Text=(string)data["message"];if((string)data["phase"]=="error")lastError=state.Text;int total=Convert.ToInt32(data["total"]),done=Convert.ToInt32(data["done"]);if(total>0){progress.Style=ProgressBarStyle.Continuous;progress.Maximum=total;progress.Value=Math.Min(total,done);}});}catch{}}};
        // Any stderr line replaces the status with a pointer to the setup log; its text isn't
        // shown.
        worker.ErrorDataReceived+=delegate(object s, DataReceivedEventArgs output){if(output.Data!=null) Ui(delegate{state.Text="Preparation stopped. See the setup log in your game-data folder.";});};
        // Exited fires on a pool thread; the untimed WaitForExit also waits for redirected output
        // to drain, so late status lines land first. SetBusy(false) sets the status from
        // readiness, then a cancel or non-zero exit overwrites it.
        worker.Exited+=delegate{worker.WaitForExit();int code=worker.ExitCode;Ui(delegate{SetBusy(false);if(cancelled)state.Text="Preparation cancelled. Your saves were kept; you can retry.";else if(code!=0){state.Text="Preparation did not finish. Your saves were kept.";MessageBox.Show(this, lastError??"Preparation did not finish. Check available disk space and the setup log under preparation in your game-data folder.", "Preparation stopped");}});};
        // The form is locked before Start so the exit handler's unlock can't come first; a start
        // failure unlocks it and shows the error.
        SetBusy(true);state.Text="Starting preparation...";worker.Start();worker.BeginOutputReadLine();worker.BeginErrorReadLine();}catch(Exception ex){SetBusy(false);MessageBox.Show(this,ex.Message,"Could not start preparation");}
    }
    /// <summary>
    /// taskkill /T /F ends the worker and all its child processes; cancelled is set only when the
    /// worker was still running, so the exit handler shows the cancel message. Errors are
    /// swallowed.
    /// </summary>
    private void CancelWorker(){if(worker==null)return;try{if(!worker.HasExited){cancelled=true;using(Process tree=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"taskkill.exe"),"/PID "+worker.Id+" /T /F"){UseShellExecute=false,CreateNoWindow=true})) tree.WaitForExit();}}catch{}}

    /// <summary>
    /// A failed readiness check only refreshes the controls; otherwise settings are saved and the
    /// bundled Python path is written to save-import-python.txt in the data folder before
    /// run-native.ps1 starts.
    /// </summary>
    private void Play(object sender, EventArgs e){ StreamWriter launchLog=null; try{if(!Ready()){RefreshReady();return;}SaveSettings();File.WriteAllText(Path.Combine(work.Text,"save-import-python.txt"),Path.Combine(root,"payload","python","python.exe"));ProcessStartInfo start=ScriptStart("run-native.ps1", false);
        // Smoke runs add the headless switches to the script's arguments.
        if (smokePlayRoot != null) start.Arguments += " -Headless -VBlanks 1800";
        start.RedirectStandardOutput = true; start.RedirectStandardError = true;
        // The log is overwritten on each launch, flushed on every line and opens with the full
        // command line.
        launchLog = new StreamWriter(Path.Combine(work.Text, "desktop-launch.log"), false, Encoding.UTF8) { AutoFlush = true };
        launchLog.WriteLine(start.FileName + " " + start.Arguments);
        game = new Process(); game.StartInfo = start; game.EnableRaisingEvents = true;
        // stdout and stderr callbacks arrive on separate threads, so both lock the writer.
        game.OutputDataReceived += delegate(object s, DataReceivedEventArgs output) { if (output.Data != null) lock (launchLog) launchLog.WriteLine(output.Data); };
        game.ErrorDataReceived += delegate(object s, DataReceivedEventArgs output) { if (output.Data != null) lock (launchLog) launchLog.WriteLine(output.Data); };
        // The log is closed on the callback thread after output drains; the process is released
        // and game cleared on the UI thread, which unlocks setup. In smoke mode a play-passed or
        // play-failed file is written, the exit code carried over and the form closed.
        game.Exited += delegate { game.WaitForExit(); int code = game.ExitCode; launchLog.Dispose(); Ui(delegate { game.Dispose(); game = null; RefreshReady(); if (code != 0) state.Text = "Game stopped with an error. See desktop-launch.log in your data folder."; if (smokePlayRoot != null) { File.WriteAllText(Path.Combine(smokePlayRoot, code == 0 ? "play-passed.txt" : "play-failed.txt"), "Play launcher exit: " + code); Environment.ExitCode = code; Close(); } }); };
        game.Start(); game.BeginOutputReadLine(); game.BeginErrorReadLine();
        // RefreshReady after Start disables Play and setup while game is held; on failure the log
        // and process are released to restore the not-running state.
        RefreshReady();} catch(Exception ex){if(launchLog!=null)launchLog.Dispose(); if(game!=null)game.Dispose(); game=null; RefreshReady(); MessageBox.Show(this,ex.Message,"Could not launch game");}}
    /// <summary>
    /// Builds a hidden Windows PowerShell call to a script in the data folder, skipping profiles,
    /// bypassing execution policy for that process, passing the same folder as -Work and limiting
    /// PSModulePath to the system module directory; sta adds -STA.
    /// </summary>
    private ProcessStartInfo ScriptStart(string name,bool sta){string powershell=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe");ProcessStartInfo info=new ProcessStartInfo(powershell,"-NoProfile -ExecutionPolicy Bypass "+(sta?"-STA ":"")+"-File "+Quote(Path.Combine(work.Text,name))+" -Work "+Quote(work.Text)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work.Text};info.EnvironmentVariables["PSModulePath"]=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","Modules");return info;}
    /// <summary>
    /// The script's exit isn't tracked; only a failure to start is reported.
    /// </summary>
    private void LaunchScript(string name,bool sta){try{Process.Start(ScriptStart(name,sta));}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
    /// <summary>
    /// Kept apart from the launch so the self-test can inspect the start info; shell execution
    /// opens the .cmd in its own normal console window.
    /// </summary>
    private ProcessStartInfo ControllerSetupStart(){return new ProcessStartInfo(Path.Combine(work.Text,"Controller Setup.cmd")){UseShellExecute=true,WorkingDirectory=work.Text,WindowStyle=ProcessWindowStyle.Normal};}
    private void LaunchControllerSetup(){ try{Process.Start(ControllerSetupStart());} catch(Exception ex){MessageBox.Show(this, ex.Message, "Could not open controller setup");} }
    private void SelectGraphics(){using(OpenFileDialog f=new OpenFileDialog{Filter="Graphics builder report (packs-report.json)|packs-report.json|JSON files (*.json)|*.json",Title="Choose packs-report.json from the optional graphics builder"})if(f.ShowDialog(this)==DialogResult.OK)RunGraphicsTool(f.FileName);}
    /// <summary>
    /// Runs only for a prepared, idle entry. A null report runs ai_packs.py detach, a report runs
    /// attach with it and the profiles folder, both naming the data folder. The tool runs
    /// synchronously, and a non-zero exit shows stderr, or stdout when stderr is blank.
    /// </summary>
    private void RunGraphicsTool(string report){if(busy||game!=null||!Ready())return;try{string py=Path.Combine(root,"payload","python","python.exe"),script=Path.Combine(root,"payload","app","desktop","ai_packs.py"),args=(report==null?"detach":"attach --report "+Quote(report)+" --profiles "+Quote(Path.Combine(root,"payload","app","profiles")))+" --game-dir "+Quote(work.Text);ProcessStartInfo info=new ProcessStartInfo(py,"-X utf8 -B "+Quote(script)+" "+args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using(Process tool=Process.Start(info)){string output=tool.StandardOutput.ReadToEnd(),error=tool.StandardError.ReadToEnd();tool.WaitForExit();if(tool.ExitCode!=0)throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)?output:error);}RefreshReady();state.Text=report==null?"Original artwork selected. Saves are unchanged.":"Optional artwork attached. Choose AI graphics in the game's menu.";}catch(Exception e){MessageBox.Show(this,e.Message,"Optional graphics");}}
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exactly two arguments, --self-test or --self-test-ready then a folder, enable testing;
        // anything else runs normally.
        string testRoot = args.Length == 2 && (args[0]=="--self-test" || args[0]=="--self-test-ready") ? Path.GetFullPath(args[1]) : null;
        Launcher form = new Launcher(testRoot);
        if (testRoot != null && args[0]=="--self-test-ready") {
            try { Dictionary<string,object> ready=form.Read(Path.Combine(testRoot,"desktop-ready.json"));
                // The profile's key is selected with busy set so the change handler returns early
                // and no paths are swapped or saved.
                if(ready.ContainsKey("profile_id")){int key=form.ProfileGame((string)ready["profile_id"]);if(key>=0){form.busy=true;form.activeGame=key;form.SelectGame(key);form.busy=false;}}}catch{}
            // The test folder serves as the data folder and turns on smoke mode for Play.
            form.work.Text = testRoot; form.smokePlayRoot = testRoot;
            form.Shown += delegate {
                int selected=form.activeGame;
                // Ready must hold for the selected key and fail for every other key, so one
                // prepared folder is accepted by exactly one entry.
                for(int key=0;key<Scenarios.Length;key++){form.activeGame=key;if(form.Ready()!=(key==selected)){File.WriteAllText(Path.Combine(testRoot,"play-failed.txt"),"Prepared revision accepted by wrong game entry");Environment.ExitCode=1;form.Close();return;}}
                form.activeGame=selected;
                form.RefreshReady(); if(!form.Ready()||!form.play.Enabled||!form.controller.Enabled||!form.import.Enabled||!form.graphics.Enabled||form.originalGraphics.Enabled!=File.Exists(Path.Combine(testRoot,"ai-packs.json"))) { File.WriteAllText(Path.Combine(testRoot,"play-failed.txt"),"Prepared controls are not ready"); Environment.ExitCode=1; form.Close(); return; }
                // The combo must show the same key and name its scenario; key 3 must read
                // "Scenario 1".
                if(form.gameChoice.SelectedIndex!=Array.IndexOf(DisplayGames,form.activeGame)||!form.gameChoice.Text.Contains("Scenario "+Scenarios[form.activeGame])){File.WriteAllText(Path.Combine(testRoot,"play-failed.txt"),"Prepared game selection is incorrect");Environment.ExitCode=1;form.Close();return;}
                // After the screenshot Play starts, and its exit handler writes the result and
                // closes the form.
                form.Refresh();form.gameChoice.Refresh();Application.DoEvents();using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));bitmap.Save(Path.Combine(testRoot,"ready-launcher.png"));} form.Play(null,EventArgs.Empty); };
            Application.Run(form); return; }
        if (testRoot != null) { form.Shown += delegate {
            try {
                Directory.CreateDirectory(testRoot);
                // A fresh test folder has no prepared data, so after unlocking nothing may be
                // playable or accept artwork.
                form.SetBusy(true); if (form.prepare.Enabled || form.play.Enabled || form.graphics.Enabled || form.originalGraphics.Enabled || !form.cancel.Enabled) throw new Exception("Busy controls are invalid");
                form.SetBusy(false); if (form.play.Enabled || form.graphics.Enabled || form.originalGraphics.Enabled) throw new Exception("Unprepared installation must not be playable or accept artwork");
                ProcessStartInfo setup=form.ControllerSetupStart();if(!setup.UseShellExecute||setup.CreateNoWindow||setup.WindowStyle!=ProcessWindowStyle.Normal||setup.FileName!=Path.Combine(form.work.Text,"Controller Setup.cmd")||setup.WorkingDirectory!=form.work.Text)throw new Exception("Controller setup must open the persistent interactive console in this game's folder");
                // Each SelectGame call runs the change handler: moving from key 0 to key 1 must
                // clear the disc and change the folder, and returning to 0 must restore first.cue
                // and the original folder.
                string originalWork=form.work.Text;form.cue.Text=Path.Combine(testRoot,"first.cue");form.SelectGame(1);if(form.work.Text==originalWork||form.cue.Text!="")throw new Exception("Game selection must isolate progress");
                form.cue.Text=Path.Combine(testRoot,"second.chd");form.SelectGame(0);if(form.work.Text!=originalWork||form.cue.Text!=Path.Combine(testRoot,"first.cue")||form.gameChoice.SelectedIndex!=0||!form.gameChoice.Text.Contains("Scenario 1"))throw new Exception("Game selection did not remember per-game paths");
                form.SelectGame(2);string s3Work=form.work.Text;if(s3Work==originalWork||!s3Work.EndsWith("-Scenario3-v25_1")||form.cue.Text!="")throw new Exception("Scenario 3 needs a separate data folder");
                form.cue.Text=Path.Combine(testRoot,"third.cue");form.SelectGame(1);if(form.cue.Text!=Path.Combine(testRoot,"second.chd")||form.work.Text==s3Work)throw new Exception("Scenario 3 selection overwrote Scenario 2");
                form.SelectGame(2);if(form.work.Text!=s3Work||form.cue.Text!=Path.Combine(testRoot,"third.cue"))throw new Exception("Scenario 3 paths were not restored");
                // Key 3 must get its own folder yet still map to scenario 1.
                form.SelectGame(3);string t1Work=form.work.Text;if(t1Work==originalWork||t1Work==s3Work||Scenarios[form.activeGame]!=1)throw new Exception("Translated Scenario 1 must have separate progress and prepare as Scenario 1");
                form.cue.Text=Path.Combine(testRoot,"translated.cue");form.SelectGame(0);if(form.work.Text!=originalWork||form.cue.Text!=Path.Combine(testRoot,"first.cue"))throw new Exception("Translated Scenario 1 changed original USA settings");
                form.SelectGame(3);if(form.work.Text!=t1Work||form.cue.Text!=Path.Combine(testRoot,"translated.cue"))throw new Exception("Translated Scenario 1 paths were not restored");
                form.SelectGame(0);
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(Path.Combine(testRoot,"launcher.png")); }
                // The current settings are copied to a legacy file set as fallback and the primary
                // is pointed at a file that doesn't exist, so the next read must come from the
                // copy.
                form.SaveSettings();string legacy=Path.Combine(testRoot,"legacy-settings.json");string before=File.ReadAllText(form.settingsPath);File.WriteAllText(legacy,before);form.fallbackSettingsPath=legacy;form.settingsPath=Path.Combine(testRoot,"portable-settings.json");
                Dictionary<string,object> migrated=form.ReadSavedSettings();if((string)migrated["work"]!=originalWork)throw new Exception("Legacy settings migration failed");
                // Saving must then create the primary file with the new folder and leave the
                // legacy copy's text unchanged.
                form.work.Text=Path.Combine(testRoot,"remembered-game");form.SaveSettings();if(!File.Exists(form.settingsPath)||(string)form.ReadSavedSettings()["work"]!=form.work.Text||File.ReadAllText(legacy)!=before)throw new Exception("Portable settings must retain game paths without rewriting the legacy settings");
                File.WriteAllText(Path.Combine(testRoot,"passed.txt"), "PASS: first-run state, busy/cancel controls, per-game paths, portable settings migration and UI rendering");
            } catch(Exception e) { File.WriteAllText(Path.Combine(testRoot,"failed.txt"), e.ToString()); Environment.ExitCode = 1; }
            // The form closes whether the checks passed or failed.
            form.Close(); }; }
        Application.Run(form);
    }
}
