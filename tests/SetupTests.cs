using System;
using System.IO;
using System.Linq;
using Xunit;

public class SetupTests : IDisposable
{
    readonly string temp=Path.Combine(Path.GetTempPath(),"bundle-test-"+Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp,true); }

    [Fact]
    public void ExtractCommandUnpacksTheVerifiedPayload()
    {
        Assert.Equal(0, SetupForm.Main(new[] { "--extract", temp }));
        foreach (string name in BundleEngine.ModNames.Where(n => n!="TagManager")) Assert.True(Directory.Exists(Path.Combine(temp,"Mods",name)), name);
        Assert.True(File.Exists(Path.Combine(temp,"Loader","winmm.dll")));
        Assert.True(Directory.Exists(Path.Combine(temp,"Docs")));
    }
}
