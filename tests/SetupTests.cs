using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// A stand-in editor is a process seen by every run, so the runs go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the built Setup.exe with mono, as a user does. Dialogs get their keys from
// xdotool, on the Xvfb display that the README's test command starts.
public class SetupTests : IDisposable {
  const string Id = "com.seldanex.captions";
  /// <summary>
  /// Climbs four levels from the test output folder to the repository root. The folder above the
  /// output folder, e.g. Debug in tests/bin/Debug/&lt;framework&gt;/, picks
  /// src/bin/Debug/net48/Setup.exe.
  /// </summary>
  static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
    new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/Setup.exe");
  readonly string temp = Directory.CreateTempSubdirectory().FullName;
  readonly List<Process> started = new List<Process>();
  string Ext => Path.Combine(temp, "ext");
  string Dest => Path.Combine(Ext, Id);
  /// <summary>
  /// Set by Run only, so it holds the standard output of the most recent quiet run.
  /// </summary>
  string output;

  public void Dispose() {
    foreach (Process p in started) if (!p.HasExited) p.Kill();
    Directory.Delete(temp, true);
  }

  Process Start(params string[] args) {
    // Only standard output is redirected, and Run reads it.
    var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
    info.ArgumentList.Add(Exe);
    foreach (string arg in args) info.ArgumentList.Add(arg);
    // The default folder lands here, never in the account's own.
    info.Environment["XDG_CONFIG_HOME"] = Path.Combine(temp, "config");
    Process p = Process.Start(info);
    started.Add(p);
    return p;
  }

  int Run(params string[] args) {
    Process p = Start(args);
    // Reads to the end before waiting, so a full output pipe cannot block the child while the test
    // waits for it to exit.
    output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return p.ExitCode;
  }

  int Exit(Process p) {
    // Gives a dialog run up to 20 seconds, so a dialog still waiting for keys fails the test
    // instead of hanging it.
    Assert.True(p.WaitForExit(20000), "Setup.exe is still waiting");
    return p.ExitCode;
  }

  // Waits for a window of Setup.exe, lets it settle, then types on it.
  static void Press(params string[] keys) {
    // --sync blocks until a visible window whose name matches appears. Called with no keys, Press
    // only waits for that window.
    Process.Start("xdotool", "search --sync --onlyvisible --name seldanex").WaitForExit();
    Thread.Sleep(1500);
    if (keys.Length > 0) Process.Start("xdotool", "key --delay 300 " + string.Join(" ", keys)).WaitForExit();
  }

  Process Editor() {
    string path = Path.Combine(temp, "AfterFX");
    File.Copy("/bin/sleep", path);
    Process p = Process.Start(path, "60");
    started.Add(p);
    // Gives the new process time to start before Setup.exe looks for it.
    Thread.Sleep(300);
    return p;
  }

  [Fact]
  public void QuietInstallPutsThePackageInTheTarget() {
    Assert.Equal(0, Run("/quiet", "/target", Ext));
    Assert.Contains("Installed.", output);
    Assert.True(File.Exists(Path.Combine(Dest, "CSXS", "manifest.xml")));
    Assert.True(File.Exists(Path.Combine(Dest, "index.html")));
  }

  [Fact]
  public void QuietInstallReplacesTheOldCopyAndStaging() {
    Directory.CreateDirectory(Dest + ".new");
    File.WriteAllText(Path.Combine(Dest + ".new", "half"), "");
    Directory.CreateDirectory(Dest);
    File.WriteAllText(Path.Combine(Dest, "stale"), "");
    Assert.Equal(0, Run("/quiet", "/target", Ext));
    Assert.False(File.Exists(Path.Combine(Dest, "stale")));
    Assert.False(File.Exists(Path.Combine(Dest, "half")));
    Assert.False(Directory.Exists(Dest + ".new"));
    Assert.True(File.Exists(Path.Combine(Dest, "index.html")));
  }

