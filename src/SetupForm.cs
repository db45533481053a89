/*
 * Installs a bundled set of Balatro mods and a winmm.dll loader, and undoes that install.
 * SetupForm gathers the game folder and an optional TagManager folder. It then unpacks the
 * embedded bundle.zip into a temporary folder, where every file listed in the embedded checksums
 * is hashed and compared. BundleEngine.Install backs up whatever each item replaces and journals
 * every step in active.xml before changing anything, so that Restore can undo the steps in
 * reverse. Restore removes each journal entry as it finishes, so an interrupted restore resumes
 * where it stopped. Main also offers headless --extract and --preview modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

/// <summary>
/// The constructor normalises all three directories with Path.GetFullPath, so the later
/// case-insensitive comparisons against the recorded paths and the backup prefix check compare like
/// with like.
/// </summary>
public sealed class BundleEngine {
    public const string Version = "2026.11.28";
    public readonly string GameDir, ModsDir, StateDir;
    /// <summary>
    /// This array is both the install order and the whitelist that Restore checks every journal
    /// entry against; TagManager is the only entry Install skips when the payload lacks it.
    /// </summary>
    public static readonly string[] ModNames = { "Steamodded", "ForesightHUD", "ManualJokerSlots", "TagManager", "PreorderCards", "UncapHermit", "JezzLatro 1.0" };
    public BundleEngine(string game, string mods, string state) { GameDir=Path.GetFullPath(game); ModsDir=Path.GetFullPath(mods); StateDir=Path.GetFullPath(state); }
    /// <summary>
    /// The presence of this file marks an install as in progress, finished or partly restored:
    /// Install refuses to run while it exists, and Restore requires it.
    /// </summary>
    string StateFile { get { return Path.Combine(StateDir, "active.xml"); } }

    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the same form as the first 64
    /// characters of each checksums.txt line.
    /// </summary>
    public static string Hash(string file)
    {
        using (SHA256 sha=SHA256.Create())
        using (FileStream fs=File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
    }

    /// <summary>
    /// Copies recursively and overwrites existing files, but leaves any extra files already in the
    /// target in place. A reparse-point directory throws instead of being followed.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string dir in Directory.GetDirectories(from)) {
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint)!=0) throw new IOException("不支持符号链接目录："+dir);
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    /// <summary>
    /// Deletes a directory tree or a single file; does nothing when neither exists.
    /// </summary>
    static void RemovePath(string p)
    {
        if (Directory.Exists(p)) { Directory.Delete(p,true); return; }
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>
    /// For a single file, the parent directory of the target is created first, so the copy works
    /// into a fresh backup tree.
    /// </summary>
    static void CopyPath(string from, string to)
    {
        if (Directory.Exists(from)) { CopyTree(from,to); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from,to,true);
    }

    static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }

    public static void ExtractPayload(string destination)
    {
        Directory.CreateDirectory(destination);
        using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
        using (ZipArchive zip=new ZipArchive(s, ZipArchiveMode.Read)) {
            // The trailing separator stops a sibling such as "payload2" from passing the prefix
            // test for "payload".
            string root=Path.GetFullPath(destination)+Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry entry in zip.Entries) {
                // Each entry name is resolved to a full path, so an entry containing "../" that
                // escapes the destination throws before anything outside it is written.
                string target=Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装资源路径无效");
                // Zip entries ending in "/" are directory entries and have no data to extract.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, true); }
            }
        }
        // Each manifest line holds 64 hex characters, two separator characters, then a
        // forward-slash relative path starting at index 66. Lines shorter than 67 characters are
        // skipped because they cannot hold a path. A listed file that is absent makes Hash throw
        // when opening it.
        using (StreamReader r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("checksums.txt"))) {
            string line; int count=0;
            while ((line=r.ReadLine())!=null) {
                if (line.Length<67) continue;
                string hash=line.Substring(0,64), rel=line.Substring(66);
                if (Hash(Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar)))!=hash) throw new IOException("资源校验失败："+rel);
                count++;
            }
            // An empty or unreadable manifest is rejected rather than treated as a pass.
            if (count==0) throw new IOException("资源清单为空");
        }
    }

    public void Install(string payload)
    {
        // The three checks run before anything is written: a Balatro.exe must be present, no
        // earlier record may exist, and no other proxy DLL may be found in the game folder.
        if (!File.Exists(Path.Combine(GameDir,"Balatro.exe"))) throw new IOException("请选择包含 Balatro.exe 的游戏文件夹。");
        if (File.Exists(StateFile)) throw new IOException("已存在本整合包的安装或恢复记录。请先点击“卸载并恢复”，再安装。备份位于："+StateDir);
        if (File.Exists(Path.Combine(GameDir,"dinput8.dll")) || File.Exists(Path.Combine(GameDir,"version.dll"))) throw new IOException("检测到 dinput8.dll 或 version.dll。请先确认并移走旧加载器，避免重复加载 Lovely。");
        Directory.CreateDirectory(ModsDir); Directory.CreateDirectory(StateDir);
        // The millisecond timestamp gives every install its own backup folder under StateDir,
        // which Restore later requires.
        string backup=Path.Combine(StateDir, "backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backup);
        // The record is saved with status "installing" before any file changes. If the process
        // dies mid-install, the file stays and blocks another Install until Restore runs.
        XDocument state=new XDocument(new XElement("Bundle",
            new XAttribute("version",Version), new XAttribute("game",GameDir), new XAttribute("mods",ModsDir),
            new XAttribute("backup",backup), new XAttribute("status","installing")));
        state.Save(StateFile);
        try
        {
            foreach (string name in ModNames) {
                // The payload only contains TagManager when Run copied an imported folder into it.
                if (name=="TagManager" && !Directory.Exists(Path.Combine(payload,"Mods",name))) continue;
                Replace(Path.Combine(payload,"Mods",name), Path.Combine(ModsDir,name), "mod", name, backup, state);
            }
            Replace(Path.Combine(payload,"Loader","winmm.dll"), Path.Combine(GameDir,"winmm.dll"), "loader", "winmm.dll", backup, state);
            // The documentation goes into the backup folder, not into the game or Mods folder.
            CopyTree(Path.Combine(payload,"Docs"), Path.Combine(backup,"bundle-docs"));
            state.Root.SetAttributeValue("status","installed");
            state.Save(StateFile);
        }
        catch
        {
            // Rolls back only the entries journaled so far, without keeping the half-installed
            // copies. If rollback itself fails, a new IOException carrying its message replaces
            // the original error; otherwise the original exception is rethrown.
            try { Restore(false); }
            catch (Exception ex) { throw new IOException("安装中断，自动恢复未完成。请保留备份并再次点击卸载恢复。"+ex.Message); }
            throw;
        }
    }

    /// <summary>
    /// The order matters: the existing target is copied to the backup and the entry is saved to
    /// disk before the target is deleted. A crash at any point therefore leaves either the
    /// untouched original or a journaled backup.
    /// </summary>
    void Replace(string source, string target, string kind, string name, string backup, XDocument state)
    {
        if (!Exists(source)) throw new IOException("缺少安装文件："+name);
        // Restore rebuilds this same path from kind and name rather than reading the "saved"
        // attribute.
        string saved=Path.Combine(backup,"original",kind,name);
        bool existed=Exists(target);
        if (existed) CopyPath(target,saved);
        state.Root.Add(new XElement("Entry", new XAttribute("kind",kind), new XAttribute("name",name), new XAttribute("existed",existed), new XAttribute("saved",saved)));
        state.Save(StateFile);
        RemovePath(target);
        CopyPath(source,target);
    }

    /// <summary>
    /// With preserveCurrent set (the UI path), the installed items are moved aside into a
    /// timestamped "removed-" folder inside the backup before the originals return. Install's
    /// rollback passes false.
    /// </summary>
    public void Restore(bool preserveCurrent)
    {
        if (!File.Exists(StateFile)) throw new IOException("尚未找到本整合包的安装记录。");
        XDocument state=XDocument.Load(StateFile);
        // The record must match the folders this engine was built with, case-insensitively, so a
        // different game path chosen in the UI cannot restore into the wrong place.
        if (!string.Equals((string)state.Root.Attribute("game"), GameDir, StringComparison.OrdinalIgnoreCase) || !string.Equals((string)state.Root.Attribute("mods"), ModsDir, StringComparison.OrdinalIgnoreCase))
            throw new IOException("游戏目录或 Mods 目录与原安装记录不一致。");
        string backup=(string)state.Root.Attribute("backup");
        // The backup path stored in the file must lie under StateDir.
        if (!Path.GetFullPath(backup).StartsWith(StateDir+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("备份路径无效");
        string removed=Path.Combine(backup, "removed-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        // Entries are undone in reverse install order. ToArray takes a snapshot because each entry
        // is removed from the document inside the loop.
        foreach (XElement entry in state.Root.Elements("Entry").Reverse().ToArray()) {
            string kind=(string)entry.Attribute("kind"), name=(string)entry.Attribute("name");
            if (!(kind=="mod" && ModNames.Contains(name)) && !(kind=="loader" && name=="winmm.dll")) throw new IOException("恢复记录中的资源无效");
            string target=kind=="mod"?Path.Combine(ModsDir,name):Path.Combine(GameDir,name);
            string saved=Path.Combine(backup,"original",kind,name);
            bool existed=(bool)entry.Attribute("existed");
            // A missing backup is detected before the target is deleted, so the current files are
            // not lost when there is nothing to put back.
            if (existed && !Exists(saved)) throw new IOException("原文件备份缺失："+name);
            if (preserveCurrent && Exists(target)) CopyPath(target, Path.Combine(removed,kind,name));
            RemovePath(target);
            if (existed) CopyPath(saved,target);
            // Saving after each entry means a rerun after a failure only processes the entries
            // still left.
            entry.Remove();
            state.Save(StateFile);
        }
        // The finished record is archived as restored.xml, and active.xml is deleted so Install is
        // allowed again; the backup folder itself is kept.
        File.Copy(StateFile, Path.Combine(backup,"restored.xml"), true);
        File.Delete(StateFile);
    }

    /// <summary>
    /// Builds candidate Steam roots: the registry SteamPath or InstallPath under two keys, then
    /// "Program Files (x86)\Steam" and "SteamLibrary" on each ready drive. It adds every library
    /// path listed in those roots' libraryfolders.vdf, then returns the first root containing
    /// steamapps\common\Balatro\Balatro.exe, or "" if none does.
    /// </summary>
    public static string DetectGame()
    {
        List<string> roots=new List<string>();
        foreach (string key in new[] { "HKEY_CURRENT_USER\\Software\\Valve\\Steam", "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam" }) {
            try {
                object v=Registry.GetValue(key,"SteamPath",null) ?? Registry.GetValue(key,"InstallPath",null);
                if (v!=null) roots.Add(v.ToString());
            }
            catch (System.Security.SecurityException) {}
            catch (UnauthorizedAccessException) {}
        }
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady)) {
            roots.Add(Path.Combine(drive.RootDirectory.FullName,"Program Files (x86)","Steam"));
            roots.Add(Path.Combine(drive.RootDirectory.FullName,"SteamLibrary"));
        }
        // ToArray is required because library paths are appended to roots inside this loop.
        foreach (string root in roots.ToArray()) {
            string vdf=Path.Combine(root,"steamapps","libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            // Captures the quoted value after each "path" key; VDF stores backslashes doubled, so
            // a captured D:\\SteamLibrary becomes D:\SteamLibrary.
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\"")) roots.Add(m.Groups[1].Value.Replace("\\\\","\\"));
        }
        foreach (string root in roots.Distinct()) {
            string dir=Path.Combine(root,"steamapps","common","Balatro");
            if (File.Exists(Path.Combine(dir,"Balatro.exe"))) return dir;
        }
        return "";
    }
}

public sealed class SetupForm : Form
{
    /// <summary>
    /// Both folders sit under the roaming application-data Balatro folder; State becomes
    /// BundleEngine's StateDir, which holds active.xml and the backups.
    /// </summary>
    string Mods { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Balatro", "Mods"); } }
    string State { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Balatro", "drObtelio-bundle"); } }
    /// <summary>
    /// tagImport stays null until a folder passes the check in the import handler; busy blocks
    /// re-entry and closing during work.
    /// </summary>
    TextBox gamePath; Label status; Button install; Button restore; bool busy; string tagImport;

    public SetupForm()
    {
        Text="dr.Dorr的小丑牌整合"; ClientSize=new Size(720,330); Font=new Font("Microsoft YaHei UI",10f);
        AutoScaleMode=AutoScaleMode.Dpi;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
        BackColor=Color.FromArgb(18,31,34); ForeColor=Color.White;
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Label title=new Label{Text="dr.Dorr的小丑牌整合",Font=new Font(Font.FontFamily,22f,FontStyle.Bold),Location=new Point(24,21),AutoSize=true};
        Controls.Add(title);
        AddLabel(BundleEngine.Version, 24,69,400,23, Color.FromArgb(117,224,190));
        Button importTags=new Button{Text="导入标签管理（可选）",Location=new Point(460,104),Size=new Size(236,32)};
        importTags.Click += delegate {
            using (FolderBrowserDialog d=new FolderBrowserDialog()) {
                d.Description="选择解压后的 TagManager 文件夹";
                if (d.ShowDialog()==DialogResult.OK) {
                    // A folder counts as TagManager only if it has mod.lua and a manifest.json
                    // whose text contains "TagManager".
                    if (!File.Exists(Path.Combine(d.SelectedPath,"mod.lua")) || !File.Exists(Path.Combine(d.SelectedPath,"manifest.json")) || !File.ReadAllText(Path.Combine(d.SelectedPath,"manifest.json")).Contains("TagManager")) { MessageBox.Show("请选择有效的 TagManager 文件夹。"); return; }
                    tagImport=d.SelectedPath; status.Text="已选择标签管理。";
                }
            }
        };
        Controls.Add(importTags);
        AddLabel("游戏目录",24,110,400,24,Color.White); gamePath=new TextBox{Text=BundleEngine.DetectGame(),Location=new Point(24,147),Size=new Size(550,31)}; Controls.Add(gamePath);
        Button choose=new Button{Text="选择…",Location=new Point(588,144),Size=new Size(108,35)};
        choose.Click += delegate { using (FolderBrowserDialog d=new FolderBrowserDialog()) { d.Description="选择包含 Balatro.exe 的文件夹"; if (Directory.Exists(gamePath.Text)) d.SelectedPath=gamePath.Text; if (d.ShowDialog()==DialogResult.OK) gamePath.Text=d.SelectedPath; } };
        Controls.Add(choose);
        install=new Button{Text="安装",Location=new Point(24,245),Size=new Size(260,48),BackColor=Color.FromArgb(68,204,156),ForeColor=Color.FromArgb(15,30,30),FlatStyle=FlatStyle.Flat};
        install.Click += delegate { Run(false); }; Controls.Add(install);
        restore=new Button{Text="卸载并恢复",Location=new Point(300,245),Size=new Size(190,48)};
        restore.Click += delegate { Run(true); }; Controls.Add(restore);
        Button doc=new Button{Text="使用说明",Location=new Point(506,245),Size=new Size(190,48)};
        doc.Click += delegate { MessageBox.Show("保存并退出游戏，选好目录后安装。\n\nCtrl+F6：种子工具\nCtrl+F7：槽位面板\nCtrl+F8：槽位 +1\n收藏中 F4–F8：预约卡牌\nF3：清空预约；F9：解锁悬停卡牌\n\n卸载前如需恢复槽位，请先在游戏里重置额外槽位。\n标签管理需从作者处下载解压后导入。\n\n备份位置："+State, "使用说明"); }; Controls.Add(doc);
        status=AddLabel(string.IsNullOrEmpty(gamePath.Text)?"请选择游戏目录。":"已找到游戏目录。",24,197,672,36,Color.FromArgb(117,224,190));
        // Closing is cancelled while an install or restore is running, since the work runs on the
        // UI thread between DoEvents calls.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel=true; };
    }

    Label AddLabel(string text,int x,int y,int w,int h,Color color) { Label l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=color}; Controls.Add(l); return l; }

    void Run(bool undo)
    {
        if (busy) return;
        if (Process.GetProcessesByName("Balatro").Length > 0) { MessageBox.Show("请先保存并退出小丑牌，再执行安装或恢复。", "游戏仍在运行"); return; }
        if (string.IsNullOrWhiteSpace(gamePath.Text)) { MessageBox.Show("请先选择游戏目录。"); return; }
        // DoEvents repaints the disabled buttons and status text before the blocking work starts
        // on this thread.
        busy=true; install.Enabled=restore.Enabled=false; status.Text=undo?"正在恢复…":"正在安装…"; Application.DoEvents();
        // A GUID gives each run its own temporary payload folder, which the finally block deletes.
        string temp=Path.Combine(Path.GetTempPath(),"drObtelio-Balatro-"+Guid.NewGuid().ToString("N"));
        try
        {
            BundleEngine engine=new BundleEngine(gamePath.Text,Mods,State);
            if (undo) engine.Restore(true);
            else
            {
                BundleEngine.ExtractPayload(temp);
                // The imported folder is copied into the payload after checksum verification, into
                // the Mods\TagManager path that Install looks for.
                if (tagImport!=null) {
                    string dest=Path.Combine(temp,"Mods","TagManager"); Directory.CreateDirectory(dest);
                    foreach (string f in Directory.GetFiles(tagImport,"*",SearchOption.AllDirectories)) {
                        if ((File.GetAttributes(f) & FileAttributes.ReparsePoint)!=0) throw new IOException("导入资源不能包含符号链接");
                        // The relative path is the file path minus the selected-folder prefix;
                        // TrimStart also covers a selected path with or without a trailing
                        // separator.
                        string rel=f.Substring(tagImport.Length).TrimStart(Path.DirectorySeparatorChar), t=Path.Combine(dest,rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f,t,true);
                    }
                }
                engine.Install(temp);
            }
            status.Text=undo?"已卸载并恢复。":"安装完成。"; MessageBox.Show(status.Text,"dr.Dorr的小丑牌整合");
        }
        catch (Exception ex) { status.Text="未完成："+ex.Message; MessageBox.Show(ex.Message,"操作未完成",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        finally { if (Directory.Exists(temp)) { try { Directory.Delete(temp,true); } catch {} } busy=false; install.Enabled=restore.Enabled=true; }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // "--extract <dir>" unpacks and verifies the payload without showing any window.
        if (args.Length==2 && args[0]=="--extract") { BundleEngine.ExtractPayload(args[1]); return 0; }
        if (args.Length==2 && args[0]=="--preview")
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            using (SetupForm form=new SetupForm())
            {
                form.ShowInTaskbar=false; form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-20000,-20000);
                // DoEvents lets the form lay out and paint before DrawToBitmap captures it.
                form.Show(); Application.DoEvents();
                using (Bitmap bmp=new Bitmap(form.Width,form.Height)) {
                    form.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));
                    bmp.Save(args[1],System.Drawing.Imaging.ImageFormat.Png);
                }
                form.Close();
            }
            return 0;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm()); return 0;
    }
}
