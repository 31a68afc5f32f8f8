using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TrefNext.Tests;

public class BuildTests {
    static readonly string Root = FindRoot();

    static string FindRoot() {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "src", "TrefNext.csproj"))) directory = directory.Parent!;
        return directory.FullName;
    }

    // The install job copies only the running exe, so the published exe must need nothing beside it.
    [Fact]
    public void PublishLeavesOneExeWithNoDll() {
        var output = Path.Combine(Root, "src", "bin", "Release", "net10.0-windows", "win-x64", "publish");
        if (Directory.Exists(output)) Directory.Delete(output, true);
        var publish = Process.Start(new ProcessStartInfo("dotnet", "publish src -c Release") { WorkingDirectory = Root, RedirectStandardOutput = true })!;
        var log = publish.StandardOutput.ReadToEnd();
        publish.WaitForExit();
        Assert.True(publish.ExitCode == 0, log);
        Assert.True(File.Exists(Path.Combine(output, "TrefNext.exe")));
        Assert.Empty(Directory.GetFiles(output, "*.dll"));
    }
}
