/*
 * Checks that the watch list ignores its own backup folder and non-executable files, and folds a
 * new executable plus a new folder into one invalidation call.
 */
using Dalrivel.Core;

namespace Dalrivel.Tests;

public class DirectoryWatchListTests
{
    [Fact]
    public async Task A_new_executable_invalidates_once_while_own_and_other_files_do_not()
    {
        var root = Directory.CreateTempSubdirectory("dalrivel-watch-").FullName;
        var calls = 0;
        // The log sits beside the watched root, not inside it, so log writes cannot count as
        // changes.
        using var watch = new DirectoryWatchList(() => Interlocked.Increment(ref calls), new AppLog(Path.Combine(root, "..", Path.GetFileName(root) + "-log")));
        watch.SetRoots([root]);
        Directory.CreateDirectory(Path.Combine(root, ".dalrivel-backup"));
        File.WriteAllText(Path.Combine(root, ".dalrivel-backup", "receipt"), "x");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "x");
        await Task.Delay(2500);
        Assert.Equal(0, calls);
        // A burst of changes gives one call after the quiet period.
        File.WriteAllText(Path.Combine(root, "Game.exe"), "x");
        Directory.CreateDirectory(Path.Combine(root, "Mods"));
        // Polls up to 40 × 250 ms for the first call, then waits 2 s more to show that no second
        // call follows.
        for (var i = 0; i < 40 && calls == 0; i++) await Task.Delay(250);
        await Task.Delay(2000);
        Assert.Equal(1, calls);
    }
}
