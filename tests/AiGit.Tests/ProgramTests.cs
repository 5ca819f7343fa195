/*
 * Runs the built AiGit program end to end through CliWrap against throwaway git repositories, then
 * checks both its printed text and the resulting git state. Each test builds a repository with
 * NewRepoAsync, edits files, invokes the program through RunAsync, and inspects the repository or
 * a bare remote with GitAsync. RunAsync can put the stubs folder ahead of the inherited PATH or
 * leave PATH unchanged, so tests can run with or without the programs in that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;
using Xunit;

// Each test runs the built program as users do: its own process, in a scratch git repository,
// with the stand-ins of stubs/ first on PATH unless it says otherwise.
public class ProgramTests
{
    /// <summary>
    /// Resolved once, when the class is first used, by walking up from the test output directory
    /// until a folder named stubs is found.
    /// </summary>
    static readonly string stubs_dir = FindStubs(AppContext.BaseDirectory);

    /// <summary>
    /// TrimEnd('/') matters because BaseDirectory ends in a separator. GetDirectoryName("/x/bin/")
    /// returns "/x/bin", the same folder, so without the trim each step would recurse on the same
    /// path. With the trim, the next step is "/x".
    /// </summary>
    static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    // A repository with a.txt and b.txt committed.
    static async Task<string> NewRepoAsync()
    {
        var dir = Directory.CreateTempSubdirectory("aigit-").FullName;
        await GitAsync(dir, "init -q");
        // Identity is set in the repository's own config so the commit below succeeds even where
        // no global git identity exists.
        await GitAsync(dir, "config user.name Test");
        await GitAsync(dir, "config user.email test@example.com");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a\n");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b\n");
        await GitAsync(dir, "add -A");
        await GitAsync(dir, "commit -q -m initial");
        return dir;
    }

    // Runs the program in dir and returns what it printed, standard output then standard error.
    static async Task<string> RunAsync(string dir, string args, string input = "", bool with_stubs = true)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Arguments are split on single spaces, so no argument may itself contain a space:
        // "commit-message --ai-cli no-such-ai" becomes three arguments. The ':' joins PATH entries
        // the Unix way. Validation is off, so a nonzero exit code comes back as text rather than
        // being thrown.
        var result = await Cli.Wrap("dotnet")
            .WithArguments([Path.Combine(AppContext.BaseDirectory, "AiGit.dll"), .. args.Split(' ')])
            .WithWorkingDirectory(dir)
            .WithEnvironmentVariables(env => env.Set("PATH", with_stubs ? stubs_dir + ":" + path : path))
            .WithStandardInputPipe(PipeSource.FromString(input))
            .WithValidation(CommandResultValidation.None)
            .ExecuteBufferedAsync();
        // The streams are joined rather than interleaved, so callers can only check whether a
        // phrase appears, not where it falls relative to the other stream.
        return result.StandardOutput + result.StandardError;
    }

    /// <summary>
    /// Unlike RunAsync, this keeps CliWrap's default validation, so a failing git command throws
    /// and fails the test. Trim drops the trailing newline: rev-list --count prints "2\n" and this
    /// returns "2".
    /// </summary>
    static async Task<string> GitAsync(string dir, string args) =>
        (await Cli.Wrap("git").WithArguments(args).WithWorkingDirectory(dir).ExecuteBufferedAsync()).StandardOutput.Trim();

    [Fact]
    public async Task CommitMessage_PrintsTheMessageWithoutCoAuthor()
    {
        var dir = await NewRepoAsync();
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");

        var output = await RunAsync(dir, "commit-message");

        Assert.Contains("chore: update a.txt", output);
        Assert.DoesNotContain("Co-authored-by", output);
    }

    [Fact]
    public async Task Commit_StagesEverythingAndCommits()
    {
        var dir = await NewRepoAsync();
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        File.WriteAllText(Path.Combine(dir, "new.txt"), "new\n");

        await RunAsync(dir, "commit");

        // new.txt was never added, so this subject and the clean status show that commit also
        // picks up untracked files.
        Assert.Equal("chore: update a.txt, new.txt", await GitAsync(dir, "log -1 --format=%s"));
        Assert.Equal("", await GitAsync(dir, "status --porcelain"));
    }

    [Fact]
    public async Task Commit_NoStage_CommitsOnlyWhatIsStaged()
    {
        var dir = await NewRepoAsync();
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        await GitAsync(dir, "add a.txt");
        File.AppendAllText(Path.Combine(dir, "b.txt"), "more\n");

        await RunAsync(dir, "commit --no-stage");

        Assert.Equal("chore: update a.txt", await GitAsync(dir, "log -1 --format=%s"));
        // Porcelain prints " M b.txt" for an unstaged change. The leading space is the empty
        // staged column, which Trim removes, so this asserts b.txt stayed modified but unstaged.
        Assert.Equal("M b.txt", await GitAsync(dir, "status --porcelain"));
    }

    [Fact]
    public async Task Commit_Interactive_RetriesThenCommits_OrCancels()
    {
        var dir = await NewRepoAsync();
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");

        // The input answers "r" to the first prompt and "y" to the second. The message is
        // therefore printed twice, and one commit is added to the initial one, giving a count of
        // 2.
        var output = await RunAsync(dir, "commit -i", "r\ny\n");
        Assert.Equal(2, Regex.Count(output, "Commit Message: chore: update a.txt"));
        Assert.Equal("2", await GitAsync(dir, "rev-list --count HEAD"));

        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        // Answering "c" must leave history untouched, so the count stays at 2.
        Assert.Contains("Commit aborted.", await RunAsync(dir, "commit --interactive", "c\n"));
        Assert.Equal("2", await GitAsync(dir, "rev-list --count HEAD"));
    }

    [Fact]
    public async Task CommitPush_PushesTheCommitUpstream_AndNothingWithoutACommit()
    {
        var remote = Directory.CreateTempSubdirectory("aigit-remote-").FullName;
        await GitAsync(remote, "init -q --bare");
        var dir = await NewRepoAsync();
        await GitAsync(dir, $"remote add origin {remote}");
        // Pushing with -u sets an upstream for the branch, which lets later pushes from this
        // repository work without naming a remote.
        await GitAsync(dir, "push -q -u origin HEAD");
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");

        await RunAsync(dir, "commit-push");

        Assert.Equal("chore: update a.txt", await GitAsync(remote, "log -1 --format=%s"));

        // An empty commit leaves the working tree clean, so commit-push is expected to report
        // nothing to commit.
        await GitAsync(dir, "commit -q --allow-empty -m local");
        Assert.Contains("No changes to commit.", await RunAsync(dir, "commit-push"));
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        // The hook exits 1, which makes git commit fail. It is made executable because git does
        // not run hooks that are not.
        File.WriteAllText(Path.Combine(dir, ".git/hooks/pre-commit"), "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(Path.Combine(dir, ".git/hooks/pre-commit"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Assert.Contains("Error: Failed to commit changes.", await RunAsync(dir, "commit-push"));
        // The remote still ends at the first pushed commit, so neither the empty local commit nor
        // the rejected change reached it.
        Assert.Equal("chore: update a.txt", await GitAsync(remote, "log -1 --format=%s"));
    }

    [Fact]
    public async Task AiCli_FallsBackWhenTheChosenProgramIsMissing()
    {
        var dir = await NewRepoAsync();
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");

        // no-such-ai is not on PATH, so the output is expected to hold both the failure for it and
        // a generated message.
        var output = await RunAsync(dir, "commit-message --ai-cli no-such-ai");

        Assert.Contains("Error: Failed to execute no-such-ai.", output);
        Assert.Contains("chore: update a.txt", output);
    }

    [Fact]
    public async Task Diff_LeavesOutCss_DropsADeletedFileBeforeShorteningAChangedOne()
    {
        var dir = await NewRepoAsync();
        // Each copy is 2000 lines of 21 characters, or 42000 characters. b.txt gains three copies
        // (126000 characters), while the deleted big.txt held one.
        var large_text = string.Concat(Enumerable.Repeat("line of a large file\n", 2000));
        File.WriteAllText(Path.Combine(dir, "style.css"), "a {}\n");
        File.WriteAllText(Path.Combine(dir, "big.txt"), large_text);
        await GitAsync(dir, "add -A");
        await GitAsync(dir, "commit -q -m files");
        File.WriteAllText(Path.Combine(dir, "style.css"), "b {}\n");
        File.Delete(Path.Combine(dir, "big.txt"));
        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        File.AppendAllText(Path.Combine(dir, "b.txt"), large_text + large_text + large_text);

        var output = await RunAsync(dir, "commit-message");

        // b.txt stays in the subject despite having the largest diff, while the deleted file and
        // the CSS change are both absent.
        Assert.Contains("chore: update a.txt, b.txt", output);
        Assert.DoesNotContain("style.css", output);
        Assert.DoesNotContain("big.txt", output);
    }

    [Fact]
    public async Task ErrorPaths_CleanRepository_NotARepository_NoAiProgram()
    {
        var dir = await NewRepoAsync();
        // Even without the stubs on PATH, a clean repository reports no changes, so that check
        // comes before any search for an AI program.
        Assert.Contains("No changes to commit.", await RunAsync(dir, "commit-message", with_stubs: false));

        var not_a_repo = Directory.CreateTempSubdirectory("aigit-plain-").FullName;
        // A fresh temp directory is not inside a repository, so git diff fails there.
        Assert.Contains("Error: Failed to get git diff.", await RunAsync(not_a_repo, "commit-message", with_stubs: false));

        File.AppendAllText(Path.Combine(dir, "a.txt"), "more\n");
        Assert.Contains("Error: No AI CLI found (claude, copilot, or gemini).", await RunAsync(dir, "commit", with_stubs: false));
        // Only the initial commit remains, so the missing AI program stopped the commit.
        Assert.Equal("1", await GitAsync(dir, "rev-list --count HEAD"));
    }
}
