using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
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

    // Both windows and the install job read the icon through the pack URI TrefNext;component/trefnext.ico.
    [Fact]
    public void BuiltAssemblyHoldsTheIconResource() {
        var assembly = Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "TrefNext.dll"));
        using var resources = new ResourceReader(assembly.GetManifestResourceStream("TrefNext.g.resources")!);
        resources.GetResourceData("trefnext.ico", out _, out var data);
        // A stream resource is stored behind a 4-byte length.
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, data[4..8]);
    }
}
