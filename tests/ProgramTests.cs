/*
 * Runs the built Program.exe under mono against temporary folders and checks its exit code,
 * console text and the files it leaves. Each test gets its own temporary working directory, which
 * Dispose deletes. Run starts the process there with the test's arguments. Archive builds
 * update.zip in that directory. RestartScript writes a shell script whose only effect is to create
 * a marker file, so the tests can see whether the restart step ran.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// Program.exe is started with mono as its own process: Main ends in Environment.Exit or Console.ReadLine.
public class ProgramTests : IDisposable
{
    private readonly string work = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(work, true);

    private string InWork(string name) => Path.Combine(work, name);

    private (int Code, string Output) Run(params string[] args)
    {
        // The test binaries sit one level under the configuration folder: for
        // tests/bin/Debug/net8.0/ the parent's name is "Debug", and the same configuration is then
        // looked up under src/bin.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin", configuration, "net48/Program.exe"));
        var start = new ProcessStartInfo("mono") { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        // Closing stdin gives Console.ReadLine end of input, so a Main that ends by waiting on it
        // returns instead of hanging.
        process.StandardInput.Close();
        // Both streams are drained asynchronously before WaitForExit, so a full output or error
        // pipe cannot block the child while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    private string Archive(params (string Name, string Text)[] entries)
    {
        var path = InWork("update.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    private string RestartScript()
    {
        var path = InWork("restart.sh");
        File.WriteAllText(path, $"#!/bin/sh\necho started > '{InWork("marker")}'\n");
        // The script needs the execute bit to be started directly as a file.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void WithoutArgumentsItAsksForTheLauncher()
    {
        var (code, output) = Run();

        Assert.Equal(0, code);
        Assert.Contains("No arguments found", output);
    }

    [Fact]
    public void UpdateExtractsWritesVersionAndRestarts()
    {
        var zip = Archive(("a.txt", "new a"), ("sub/b.txt", "new b"));
        Directory.CreateDirectory(InWork("app"));
        // The old content is longer than the new one, so any leftover tail would show up if the
        // file were not fully replaced.
        File.WriteAllText(InWork("app/a.txt"), "old a, longer");

        var (code, output) = Run(zip, InWork("app"), RestartScript(), "2.0.1");

        Assert.Equal(0, code);
        Assert.Equal("new a", File.ReadAllText(InWork("app/a.txt")));
        Assert.Equal("new b", File.ReadAllText(InWork("app/sub/b.txt")));
        Assert.Contains("Extraction done with: 2 files updated", output);
        Assert.Contains("5/5 (100%)", output);
        Assert.Equal("2.0.1", File.ReadAllText(InWork("version.txt")));
        // version.txt is expected in the working directory, not in the target folder.
        Assert.False(File.Exists(InWork("app/version.txt")));
        // The restart script may finish after the process has exited, so the test polls for the
        // marker for up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(InWork("marker")); i++) Thread.Sleep(100);
        Assert.True(File.Exists(InWork("marker")));
    }

    [Theory]
    [InlineData("../x.txt")]
    [InlineData("../app2/x.txt")]
    public void EscapingEntryStopsBeforeAnythingIsWritten(string escaping)
    {
        var zip = Archive(("good.txt", "g"), (escaping, "bad"));
        Directory.CreateDirectory(InWork("app"));

        var (code, output) = Run(zip, InWork("app"), RestartScript(), "2.0.1");

        Assert.NotEqual(0, code);
        Assert.Contains($"Entry '{escaping}' lies outside the target folder.", output);
        // good.txt comes before the escaping entry, yet the folder must stay empty, so every entry
        // has to be checked before any is written.
        Assert.Empty(Directory.GetFileSystemEntries(InWork("app")));
        Assert.False(File.Exists(InWork("x.txt")) || Directory.Exists(InWork("app2")));
        Assert.False(File.Exists(InWork("version.txt")) || File.Exists(InWork("marker")));
    }
}
