using Dalrivel.Client;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests.Client;

/// <summary>
/// The app's own update jobs through ConnectedAppUpdates against the service stand-ins: app-1 is
/// installed and current, app-2 is offered (generation 1).
/// </summary>
[Collection("service")]
public sealed class AppUpdateTests : IDisposable
{
    private readonly ServiceFixture service;
    private readonly GameFolder folder = new();
    private readonly ReleaseRepository repository;
    private readonly RuntimeSlots slots = new(RuntimeReleases.Temp());
    private readonly PreparedRuntime current;
    private string Downloads => Path.Combine(folder.Root, "downloads");

    public AppUpdateTests(ServiceFixture service)
    {
        this.service = service;
        repository = new(service, folder);
        repository.App(2);
        repository.Publish(1);
        current = RuntimeReleases.Install(slots, "app-1", 1).Result;
        slots.Select(current).Wait();
    }

    public void Dispose() => folder.Dispose();

    private ConnectedAppUpdates Updates(RuntimeSlots? other = null) => new(DesktopEndpoints.CreateReleaseCatalog(Path.Combine(folder.Root, "state"), folder.Log),
        DesktopEndpoints.CreateContent(), other ?? slots, () => Downloads, folder.Log);

    // Nothing records failed releases or a pending operation yet, so the pointer is written as RuntimeSlots stores it.
    private void Point(RuntimePointer pointer) => JsonStore.Write(Path.Combine(slots.Root, "runtime.json"), pointer);

    [Fact]
    public async Task OffersOnlyANewerReleaseThatHasNotFailed()
    {
        Assert.Equal("app-2", (await Updates().Check())!.ReleaseId);
        Assert.Null(await Updates(new(RuntimeReleases.Temp())).Check());
        var pointer = slots.ReadPointer()!;
        Point(pointer with { PendingOperation = Guid.NewGuid().ToString("N") });
        Assert.Null(await Updates().Check());
        Point(pointer with { FailedReleases = ["app-2"] });
        Assert.Null(await Updates().Check());
        // Once app-2 ran, going back to app-1 does not offer it again.
        Point(pointer);
        await slots.Select(await RuntimeReleases.Install(slots, "app-2", 2));
        Assert.Equal(("app-1", 2L), ((await slots.Select(current)).Current, slots.ReadPointer()!.HighestSequence));
        Assert.Null(await Updates().Check());
    }

    [Fact]
    public async Task PreparesTheOfferIntoAVerifiedSlotForTheHandoff()
    {
        // Private transfers are for patches: a release that requires them still updates the app without one.
        repository.Offer(repository.App(2) with { RequiredCapabilities = ["private-patch-transfers-v1"] }, "app/app-2/descriptor.json");
        repository.Publish(2);
        var updates = Updates();
        var offer = (await updates.Check())!;
        var prepared = await updates.Prepare(offer.ReleaseId);
        Assert.Equal(("app-2", 2L), (prepared.ReleaseId, prepared.ReleaseSequence));
        await slots.VerifyInstalled("app-2");
        // The archive is cached where download storage lists it as an app update.
        var sha = offer.Artifacts.Single(a => a.Role == "update").Target.Sha256;
        Assert.True(File.Exists(Path.Combine(Downloads, ".app-updates", sha + ".archive")));
        Assert.Equal(("app", ".app-updates/" + sha), new DownloadStorage(RuntimeReleases.Temp(), folder.Log).List([Downloads]).Select(e => (e.Kind, e.Id)).Single());

        var handoff = new UpdateHandoff(RuntimeReleases.Temp());
        var claimed = handoff.Claim(handoff.Create(slots.ReadPointer()!.Current!, prepared).OperationId);
        Assert.Equal(prepared, claimed.Prepared);
        Assert.Equal(("app-2", "app-1"), ((await slots.Select(claimed.Prepared)).Current, slots.ReadPointer()!.Previous));
    }

    [Fact]
    public async Task RefusesAnArchiveThatDiffersFromItsSignedRelease()
    {
        async Task Refused(string reason, string releaseId)
        {
            Assert.Equal(reason, (await Assert.ThrowsAsync<InvalidDataException>(() => Updates().Prepare(releaseId))).Message);
            Assert.False(Directory.Exists(slots.VersionDirectory(releaseId)));
            Assert.Throws<FileNotFoundException>(() => slots.ReadInstalled(releaseId));
        }
        void Republish(int release, Func<ManifestFile[], ManifestFile[]> files)
        {
            var app = repository.App(release);
            repository.Offer(app with { Files = files([.. app.Files]) }, $"app/app-{release}/descriptor.json");
            repository.Publish(release);
        }

        // Served bytes that differ from the signed target.
        var zip = repository.Read("app/app-2/update.zip");
        zip[^1] ^= 1;
        service.Write("releases/targets/app/app-2/update.zip", zip);
        await Refused("Downloaded artifact differs from its authenticated target", "app-2");
        // A declared file the archive lacks.
        Republish(3, f => [.. f, new("lang/ru.json", 2, Fx.H('a'), "immutable")]);
        await Refused("App archive is incomplete", "app-3");
        // A file of the declared length but other bytes.
        Republish(4, f => [.. f.Select(m => m.Path == "DALRIVEL.exe" ? m with { Sha256 = Fx.H('a') } : m)]);
        await Refused("Installed runtime file was changed", "app-4");
    }
}
