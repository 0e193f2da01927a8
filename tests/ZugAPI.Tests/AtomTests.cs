using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZugAPI.Tests
{
  // One class, so that no two harnesses hold port 8245 at once.
  public class AtomTests
  {
    private static readonly string Atom = Path.Combine(AppContext.BaseDirectory, "Atom");

    // Starts the command and returns its exit code and what it printed, stdout then stderr.
    private static (int ExitCode, string Output) Run(string command, params string[] args)
    {
      Process process = Process.Start(new ProcessStartInfo(command, args) { RedirectStandardOutput = true, RedirectStandardError = true });
      // Stderr is drained in the background while stdout is read, so a child that fills the stderr
      // pipe cannot stall both processes.
      System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
      string output = process.StandardOutput.ReadToEnd() + error.Result;
      process.WaitForExit();
      return (process.ExitCode, output);
    }

    private static (int ExitCode, string Output) Zug(params string[] args)
    {
      return Run(Path.Combine(AppContext.BaseDirectory, "ZUG"), args);
    }

    [Fact]
    public void AttachFailsWithNoZugAbove()
    {
      (int exitCode, string output) = Run(Atom, "get", "X");
      Assert.NotEqual(0, exitCode);
      // Without a harness above it, Atom must end with an unhandled exception whose stack trace
      // names the ZugAPI constructor.
      Assert.Contains("at ZugAPI.ZugAPI..ctor()", output);
    }

    [Fact]
    public void GetReturnsStoredValueAndFailsForUnknownName()
    {
      (int exitCode, string output) = Zug("X=stored", "--", Atom, "get", "X");
      Assert.Equal(0, exitCode);
      // Atom's value comes first; the harness's variable dump follows after the newline.
      Assert.StartsWith("stored\n", output);

      (exitCode, output) = Zug("X=stored", "--", Atom, "get", "Y");
      Assert.NotEqual(0, exitCode);
      Assert.Contains("ZugAPI.DLL Error : Y Context Variable is not present.", output);
    }

    [Fact]
    public void AlterShowsInHarness()
    {
      (int exitCode, string output) = Zug("X=1", "--", Atom, "alter", "X", "it's new");
      Assert.Equal(0, exitCode);
      // The leading "\n" lets the match succeed even if this dump line is the first line of
      // output.
      Assert.Contains("\nX=it's new\n", "\n" + output);
    }

    [Fact]
    public void PathsResolveAgainstWorkingFolders()
    {
      Assert.StartsWith("/p\n", Zug("ZUG_PWD=/p", "--", Atom, "pwd").Output);
      Assert.StartsWith("/b\n", Zug("ZUG_BWD=/b", "--", Atom, "bwd").Output);
      // In C#, "/p\\f.txt" is /p\f.txt, so a backslash is expected as the joiner even on this
      // machine.
      Assert.StartsWith("/p\\f.txt\n", Zug("ZUG_PWD=/p", "--", Atom, "pwd", "f.txt").Output);
      Assert.StartsWith("/b\\f.txt\n", Zug("ZUG_BWD=/b", "--", Atom, "bwd", "f.txt").Output);
      // A drive-rooted argument is expected back unchanged, not joined to ZUG_PWD.
      Assert.StartsWith("C:\\f.txt\n", Zug("ZUG_PWD=/p", "--", Atom, "pwd", "C:\\f.txt").Output);
    }

    [Fact]
    public void LogSendsCleanedLineToHarness()
    {
      (int exitCode, string output) = Zug("--", Atom, "log", "error", "one\ntwo<br> \"three\"");
      Assert.Equal(0, exitCode);
      // Expects the newline to become a space, the <br> to add no extra space, and each quote to
      // arrive as backslash-quote, after an "error, [pid:Atom]: Message :" prefix.
      Assert.Matches("^error, \\[\\d+:Atom\\]: Message : one two \\\\\"three\\\\\"\n", output);
    }

    [Fact]
    public void LogFallsBackToZugPortNo()
    {
      (int exitCode, string output) = Zug("ZUG_PORTNO=8246", "--", Atom, "log", "info", "hello");
      Assert.Equal(0, exitCode);
      Assert.Matches("^info, \\[\\d+:Atom\\]: Message : hello\n", output);
    }

    [Fact]
    public void SplitAtCaret()
    {
      // Even with no variables given, the harness stores ZUG_PORTNO, so its dump line follows the
      // three pieces.
      Assert.StartsWith("a\nb\nc\nZUG_PORTNO=", Zug("--", Atom, "split", "a^b^c").Output);
    }
  }
}
