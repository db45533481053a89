/*
 * Drives the bundle installer end to end inside a throwaway folder under the temp path. Each test
 * builds a fake game folder and mods folder and unpacks the embedded payload. It then calls
 * BundleEngine Install and Restore, or SetupForm.Main, and checks the files and the state record
 * that result. Refusal and rollback tests snapshot both folders with Tree before acting and
 * compare afterwards. Every engine built here shares one mods folder and one state folder, so a
 * record written for one game folder is seen by an engine for another.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

public class SetupTests : IDisposable
{
    /// <summary>
    /// The "N" Guid suffix gives each test instance its own folder, and Dispose deletes it
    /// recursively after the test.
    /// </summary>
    readonly string temp=Path.Combine(Path.GetTempPath(),"bundle-test-"+Guid.NewGuid().ToString("N"));
    string Game { get { return Path.Combine(temp,"game"); } }
    string Mods { get { return Path.Combine(temp,"mods"); } }
    string Payload { get { return Path.Combine(temp,"payload"); } }
    /// <summary>
    /// This sits in the same state folder that Engine passes to BundleEngine, so tests read and
    /// tamper with the record the engine writes.
    /// </summary>
    string Record { get { return Path.Combine(temp,"state","active.xml"); } }

    /// <summary>
    /// Each test gets a game folder with an old winmm.dll, a mods folder with an old Steamodded and
    /// the real embedded payload unpacked, as SetupForm.Run does before Install.
    /// </summary>
    public SetupTests()
    {
        // The refusal test deletes the exe and expects Install to throw, so its presence here is
        // what lets Install go ahead; "old loader" is later looked for in the backup.
        Write(Path.Combine(Game,"Balatro.exe"),"game"); Write(Path.Combine(Game,"winmm.dll"),"old loader");
        Write(Path.Combine(Mods,"Steamodded","old.txt"),"old mod");
        BundleEngine.ExtractPayload(Payload);
    }
    public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp,true); }

    static void Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file,text); }
    /// <summary>
    /// The game folder is a parameter so a test can aim an engine at a second game folder while
    /// keeping the same mods and state folders.
    /// </summary>
    BundleEngine Engine(string game) { return new BundleEngine(game,Mods,Path.Combine(temp,"state")); }
    /// <summary>
    /// Each entry is a full path, "=" and the file's text, sorted so that order of enumeration
    /// doesn't matter; the game folder starts as [...game\Balatro.exe=game, ...game\winmm.dll=old
    /// loader].
    /// </summary>
    string[] Tree(string dir) { return Directory.GetFiles(dir,"*",SearchOption.AllDirectories).Select(f => f+"="+File.ReadAllText(f)).OrderBy(f => f).ToArray(); }

    [Fact]
    public void ExtractCommandUnpacksTheVerifiedPayload()
    {
        string dir=Path.Combine(temp,"extract");
        Assert.Equal(0, SetupForm.Main(new[] { "--extract", dir }));
        // TagManager is skipped because the extracted payload doesn't contain it.
        foreach (string name in BundleEngine.ModNames.Where(n => n!="TagManager")) Assert.True(Directory.Exists(Path.Combine(dir,"Mods",name)), name);
        Assert.True(File.Exists(Path.Combine(dir,"Loader","winmm.dll")));
        Assert.True(Directory.Exists(Path.Combine(dir,"Docs")));
    }

    [Fact]
    public void InstallThenRestorePutsTheOriginalsBack()
    {
        Engine(Game).Install(Payload);
        XElement record=XDocument.Load(Record).Root;
        // Holds the folder where Install kept the originals and the bundle docs; Restore later
        // adds to it.
        string backup=(string)record.Attribute("backup");
        Assert.Equal("installed", (string)record.Attribute("status"));
        Assert.Equal(File.ReadAllText(Path.Combine(Payload,"Loader","winmm.dll")), File.ReadAllText(Path.Combine(Game,"winmm.dll")));
        // Only the payload's file is left, so Install replaces the mod folder rather than merging
        // into it.
        Assert.Equal(new[] { "stand-in.txt" }, Directory.GetFiles(Path.Combine(Mods,"Steamodded")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(Mods,"ForesightHUD","stand-in.txt")));
        // The payload has no TagManager, so none is installed.
        Assert.False(Directory.Exists(Path.Combine(Mods,"TagManager")));
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(backup,"original","loader","winmm.dll")));
        Assert.Equal("old mod", File.ReadAllText(Path.Combine(backup,"original","mod","Steamodded","old.txt")));
        Assert.True(File.Exists(Path.Combine(backup,"bundle-docs","README.txt")));

        Engine(Game).Restore(true);
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(Game,"winmm.dll")));
        Assert.Equal(new[] { "old.txt" }, Directory.GetFiles(Path.Combine(Mods,"Steamodded")).Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.Combine(Mods,"ForesightHUD")));
        // Single fails unless Restore made exactly one removed-* folder, which holds what Install
        // had put in place.
        string removed=Directory.GetDirectories(backup,"removed-*").Single();
        Assert.True(File.Exists(Path.Combine(removed,"mod","ForesightHUD","stand-in.txt")));
        Assert.True(File.Exists(Path.Combine(removed,"loader","winmm.dll")));
        Assert.False(File.Exists(Record));
        Assert.True(File.Exists(Path.Combine(backup,"restored.xml")));
    }

    [Fact]
    public void InstallPutsAnImportedTagManagerInPlace()
    {
        // Adding a file to the payload after extraction mimics an imported TagManager.
        Write(Path.Combine(Payload,"Mods","TagManager","mod.lua"),"return {}");
        Engine(Game).Install(Payload);
        Assert.Equal("return {}", File.ReadAllText(Path.Combine(Mods,"TagManager","mod.lua")));
    }

    [Theory]
    [InlineData("Balatro.exe")]
    [InlineData("dinput8.dll")]
    [InlineData("version.dll")]
    [InlineData("record")]
    public void InstallRefusesAndChangesNothing(string cause)
    {
        // There are three ways to refuse: the game exe is missing, a record already exists, or
        // another loader DLL is present.
        if (cause=="Balatro.exe") File.Delete(Path.Combine(Game,cause));
        else if (cause=="record") Write(Record,"<Bundle/>");
        else Write(Path.Combine(Game,cause),"other loader");
        string[] game=Tree(Game), mods=Tree(Mods);
        Assert.Throws<IOException>(() => Engine(Game).Install(Payload));
        Assert.Equal(game, Tree(Game));
        Assert.Equal(mods, Tree(Mods));
    }

    [Fact]
    public void FailedInstallRollsBack()
    {
        // With this mod missing from the payload, Install fails partway, which tests the rollback
        // of steps already done.
        Directory.Delete(Path.Combine(Payload,"Mods","UncapHermit"),true);
        string[] game=Tree(Game), mods=Tree(Mods);
        Assert.Throws<IOException>(() => Engine(Game).Install(Payload));
        Assert.Equal(game, Tree(Game));
        Assert.Equal(mods, Tree(Mods));
        Assert.False(File.Exists(Record));
    }

    [Fact]
    public void RestoreRefusesWithoutAMatchingValidRecord()
    {
        // No record exists yet, so Restore must refuse.
        Assert.Throws<IOException>(() => Engine(Game).Restore(true));
        Engine(Game).Install(Payload);
        string other=Path.Combine(temp,"other");
        Write(Path.Combine(other,"Balatro.exe"),"game");
        // The record names the first game folder, so an engine for another folder must refuse it.
        Assert.Throws<IOException>(() => Engine(other).Restore(true));
        XDocument state=XDocument.Load(Record);
        // An entry that names a mod the install never touched makes the record invalid; Restore
        // must then leave the mods folder and the record alone.
        state.Root.Add(new XElement("Entry", new XAttribute("kind","mod"), new XAttribute("name","Other"), new XAttribute("existed",false)));
        state.Save(Record);
        string[] mods=Tree(Mods);
        Assert.Throws<IOException>(() => Engine(Game).Restore(true));
        Assert.Equal(mods, Tree(Mods));
        Assert.True(File.Exists(Record));
    }

    [Fact]
    public void DetectGameFollowsSteamRegistryIntoALibrary()
    {
        const string key="HKEY_CURRENT_USER\\Software\\Valve\\Steam";
        object old=Registry.GetValue(key,"SteamPath",null);
        string steam=Path.Combine(temp,"steam"), game=Path.Combine(temp,"library","steamapps","common","Balatro");
        // One library entry points at temp\library, where DetectGame must find
        // steamapps\common\Balatro.
        Write(Path.Combine(steam,"steamapps","libraryfolders.vdf"),"\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\""+Path.Combine(temp,"library")+"\"\n\t}\n}\n");
        Write(Path.Combine(game,"Balatro.exe"),"game");
        try { Registry.SetValue(key,"SteamPath",steam); Assert.Equal(game, BundleEngine.DetectGame()); }
        finally {
            // Puts back the user's earlier SteamPath, or deletes the test value; false stops
            // DeleteValue throwing if it is already gone.
            if (old!=null) Registry.SetValue(key,"SteamPath",old);
            else using (RegistryKey k=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam",true)) k.DeleteValue("SteamPath",false);
        }
    }

    [Fact]
    public void PreviewWritesAPngOfTheFormsSize()
    {
        string file=Path.Combine(temp,"preview.png");
        Assert.Equal(0, SetupForm.Main(new[] { "--preview", file }));
        // A fresh form supplies the size the preview PNG must match.
        using (SetupForm form=new SetupForm())
        using (Image png=Image.FromFile(file)) Assert.Equal(form.Size, png.Size);
    }
}
