/*
 * Tests for the data layer: workgroup folders, the file-based item store with its edit locks and
 * save conflicts, project and library backups, moving app data between apps, recent lists, and
 * limits on reading archives and XML. TestData gives the tests one shared temp app folder. Its
 * Reset puts the library location, the signed-in user and the lock timeout back to their shipped
 * values. DataTests calls Reset from its constructor, which xUnit runs before each test. Tests
 * that swap a static setting, such as the conflict resolver, put the old value back in finally.
 * Item kinds and folder names carry random suffixes so tests do not see each other's items.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using MeldeTix.UI.Core;

namespace MeldeTix.Tests;

/// <summary>One app folder in the temp folder for these tests.</summary>
public static class TestData
{
    /// <summary>
    /// Created once per process; every test that uses TestData writes under it.
    /// </summary>
    public static string Root { get; } = Directory.CreateTempSubdirectory("meldetix-data-").FullName;

    /// <summary>
    /// The first 8 hex characters of a new GUID name each folder, which keeps folders apart within
    /// a run.
    /// </summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>This folder (other tests may have moved it), this computer's libraries,
    /// nobody signed in, and the store rules as shipped.</summary>
    public static void Reset()
    {
        // Each step undoes a static setting that tests change, so the order in which tests run
        // does not matter.
        AppPaths.SharedFolderForTests = Root;
        LibraryLocation.Settings.BackupPath = Path.Combine(Root, "Backups");
        LibraryLocation.SwitchTo(null);
        UserIdentity.Provider = null;
        ItemStore.LockTimeout = TimeSpan.FromMinutes(3);
    }
}

// C8, C9, C10, C11, C12, C13: workgroups, backups, moving app data, recent lists, shared items, safe reading.
public class DataTests
{
    private sealed record Note(string Id, string Text);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a reset TestData.
    /// </summary>
    public DataTests() => TestData.Reset();

    private static string NewKind() => "Notes-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Notes are stored as JSON; the last two selectors both map a note to its Text.
    /// </summary>
    private static ItemStore<Note, string> Store(string kind) => new(kind, ".note", n => n.Id,
        n => JsonSerializer.Serialize(n), t => JsonSerializer.Deserialize<Note>(t), n => n.Text, n => n.Text);

    /// <summary>
    /// Switches the user the stores see; the second element of the tuple is left null.
    /// </summary>
    private static void As(string user) => UserIdentity.Provider = () => (user, null);

    [Fact]
    public void A_workgroup_is_created_joined_switched_to_and_forgotten()
    {
        // The company is created in this computer's library before any workgroup exists.
        var company = CompanyService.Create("Travels");
        var share = TestData.NewFolder();
        File.WriteAllText(Path.Combine(share, "notes.txt"), "not empty");

        // The share already holds a file, so the workgroup goes into a subfolder, which
        // ResolveWorkgroupFolder returns; WorkgroupParts.Companies carries the existing company
        // into the workgroup.
        LibraryLocation.CreateWorkgroup(share, "Crew", WorkgroupParts.Companies, AppPaths.LocalWorkgroupFolder);
        var crew = Path.Combine(share, "MeldeTix Workgroup");
        Assert.Equal(crew, LibraryLocation.ResolveWorkgroupFolder(share));
        Assert.Equal("Crew", LibraryLocation.Workgroup?.Name);
        Assert.Contains(CompanyService.Profiles, p => p.Id == company.Id);
        // A second workgroup at the same share is refused.
        Assert.Throws<InvalidOperationException>(() => LibraryLocation.CreateWorkgroup(share, "Again", WorkgroupParts.None, crew));

        var other = TestData.NewFolder();
        // A workgroup made with no parts leaves the company behind; after Forget the app is back
        // on this computer, and JoinWorkgroup can rejoin it.
        LibraryLocation.CreateWorkgroup(other, "Other", WorkgroupParts.None, crew);
        Assert.DoesNotContain(CompanyService.Profiles, p => p.Id == company.Id);
        LibraryLocation.Forget(other);
        Assert.False(LibraryLocation.IsWorkgroup);
        Assert.Equal("Other", LibraryLocation.JoinWorkgroup(other, WorkgroupParts.None, AppPaths.LocalWorkgroupFolder).Name);

        // Workgroups lists this computer first, then the known workgroups in order; forgetting the
        // active one falls back to this computer.
        LibraryLocation.SwitchTo(crew);
        Assert.Equal(["This computer", "Crew", "Other"], LibraryLocation.Workgroups.Select(w => w.Name));
        Assert.Equal("Crew", LibraryLocation.Workgroups.Single(w => w.IsActive).Name);
        LibraryLocation.Forget(crew);
        Assert.Equal(["This computer", "Other"], LibraryLocation.Workgroups.Select(w => w.Name));
        Assert.True(LibraryLocation.Workgroups[0].IsActive);
    }

    [Fact]
    public async Task A_rescan_picks_up_what_others_added_and_removed_and_skips_the_stores_own_files()
    {
        var store = Store(NewKind());
        await store.InitializeAsync();
        var changes = 0;
        store.Changed += (_, _) => changes++;
        // Files are written straight into the folder, as if another user had changed them.
        Directory.CreateDirectory(store.Folder);
        var added = Path.Combine(store.Folder, "a.note");
        File.WriteAllText(added, JsonSerializer.Serialize(new Note("a", "one")));
        // The dot-prefixed file counts as the store's own and the unparsable one is skipped, so
        // only a.note is loaded.
        File.WriteAllText(Path.Combine(store.Folder, ".b.note"), JsonSerializer.Serialize(new Note("b", "own")));
        File.WriteAllText(Path.Combine(store.Folder, "c.note"), "not an item");

        await store.RescanAsync();
        Assert.Equal((1, 1), (store.Count, changes));
        // A rescan that finds nothing new raises no Changed event, and the later deletion raises
        // one more.
        await store.RescanAsync();
        Assert.Equal(1, changes);
        File.Delete(added);
        await store.RescanAsync();
        Assert.Equal((0, 2), (store.Count, changes));
    }

    [Fact]
    public void An_edit_lock_names_whoever_else_is_editing_until_they_stop_or_it_goes_stale()
    {
        var kind = NewKind();
        // Two stores of the same kind act as two users working on one folder.
        var (alice, bob) = (Store(kind), Store(kind));

        As("Alice");
        // Null means nobody else holds the lock; the second user is told who does.
        Assert.Null(alice.TryBeginEdit("n"));
        As("Bob");
        Assert.Equal("Alice", bob.TryBeginEdit("n")?.User);
        alice.EndEdit("n");
        bob.EndEdit("n");
        Assert.Null(bob.TryBeginEdit("n"));
        // With a zero timeout every lock is already stale, so a third user gets in even though the
        // second user's edit was never ended.
        ItemStore.LockTimeout = TimeSpan.Zero;
        As("Carol");
        Assert.Null(Store(kind).TryBeginEdit("n"));
    }

    [Theory]
    [InlineData(ItemConflictChoice.KeepMine, "mine")]
    [InlineData(ItemConflictChoice.Cancel, "theirs, later")]
    public async Task Saving_over_a_later_save_asks_and_keeps_what_was_chosen(ItemConflictChoice choice, string kept)
    {
        var kind = NewKind();
        var (mine, theirs) = (Store(kind), Store(kind));
        As("Alice");
        // The first user saves, then the second saves over it, so the first store's copy is older
        // than the file.
        await mine.SaveManyAsync([new Note("n", "first")]);
        As("Bob");
        await theirs.InitializeAsync();
        await theirs.SaveManyAsync([new Note("n", "theirs, later")]);

        ItemConflict? asked = null;
        var resolver = ItemStore.ConflictResolver;
        // The resolver is static, so the test swaps in one that records the conflict and answers
        // with the theory's choice, and restores the old one in finally.
        ItemStore.ConflictResolver = c => { asked = c; return Task.FromResult(choice); };
        try
        {
            As("Alice");
            await mine.SaveManyAsync([new Note("n", "mine")]);
            // The conflict names the later saver and the item; KeepMine writes "mine", while
            // Cancel keeps the other user's save on disk and in the first store.
            Assert.Equal(("Bob", "n"), (asked?.SavedBy, asked?.Id));
            Assert.Equal(kept, (await Store(kind).LoadAllAsync()).Single().Text);
            Assert.Equal(kept, (await mine.LoadAllAsync()).Single().Text);

            asked = null;
            // Once the conflict is settled the store is current, so the next save does not ask
            // again.
            await mine.SaveManyAsync([new Note("n", "again")]);
            Assert.Null(asked);
        }
        finally
        {
            ItemStore.ConflictResolver = resolver;
        }
    }

    [Fact]
    public void Project_backups_keep_the_last_saves_one_a_day_for_a_week_and_those_made_for_a_reason()
    {
        var name = "Show " + Guid.NewGuid().ToString("N")[..6];
        var project = Path.Combine(TestData.NewFolder(), name + ".fpproj");
        // The path comes from the service, so the backup's name and folder follow its own rules;
        // Make writes further backups in the same name pattern with past timestamps.
        var newest = BackupService.NewProjectBackupPath(project);
        File.WriteAllText(newest, "p");
        var now = DateTime.Now;
        string Make(DateTime at, string? reason = null)
        {
            var path = Path.Combine(Path.GetDirectoryName(newest)!, $"{name}-Backup-{at:yyyyMMddHHmmss}{(reason is null ? "" : "-" + reason)}.fpproj");
            File.WriteAllText(path, "p");
            return path;
        }
        // Five saves from one to five seconds ago; with newest, pruning keeps the newest four of
        // them (Take(4)), so five recent saves stay in all.
        var recent = Enumerable.Range(1, 5).Select(i => Make(now.AddSeconds(-i))).ToList();
        // Of the two saves a day ago, the later one stays as that day's backup and the other is
        // pruned; the ten-day save is older than a week and pruned, while the 30-day save with a
        // reason stays.
        var yesterday = Make(now.AddDays(-1));
        Make(now.AddDays(-1).AddSeconds(-5));
        Make(now.AddDays(-10));
        var reasoned = Make(now.AddDays(-30), "before-import");
        // A project of the same name in another folder: its saves do not count against this one's.
        var otherProject = Make(now.AddSeconds(-30));
        // The .source file names a project in another folder, so this backup belongs to that
        // project and is not pruned with this one.
        File.WriteAllText(otherProject + ".source", Path.Combine(TestData.NewFolder(), name + ".fpproj"));

        BackupService.PruneProjects(project);

        var left = BackupService.List().Where(b => b.Name == name).Select(b => b.FilePath).Order();
        Assert.Equal(new[] { newest, yesterday, reasoned, otherProject }.Concat(recent.Take(4)).Order(), left);
        // The newest backup records the project path as its source.
        Assert.Equal(project, BackupService.List().First(b => b.FilePath == newest).SourcePath);
        // The reason is read back from the file name, with the hyphen turned into a space.
        Assert.Equal("before import", BackupService.List().First(b => b.FilePath == reasoned).Reason);
    }

    [Fact]
    public async Task A_library_restore_puts_the_snapshot_back_after_keeping_what_was_there()
    {
        var folder = LibraryLocation.StoreFolder(NewKind());
        // The .locks folder holds one of the store's own files, which the restore must leave in
        // place.
        Directory.CreateDirectory(Path.Combine(folder, ".locks"));
        var (item, added, own) = (Path.Combine(folder, "a.note"), Path.Combine(folder, "b.note"), Path.Combine(folder, ".locks", "a.lock"));
        File.WriteAllText(item, "v1");
        File.WriteAllText(own, "lock");
        // The snapshot holds "v1" and the lock file; afterwards the item is changed and a new item
        // is added.
        var zip = BackupService.BackupLibrariesNow("test");
        File.WriteAllText(item, "v2 changed");
        File.WriteAllText(added, "new");
        var backup = BackupService.List().Single(b => b.FilePath == zip);

        await BackupService.RestoreLibrariesAsync(backup);

        // After the restore the item is back to "v1", the added item is gone and the lock file
        // remains; a "before restoring" libraries backup keeps the state that was replaced.
        Assert.Equal(("v1", false, true), (File.ReadAllText(item), File.Exists(added), File.Exists(own)));
        Assert.Contains(BackupService.List(), b => b.Kind == BackupKind.Libraries && b.Reason == "before restoring");
        // Restoring a project backup as libraries is refused, and a backup made by someone else
        // cannot be deleted.
        await Assert.ThrowsAsync<ArgumentException>(() => BackupService.RestoreLibrariesAsync(backup with { Kind = BackupKind.Project }));
        Assert.Throws<InvalidOperationException>(() => BackupService.Delete(backup with { By = "someone else" }));
    }

    [Fact]
    public async Task The_daily_library_backup_is_taken_once_a_day_and_old_ones_are_pruned()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(LibraryLocation.StoreFolder(NewKind())).FullName, "a.note"), "x");
        // An empty zip dated eight days ago sits in the libraries backup folder.
        var folder = Directory.CreateDirectory(Path.Combine(BackupService.UserFolder, "Libraries")).FullName;
        var old = Path.Combine(folder, $"This computer-Backup-{DateTime.Now.AddDays(-8):yyyyMMddHHmmss}.zip");
        ZipFile.Open(old, ZipArchiveMode.Create).Dispose();

        // The first run of the day takes a backup and returns true, the second returns false, and
        // pruning has removed the eight-day-old zip.
        Assert.True(await BackupService.RunDailyLibraryBackupAsync());
        Assert.False(await BackupService.RunDailyLibraryBackupAsync());
        Assert.False(File.Exists(old));
    }

    [Fact]
    public void Moving_app_data_copies_what_the_new_app_lacks_and_leaves_its_onboarding_to_it()
    {
        var (from, to) = ("Old " + Guid.NewGuid().ToString("N")[..6], "New " + Guid.NewGuid().ToString("N")[..6]);
        // Both folders come from AppFolderOf, and the random names keep them apart from other app
        // folders.
        var (source, target) = (AppDataTransfer.AppFolderOf(from), AppDataTransfer.AppFolderOf(to));
        Directory.CreateDirectory(Path.Combine(source, "RecentActivity"));
        Directory.CreateDirectory(target);
        var data = new AppData();
        // The source preferences carry one onboarding key and one theme key.
        data.Preferences.State["onboarding.done.units"] = JsonSerializer.SerializeToElement(true);
        data.Preferences.State["theme"] = JsonSerializer.SerializeToElement("Dark");
        File.WriteAllText(Path.Combine(source, "user_preferences.fpdata"), JsonSerializer.Serialize(data));
        File.WriteAllText(Path.Combine(source, "instance.lock"), "");
        File.WriteAllText(Path.Combine(source, "RecentActivity", "projects.json"), "[]");
        File.WriteAllText(Path.Combine(source, "layout.json"), "theirs");
        File.WriteAllText(Path.Combine(target, "layout.json"), "mine");

        // The copy keeps the target's own layout.json, skips instance.lock and leaves the
        // onboarding key out of the copied preferences, so only "theme" arrives; copying an app
        // onto itself does nothing.
        Assert.Equal(new AppDataTransferResult(2, 1, 0), AppDataTransfer.Copy(from, to));
        Assert.Equal(("mine", false), (File.ReadAllText(Path.Combine(target, "layout.json")), File.Exists(Path.Combine(target, "instance.lock"))));
        var copied = JsonSerializer.Deserialize<AppData>(File.ReadAllText(Path.Combine(target, "user_preferences.fpdata")))!;
        Assert.Equal(["theme"], copied.Preferences.State.Keys);
        Assert.Equal(AppDataTransferResult.Nothing, AppDataTransfer.Copy(from, from));
    }

    private sealed record Recent(string Path, string Title);

    [Fact]
    public void A_recent_list_moves_repeats_to_the_top_keeps_its_cap_and_comes_back_after_a_restart()
    {
        var file = Path.Combine(TestData.NewFolder(), "recent.json");
        // Two items are equal when their Path matches; the list holds at most 3.
        var list = new RecentList<Recent>(file, (a, b) => a.Path == b.Path, 3);
        // Traced: a, b, c give c b a; the repeated a moves to the top as a c b; d gives d a c, and
        // b drops off at the cap. Replace then swaps c for its renamed version in place.
        foreach (var path in new[] { "a", "b", "c", "a", "d" }) list.Add(new Recent(path, path.ToUpperInvariant()));
        list.Replace(new Recent("c", ""), new Recent("c", "Renamed"));

        Assert.Equal(["d", "a", "Renamed"], list.Items.Select(r => r.Path == "c" ? r.Title : r.Path));
        // A new list over the same file with a cap of 2 loads only the first two, and a file that
        // is not JSON loads as empty.
        Assert.Equal(["d", "a"], new RecentList<Recent>(file, (a, b) => a.Path == b.Path, 2).Items.Select(r => r.Path));
        File.WriteAllText(file, "{ not json");
        Assert.Empty(new RecentList<Recent>(file, (a, b) => a.Path == b.Path, 3).Items);
    }

    [Theory]
    [InlineData("Libraries/a.note", true)]
    [InlineData("../outside.txt", false)]
    [InlineData("a/../../outside.txt", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("", false)]
    public void An_archive_entry_must_land_inside_its_destination(string entry, bool inside)
    {
        var root = TestData.NewFolder();
        // The case passes only if ResolveEntryPath returns a path under root; the test expects
        // that for a plain relative entry and not for parent steps, an absolute path or an empty
        // name.
        Assert.Equal(inside, SafeArchive.ResolveEntryPath(root, entry) is { } path && path.StartsWith(root));
    }

    [Fact]
    public void An_archive_over_its_limits_is_refused_and_leaves_no_partial_file()
    {
        var zip = Path.Combine(TestData.NewFolder(), "a.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // One entry of 2 MiB of zeros, plus a second, empty entry.
            using (var bomb = archive.CreateEntry("zeros.bin").Open()) bomb.Write(new byte[2 * 1024 * 1024]);
            archive.CreateEntry("b.txt");
        }
        var target = Path.Combine(TestData.NewFolder(), "zeros.bin");

        // The default limits refuse the archive on opening; the backup limits accept it unless
        // entries are capped at one.
        Assert.Throws<InvalidDataException>(() => SafeArchive.OpenRead(zip).Dispose());
        Assert.Throws<InvalidDataException>(() => SafeArchive.OpenRead(zip, ArchiveLimits.Backup with { MaxEntries = 1 }).Dispose());
        using var read = SafeArchive.OpenRead(zip, ArchiveLimits.Backup);
        // Extraction with a 1 KiB entry cap throws and leaves no file at the target.
        Assert.Throws<InvalidDataException>(() => SafeArchive.ExtractToFile(read.GetEntry("zeros.bin")!, target, ArchiveLimits.Backup with { MaxEntryBytes = 1024 }));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void Xml_with_a_dtd_is_refused_unless_skipped_and_its_entities_never_expand()
    {
        // Each &x; is ten characters and &y; repeats it ten times, so expanding &y; would give 100
        // characters.
        const string bomb = "<!DOCTYPE a [<!ENTITY x 'xxxxxxxxxx'><!ENTITY y '&x;&x;&x;&x;&x;&x;&x;&x;&x;&x;'>]><a>&y;</a>";

        Assert.Equal("1", SafeXml.Parse("<a>1</a>").Root!.Value);
        // A DTD is refused by default, and even with ignoreDtd the &y; reference still fails; a
        // document with only an external DTD reference parses when the DTD is skipped.
        Assert.Throws<XmlException>(() => SafeXml.Parse(bomb));
        Assert.Throws<XmlException>(() => SafeXml.Parse(bomb, ignoreDtd: true));
        Assert.Equal("1", SafeXml.Parse("<!DOCTYPE a SYSTEM 'http://example.invalid/a.dtd'><a>1</a>", ignoreDtd: true).Root!.Value);
    }
}
