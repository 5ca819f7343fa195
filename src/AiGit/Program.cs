/*
 * Turns the repository's pending changes into a commit message by sending a size-capped git diff
 * to an external AI command-line tool, then optionally commits and pushes. All three subcommands
 * go through GenerateCommitMessageAsync. It gets the diff from GetGitDiffAsync, trims it to about
 * 100000 characters, and tries each detected tool in turn until one exits with code zero. The
 * commit and commit-push subcommands pass the message to CommitChangesAsync, and commit-push runs
 * PushChangesAsync only after a successful commit. The no-stage flag decides both which changes
 * the diff describes and whether everything is staged before the commit.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;
using Command = System.CommandLine.Command;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // The same option instances are added to all three subcommands, so each action reads them
        // from its own ParseResult.
        var ai_cli_option = new Option<string>("--ai-cli")
        {
            Description = "The AI CLI to use (claude, copilot, or gemini). Falls back to others if the chosen CLI fails.",
            Recursive = true
        };

        var no_stage_option = new Option<bool>("--no-stage")
        {
            Description = "Do not stage changes before committing.",
            Recursive = true
        };

        var interactive_option = new Option<bool>("--interactive", "-i")
        {
            Description = "Ask for confirmation before committing.",
            Recursive = true
        };

        var commit_message_command = new Command("commit-message", "Generate and output a commit message");
        commit_message_command.Add(ai_cli_option);
        commit_message_command.Add(no_stage_option);
        commit_message_command.Add(interactive_option);

        var commit_command = new Command("commit", "Generate a commit message and commit changes");
        commit_command.Add(ai_cli_option);
        commit_command.Add(no_stage_option);
        commit_command.Add(interactive_option);

        var commit_push_command = new Command("commit-push", "Generate a commit message, commit, and push changes");
        commit_push_command.Add(ai_cli_option);
        commit_push_command.Add(no_stage_option);
        commit_push_command.Add(interactive_option);

        var root_command = new RootCommand("Git AI assistant");
        root_command.Add(commit_message_command);
        root_command.Add(commit_command);
        root_command.Add(commit_push_command);

        // Prints only the generated message, or nothing when generation returned null, and leaves
        // the repository untouched.
        commit_message_command.SetAction(async (ParseResult result, CancellationToken _) =>
        {
            string? ai_cli = result.GetValue(ai_cli_option);
            bool no_stage = result.GetValue(no_stage_option);
            var message = await GenerateCommitMessageAsync(ai_cli, no_stage);
            if (message != null) Console.WriteLine(message);
        });

        commit_command.SetAction(async (ParseResult result, CancellationToken _) =>
        {
            string? ai_cli = result.GetValue(ai_cli_option);
            bool no_stage = result.GetValue(no_stage_option);
            bool interactive = result.GetValue(interactive_option);

            // The loop exists for the retry answer: "r" asks for a fresh message, "y" falls
            // through to the commit, and any other reply aborts, including the null ReadLine
            // returns at end of input.
            while (true)
            {
                var message = await GenerateCommitMessageAsync(ai_cli, no_stage);
                if (message == null) break;

                Console.WriteLine("Commit Message: " + message);
                if (interactive)
                {
                    Console.Write("Commit with this message? ([y]es / [r]etry / [c]ancel): ");
                    var response = Console.ReadLine();
                    switch (response?.Trim().ToLower())
                    {
                        case "y":
                            // This break only leaves the switch, so control reaches the commit
                            // below.
                            break;
                        case "r":
                            // continue restarts the while loop and asks the AI for another
                            // message.
                            continue;
                        default:
                            Console.WriteLine("Commit aborted.");
                            return;
                    }
                }
                await CommitChangesAsync(message, no_stage);
                break;
            }
        });

        commit_push_command.SetAction(async (ParseResult result, CancellationToken _) =>
        {
            string? ai_cli = result.GetValue(ai_cli_option);
            bool no_stage = result.GetValue(no_stage_option);
            bool interactive = result.GetValue(interactive_option);

            while (true)
            {
                var message = await GenerateCommitMessageAsync(ai_cli, no_stage);
                // This returns instead of breaking because a break would fall through to the push
                // with nothing committed.
                if (message == null) return;

                Console.WriteLine("Commit Message: " + message);
                if (interactive)
                {
                    Console.Write("Commit with this message? ([y]es / [r]etry / [c]ancel): ");
                    var response = Console.ReadLine();
                    switch (response?.Trim().ToLower())
                    {
                        case "y":
                            break;
                        case "r":
                            continue;
                        default:
                            Console.WriteLine("Commit aborted.");
                            return;
                    }
                }
                // A failed stage or commit returns before the push, so only a successful commit is
                // pushed.
                if (!await CommitChangesAsync(message, no_stage)) return;
                break;
            }
            await PushChangesAsync();
        });

        // Parse the incoming args and invoke the handler
        ParseResult parseResult = root_command.Parse(args);
        // The actions return no value, so the errors they print do not change this exit code.
        return await parseResult.InvokeAsync();
    }

    internal static async Task<string?> GenerateCommitMessageAsync(string? preferred_ai_cli, bool no_stage)
    {
        // A null result from a git error and an empty diff both end generation with the same "No
        // changes" message.
        string? diff = await GetGitDiffAsync(no_stage);

        if (String.IsNullOrWhiteSpace(diff))
        {
            Console.WriteLine("No changes to commit.");
            return null;
        }

        Console.WriteLine("Get git diff...");
        var diff_files = new HashSet<string>();
        // Splitting on "\ndiff " removes that prefix from every chunk after the first, so it is
        // added back and each element is one file's section starting at its diff header; identical
        // sections collapse in the HashSet.
        foreach (var file in diff.Split("\ndiff ").Select((o, i) => (i == 0 ? o : "diff " + o)))
        {
            diff_files.Add(file);
        }
        // Each round picks the largest section. Deletions, marked by "+++ /dev/null", are weighted
        // four times so they go first and are dropped whole. Other sections are cut and put back,
        // where a later round can pick them again. Example: a 30000-character section becomes its
        // first 5000 characters, and on a later round a 4000-character section becomes 2800.
        while(diff_files.Count > 0 && diff_files.Sum(o => o.Length) > 100000)
        {
            var largest_file = diff_files.OrderByDescending(o => o.Contains("+++ /dev/null") ? o.Length * 4 : o.Length).First();
            diff_files.Remove(largest_file);

            if (!largest_file.Contains("+++ /dev/null"))
            {
                // Sections over 5000 characters keep their first 5000; from 2 to 5000 they keep 70
                // percent, rounded down; a single character is put back unchanged.
                string largest_file_shortened = largest_file.Length > 5000 ? largest_file.Substring(0, 5000) :
                                        largest_file.Length >= 2 ? largest_file.Substring(0, (int)(largest_file.Length * 0.7)) :
                                        largest_file;
                diff_files.Add(largest_file_shortened);
            }
        }
        // Sections are rejoined in sorted order, so the file order the AI sees comes from sorting
        // the header text, not from git's output.
        diff = String.Join("\n", diff_files.Order());

        var all_clis = await GetAvailableClisAsync();
        // A requested tool is moved to the front, or added there even when detection did not find
        // it. If copilot was found by full path, asking for "copilot" adds a second entry instead
        // of moving the first.
        if (!String.IsNullOrEmpty(preferred_ai_cli))
        {
            all_clis.Remove(preferred_ai_cli);
            all_clis.Insert(0, preferred_ai_cli);
        }

        if (all_clis.Count == 0)
        {
            Console.Error.WriteLine("Error: No AI CLI found (claude, copilot, or gemini).");
            return null;
        }

        // The diff is inserted between the two raw-string pieces, after the instruction line and
        // before the output rules.
        var prompt = """
        Generate a concise, high-quality git commit message following conventional commits (without scopes) if possible, based on this diff:

        """ + diff + """

        Return ONLY the commit message text.
        Do not include any markdown formatting like code blocks.
        Do not go too much into technical details, like specific variable naming for example, stay a bit more higher level.
        Do not write like a typical AI.
        """;

        // The fallback order is the requested tool first, then claude, copilot and gemini as
        // detected. The first zero exit code wins; a non-zero exit or a launch exception moves on
        // to the next tool.
        foreach (var ai_cli in all_clis)
        {
            Console.WriteLine($"Generating commit message with '{ai_cli}'...");
            try
            {
                // Validation is off, so a non-zero exit is inspected below instead of thrown. The
                // prompt always goes to standard input, and only the claude branch also passes it
                // as an argument.
                var result = await Cli.Wrap(ai_cli)
                    .WithArguments(args =>
                    {
                        // This uses Contains instead of equality because the copilot entry may be
                        // a full path from GetAvailableClisAsync.
                        if (ai_cli.Contains("copilot")) {
                            args.Add("-s")
                                .Add("--allow-all-paths");
                        } else if (ai_cli.Contains("gemini")) {
                            args.Add("-y")
                                .Add("-p")
                                .Add(" ");
                        } else { // Claude
                            args.Add("-p")
                                .Add(prompt);
                        }
                    })
                    .WithStandardInputPipe(PipeSource.FromString(prompt))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync();

                if (result.ExitCode == 0)
                {
                    var output = result.StandardOutput.Trim();
                    // Filter out Co-authored-by lines
                    var lines = output.Split('\n');
                    // Lines starting with "Co-authored-by:" are removed, ignoring case and leading
                    // whitespace. An empty remainder still counts as success and is returned.
                    output = string.Join("\n", lines.Where(line => !line.TrimStart().StartsWith("Co-authored-by:", StringComparison.OrdinalIgnoreCase))).Trim();
                    return output;
                }
                else
                {
                    // For the authentication case the loop prints its own hint and skips dumping
                    // the tool's output.
                    if (ai_cli.Contains("copilot") && result.StandardError.Contains("No authentication information found"))
                    {
                        Console.Error.WriteLine("Error: Copilot is not authenticated. Please run 'copilot' and use '/login' or set GITHUB_TOKEN.");
                        continue;
                    }
                    Console.Error.WriteLine($"Error: Failed to generate commit message using {ai_cli}.");
                    Console.Error.WriteLine(result.StandardError);
                    Console.Error.WriteLine(result.StandardOutput);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: Failed to execute {ai_cli}. {ex.Message}");
            }
        }
        Console.Error.WriteLine("Error: All available AI CLIs failed to generate a commit message.");
        return null;
    }

    internal static async Task<string?> GetGitDiffAsync(bool no_stage)
    {
        try
        {
            // Each pattern becomes a ":!" exclude pathspec, so styling, font and minified files
            // never reach the diff or the prompt.
            var extensions_to_exclude = new String[] { "*.css", "*.css.map", "*.ttf", "*.woff", "*.woff2", "*.eot", "*.min.*" };
            // With no-stage, only staged changes are diffed, matching a commit made without "git
            // add"; otherwise tracked changes are compared with HEAD, whether staged or not.
            var base_diff_args = new String[] { "diff", (no_stage ? "--cached" : "HEAD")};

            var git_diff_args = base_diff_args.Concat(extensions_to_exclude.Select(o => ":!" + o)).ToArray();
            var result = await Cli.Wrap("git")
                .WithArguments(git_diff_args)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            if (result.ExitCode != 0)
            {
                Console.Error.WriteLine("Error: Failed to get git diff.");
                Console.Error.WriteLine(result.StandardError);
                return null;
            }

            var diff = result.StandardOutput;
            if (!no_stage)
            {
                // Untracked files are staged with the rest, so their diffs belong in the message too
                var untracked_args = new String[] { "ls-files", "-z", "--others", "--exclude-standard", "--", ":/" }.Concat(extensions_to_exclude.Select(o => ":!" + o));
                // This call keeps CliWrap's default validation, so a non-zero exit throws and the
                // catch below returns null for the whole diff.
                var untracked_result = await Cli.Wrap("git")
                    .WithArguments(untracked_args)
                    .ExecuteBufferedAsync();
                // With -z the names end in NUL characters and are not quoted, so splitting on NUL
                // gives exact paths even with spaces.
                foreach (var file in untracked_result.StandardOutput.Split('\0', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Diffing against /dev/null shows the whole file as added. Validation is off
                    // because "git diff --no-index" exits with 1 whenever the files differ, which
                    // is every time here.
                    var file_result = await Cli.Wrap("git")
                        .WithArguments(["diff", "--no-index", "--", "/dev/null", file])
                        .WithValidation(CommandResultValidation.None)
                        .ExecuteBufferedAsync();
                    diff += file_result.StandardOutput;
                }
            }
            return diff;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: Failed to execute git. {ex.Message}");
            return null;
        }
    }

    internal static async Task<bool> CommitChangesAsync(string message, bool no_stage)
    {
        try
        {
            // Stage changes unless no_stage is specified
            if (!no_stage)
            {
                // "-A" stages new, changed and deleted files, matching the untracked files
                // GetGitDiffAsync added to the diff.
                var add_result = await Cli.Wrap("git")
                    .WithArguments("add -A")
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync();

                if (add_result.ExitCode != 0)
                {
                    Console.Error.WriteLine("Error: Failed to stage changes.");
                    Console.Error.WriteLine(add_result.StandardError);
                    return false;
                }
            }

            // The message is passed as a single argument, so multi-line text reaches git intact
            // without shell quoting.
            var result = await Cli.Wrap("git")
                .WithArguments(["commit", "-m", message])
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            if (result.ExitCode != 0)
            {
                Console.Error.WriteLine("Error: Failed to commit changes.");
                Console.Error.WriteLine(result.StandardError);
                Console.Error.WriteLine(result.StandardOutput);
                return false;
            }
            
            Console.WriteLine("Changes committed successfully.");
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: Failed to execute git commit. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A failure is only printed and nothing is returned, so the caller cannot tell whether the
    /// push succeeded.
    /// </summary>
    internal static async Task PushChangesAsync()
    {
        try
        {
            var result = await Cli.Wrap("git")
                .WithArguments("push")
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            if (result.ExitCode != 0)
            {
                Console.Error.WriteLine("Error: Failed to push changes.");
                Console.Error.WriteLine(result.StandardError);
            }
            else
            {
                Console.WriteLine("Changes pushed successfully.");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: Failed to execute git push. {ex.Message}");
        }
    }

    // Method to detect which AI CLI is available on the system
    internal static async Task<List<string>> GetAvailableClisAsync()
    {
        // The order tools are added here is the fallback order used by GenerateCommitMessageAsync.
        var available = new List<string>();
        if (await IsCommandAvailableAsync("claude")) available.Add("claude");
        var copilot_paths = new[] {
            "/opt/homebrew/bin/copilot",
            "/usr/bin/copilot"
         };
        // The fixed paths are checked first, and the found path is stored as the tool name;
        // "copilot" is looked up by name only when neither path exists.
        if (copilot_paths.FirstOrDefault(File.Exists) is {} copilot_found) available.Add(copilot_found);
        else if (await IsCommandAvailableAsync("copilot")) available.Add("copilot");
        if (await IsCommandAvailableAsync("gemini")) available.Add("gemini");
        return available;
    }

    /// <summary>
    /// Runs the command with "--version" and ignores the exit code. Only an exception, such as the
    /// executable failing to start, counts as unavailable.
    /// </summary>
    internal static async Task<bool> IsCommandAvailableAsync(string command)
    {
        try
        {
            await Cli.Wrap(command)
                .WithArguments("--version")
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