  [Fact]
  public void TargetWithoutValueFallsBackToTheAccountFolder() {
    Assert.Equal(0, Run("/quiet", "/target"));
    Assert.True(File.Exists(Path.Combine(temp, "config", "Adobe", "CEP", "extensions", Id, "index.html")));
  }

  [Fact]
  public void FailureLeavesTheOldCopy() {
    Directory.CreateDirectory(Dest);
    File.WriteAllText(Path.Combine(Dest, "old"), "");
    // A plain file at the staging path makes the staging folder impossible to create, which the
    // test expects to end with exit code 2.
    File.WriteAllText(Dest + ".new", "");   // staging cannot be made
    Assert.Equal(2, Run("/quiet", "/target", Ext));
    Assert.Contains("The installation did not finish", output);
    Assert.True(File.Exists(Path.Combine(Dest, "old")));
  }

  [Fact]
  public void LinkedDeveloperCopyIsLeftAlone() {
    string work = Directory.CreateDirectory(Path.Combine(temp, "work")).FullName;
    Directory.CreateDirectory(Ext);
    Directory.CreateSymbolicLink(Dest, work);
    Assert.Equal(3, Run("/quiet", "/target", Ext));
    // The link must still point at work, and work must stay empty, so nothing was written through
    // it; exit code 3 marks this case.
    Assert.Equal(work, new DirectoryInfo(Dest).LinkTarget);
    Assert.Empty(Directory.GetFileSystemEntries(work));
  }

  [Fact]
  public void QuietRefusesWhileAnEditorRuns() {
    Editor();
    Assert.Equal(1, Run("/quiet", "/target", Ext));
    // Exit code 1 with no Ext folder means nothing was written before the refusal.
    Assert.False(Directory.Exists(Ext));
  }

  [Theory]
  [InlineData(false)]
  [InlineData(true)]
  public void DialogInstallsOrUpdates(bool installed) {
    if (installed) {
      Directory.CreateDirectory(Dest);
      File.WriteAllText(Path.Combine(Dest, "stale"), "");
    }
    Process p = Start("/target", Ext);
    Press("Return");
    Press("Return");   // the "Installed." box
    Assert.Equal(0, Exit(p));
    Assert.True(File.Exists(Path.Combine(Dest, "index.html")));
    Assert.False(File.Exists(Path.Combine(Dest, "stale")));
  }

  [Fact]
  public void DialogRemoves() {
    Assert.Equal(0, Run("/quiet", "/target", Ext));
    Process p = Start("/target", Ext);
    // Two tabs and a space choose removal in the first dialog, as this test expects.
    Press("Tab", "Tab", "space");
    Press("Return");   // the "was removed" box
    Assert.Equal(0, Exit(p));
    Assert.False(Directory.Exists(Dest));
  }

  [Fact]
  public void DialogCancelWritesNothing() {
    Process p = Start("/target", Ext);
    Press("Escape");
    Assert.Equal(0, Exit(p));
    Assert.False(Directory.Exists(Ext));
  }

  [Fact]
  public void DialogWaitsForTheEditorThenInstalls() {
    Process editor = Editor();
    Process p = Start("/target", Ext);
    Press("Return");
    // With no keys, this just waits for the Retry/Cancel window, then checks that nothing was
    // installed while the editor runs.
    Press();           // the Retry/Cancel box is up
    Assert.False(p.HasExited);
    Assert.False(Directory.Exists(Dest));
    editor.Kill();
    editor.WaitForExit();
    Press("Return");   // Retry
    Press("Return");   // the "Installed." box
    Assert.Equal(0, Exit(p));
    Assert.True(File.Exists(Path.Combine(Dest, "index.html")));
  }

  [Theory]
  [InlineData("")]
  [InlineData("installed")]
  public void ShotWritesAnImageAndInstallsNothing(string layout) {
    string shot = Path.Combine(temp, "shot.png");
    Assert.Equal(0, Run("/shot", shot, layout));
    // The first four bytes must be the PNG signature.
    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot)[..4]);
    // No config folder proves the shot run never touched the default install folder.
    Assert.False(Directory.Exists(Path.Combine(temp, "config")));
  }
}
