using System.Diagnostics;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests;

public class HandoffTests
{
    [Fact]
    public async Task UpdateIsClaimedOnceThenSelectedAndFinished()
    {
        // app-1 is selected first, so the later switch has a previous release to report.
        var slots = new RuntimeSlots(RuntimeReleases.Temp());
        await slots.Select(await RuntimeReleases.Install(slots, "app-1", 1));
        var handoff = new UpdateHandoff(RuntimeReleases.Temp());
        var created = handoff.Create("app-1", await RuntimeReleases.Install(slots, "app-2", 2));
        var claimed = handoff.Claim(created.OperationId);
        Assert.Equal(created.Prepared, claimed.Prepared);
        // A claim consumes the request, so a second claim finds nothing.
        Assert.Throws<FileNotFoundException>(() => handoff.Claim(created.OperationId));
        // The launcher's step after the claim.
        Assert.Equal("app-1", (await slots.Select(claimed.Prepared)).Previous);
        handoff.Finish(claimed);
        var cancelled = handoff.Create("app-2", await RuntimeReleases.Install(slots, "app-3", 3));
        // A cancelled request can no longer be claimed.
        handoff.Cancel(cancelled);
        Assert.Throws<FileNotFoundException>(() => handoff.Claim(cancelled.OperationId));
    }

    [Fact]
    public void UpdateHandoffRefusesItsOwnSourceAndForeignNames()
    {
        var handoff = new UpdateHandoff(RuntimeReleases.Temp());
        var prepared = new PreparedRuntime("app-1", 1, new string('a', 64));
        // Create refuses a request whose source is also its target.
        Assert.Throws<InvalidDataException>(() => handoff.Create("app-1", prepared));
        // Create refuses a descriptor hash in uppercase hex.
        Assert.Throws<InvalidDataException>(() => handoff.Create("app-0", prepared with { DescriptorSha256 = new string('A', 64) }));
        // Claim refuses an operation id that could leave the handoff folder.
        Assert.Throws<InvalidDataException>(() => handoff.Claim("../update"));
    }

    [Fact]
    public async Task WaitForParentWaitsOnlyForTheSameLiveParent()
    {
        var request = new UpdateHandoff(RuntimeReleases.Temp()).Create("app-1", new("app-2", 2, new string('a', 64)));
        using var cancel = new CancellationTokenSource(200);
        // This process is the parent and stays alive, so only cancellation ends the wait.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateHandoff.WaitForParent(request, Environment.ProcessPath!, cancel.Token));
        // The same parent process is refused when the expected executable path differs.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateHandoff.WaitForParent(request, "/opt/other/DALRIVEL.exe", default));
        // No process has this id, so the wait returns at once.
        await UpdateHandoff.WaitForParent(request with { ParentId = int.MaxValue }, "/opt/other/DALRIVEL.exe", default);
    }

    static (RuntimeRemovalPlan Plan, string Launcher) Plan()
    {
        var root = RuntimeReleases.Temp();
        var launcher = Path.Combine(root, "DALRIVEL.Launcher.exe");
        // The launcher is a real executable, so it can later run as the origin process.
        File.Copy("/bin/sleep", launcher);
        var bytes = File.ReadAllBytes(launcher);
        // The plan lists the launcher with its size and hash, and Stage and ValidateWorker compare
        // against these.
        return (new(1, Guid.NewGuid().ToString("N"), root, [new("DALRIVEL.Launcher.exe", bytes.Length, RuntimeReleases.Hash(bytes), "immutable")]), launcher);
    }

    [Fact]
    public async Task UninstallHelperIsStagedValidatedAndWaitsForTheLauncher()
    {
        var (plan, launcher) = Plan();
        var handoff = new UninstallHandoff(RuntimeReleases.Temp());
        var worker = await handoff.Stage(plan);
        await handoff.ValidateWorker(plan, worker);
        // The launcher itself is not accepted as the staged worker.
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.ValidateWorker(plan, launcher));
        // The staged parent is this test process, alive but not the plan's launcher.
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.WaitForOrigin(plan));
        // The launcher runs for half a second as the origin.
        using var origin = Process.Start(launcher, "0.5");
        // parent.json is rewritten with the launcher's id and start time, so the wait follows that
        // process.
        JsonStore.Write(Path.Combine(Path.GetDirectoryName(worker)!, "parent.json"), new { origin.Id, StartTicks = origin.StartTime.ToUniversalTime().Ticks });
        await handoff.WaitForOrigin(plan);
        // WaitForOrigin returned only after the launcher exited.
        Assert.True(origin.HasExited);
    }

    [Fact]
    public async Task ChangedLauncherOrHelperIsRefused()
    {
        var (plan, launcher) = Plan();
        var handoff = new UninstallHandoff(RuntimeReleases.Temp());
        var worker = await handoff.Stage(plan);
        // The staged copy is changed after staging.
        File.AppendAllText(worker, "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.ValidateWorker(plan, worker));
        // A retry keeps the existing copy and still rejects it.
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.Stage(plan));
        File.AppendAllText(launcher, "x");
        // A new operation id forces a fresh copy, and the changed launcher no longer matches the
        // plan's hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.Stage(plan with { OperationId = Guid.NewGuid().ToString("N") }));
    }

    [Fact]
    public async Task StartedRuntimeGetsItsArgumentsAndIsSeenRunningFromItsRootOnly()
    {
        var root = Path.Combine(RuntimeReleases.Temp(), "app");
        var runtime = Path.Combine(Directory.CreateDirectory(root).FullName, "DALRIVEL");
        File.Copy("/bin/sleep", runtime);
        // The script records its arguments, then becomes the runtime (same process).
        var script = Path.Combine(root, "start");
        // The script runs from the runtime folder, writes each argument on its own line to "args",
        // then replaces itself with the runtime for one second.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args\nexec ./DALRIVEL 1\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var host = new WindowsRuntimeHost();
        Assert.False(host.IsRunning(root));
        using var session = host.Start(script, "launch op", new ProductInstallLink("patch-1", "release-1"));
        var seen = false;
        // Detection is polled for up to 50 tries of 20 ms each.
        for (var i = 0; i < 50 && !seen; i++) { await Task.Delay(20); seen = host.IsRunning(root); }
        Assert.True(seen);
        // A path one character shorter than the root does not match, so a prefix of the folder is
        // not enough.
        Assert.False(host.IsRunning(root[..^1]));
        // The launch operation comes first, then the install link as an absolute URI.
        Assert.Equal(["--launch-operation", "launch op", "--install-link", new ProductInstallLink("patch-1", "release-1").ToUri().AbsoluteUri],
            File.ReadAllLines(Path.Combine(root, "args")));
        while (!session.HasExited) await Task.Delay(50);
        Assert.False(host.IsRunning(root));
    }
}
