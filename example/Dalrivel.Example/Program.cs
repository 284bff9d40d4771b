// The example: plays the desktop program's part, through the project's own classes, against the
// stand-in service and verifier (see example/run.sh, which starts the service and sets
// DALRIVEL_SERVICE_ORIGIN). It browses the content API, refreshes the signed release catalog, lays
// out the data set's game in a temporary folder, scans it, downloads and installs the offered
// patch, changes one of its settings and removes it again.
//
//   dotnet Dalrivel.Example.dll <game files folder>
using Dalrivel.Client;
using Dalrivel.Core;

if (args.Length != 1 || Environment.GetEnvironmentVariable("DALRIVEL_SERVICE_ORIGIN") is not { Length: > 0 } origin)
{
    Console.Error.WriteLine("usage: DALRIVEL_SERVICE_ORIGIN=https://127.0.0.1:PORT/ Dalrivel.Example <game files folder>");
    return 2;
}
// Everything the desktop program would keep in its data folder goes to one temporary folder.
var work = Directory.CreateTempSubdirectory("dalrivel-example-").FullName;
try
{
    var log = new AppLog(Path.Combine(work, "logs"));
    var index = new ManagedInstallIndex(Path.Combine(work, "data"));
    var library = new PackageLibrary(Path.Combine(work, "library"), log);
    using var content = DesktopEndpoints.CreateContent();
    Console.WriteLine($"Service: {origin}");

    // 1. The content API's games, as the catalog page lists them.
    var desktop = new DesktopContent(content, Path.Combine(work, "content"));
    Console.WriteLine("\n1. Games of the content API");
    foreach (var summary in (await desktop.Games("en", default)).Value)
    {
        var detail = (await desktop.Game(summary.GameId, "en", default)).Value;
        Console.WriteLine($"   {summary.Title} ({summary.GameId}, {summary.Status}): {summary.Summary}");
        foreach (var patch in detail.Patches) Console.WriteLine($"     patch {patch.PatchId}: {patch.Title}");
    }

    // 2. The signed release catalog, each document checked by the verifier.
    var patches = new ConnectedPatches(DesktopEndpoints.CreateReleaseCatalog(Path.Combine(work, "state"), log), content, log, installIndex: index);
    await patches.Refresh();
    Console.WriteLine($"\n2. Signed release catalog: generation {patches.Snapshot!.Generation}");
    foreach (var offer in patches.Snapshot.Offers) Console.WriteLine($"   offer {offer.ProductId} {offer.ReleaseId} ({offer.Kind}, {offer.Channel})");

    // 3. The game's files laid out as a user's library, then scanned with the catalog's detection data.
    var games = Path.Combine(work, "games");
    var folder = Path.Combine(games, "Lantern Keep");
    Directory.CreateDirectory(folder);
    foreach (var file in Directory.GetFiles(args[0])) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    var original = Files(folder);
    var found = new GameScanner(patches.DetectionCatalogs("en"), log).Scan([games], default);
    Console.WriteLine($"\n3. Scan of {games}: {found.Count} game(s)");
    foreach (var install in found)
        Console.WriteLine($"   {install.Title} ({install.GameId}) in {install.Folder}\n     build {install.BuildId}, edition {install.Edition}: {install.Status}");
    var game = found.Single();

    // 4. The offered patch: downloaded and checked against its signed release, then installed.
    var offered = patches.Offer(game.GameId!) ?? throw new InvalidOperationException("No patch is offered for " + game.GameId);
    var package = (await patches.Download(library, game.GameId!, offered.ProductId, offered.ReleaseId, "en")).Single();
    Console.WriteLine($"\n4. Downloaded {package.Catalog.PatchId} {package.Catalog.ReleaseId} (version {package.Catalog.PackageVersion}, {package.Bytes} bytes)");
    await patches.Install(library, package, game);
    await PatchDownloadCache.InstallationCompleted(library, package.Catalog, log);
    var receipt = FixManager.ReadReceipt(folder)!;
    Console.WriteLine($"   Installed: {receipt.State}, release {receipt.ReleaseId}");
    foreach (var entry in receipt.Files) Console.WriteLine($"     {entry.Path} ({entry.Kind})");

    // 5. The installed patch's settings, read through its receipt; one is changed.
    var settings = FixManager.ForInstalled(receipt, log, index);
    var schema = receipt.InstalledCatalog!.Settings!;
    void PrintSettings(string when)
    {
        Console.WriteLine($"   Settings {when}:");
        var values = settings.ReadSettings(folder).Values;
        foreach (var control in schema.Controls)
            Console.WriteLine($"     {control.Label["en"]} [{control.Binding.Section}] {control.Binding.Key} = {values[control.Id]}");
    }
    Console.WriteLine("\n5. Settings");
    PrintSettings("as installed");
    settings.ApplySettings(settings.ReadSettings(folder), new Dictionary<string, string> { ["fps"] = "60" });
    Console.WriteLine("   Changed fps to 60");
    PrintSettings("after the change");

    // 6. The patch removed again, settings included: the folder holds the game's own files only.
    settings.Remove(folder, preserveSettings: false);
    var left = Files(folder);
    var clean = left.Count == original.Count && left.All(f => original.TryGetValue(f.Key, out var hash) && hash == f.Value);
    Console.WriteLine($"\n6. Removed: receipt {(FixManager.ReadReceipt(folder) is null ? "gone" : "still there")}, " +
        $"folder holds {string.Join(", ", left.Keys.Order())}: {(clean ? "same as before the install" : "DIFFERS from before the install")}");
    return clean ? 0 : 1;
}
catch (UserFacingException error)
{
    Console.Error.WriteLine($"Refused: {error.Key} {string.Join(' ', error.Arguments)}");
    return 1;
}
finally
{
    Directory.Delete(work, true);
}

// Relative path to SHA-256 of each file the user sees (the program's own marker folders left out).
static Dictionary<string, string> Files(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
    .Where(f => !f.StartsWith(".dalrivel", StringComparison.OrdinalIgnoreCase))
    .ToDictionary(f => f, f => GameScanner.Hash(Path.Combine(folder, f)));
