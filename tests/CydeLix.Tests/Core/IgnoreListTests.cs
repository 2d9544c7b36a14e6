/*
 * Tests IgnoreList on its own: how path and program entries match, the difference between skip and
 * protect, and reloading from ignore.json. It also covers checks on folders that hold protected
 * entries, and how the list behaves when its file is damaged or held open with no sharing.
 */
using CydeLix.Core;
using CydeLix.Core.Ignore;

namespace CydeLix.Tests.Core;

public class IgnoreListTests
{
    [Fact]
    public void Entries_match_paths_and_programs_and_survive_a_reload()
    {
        var services = AppServices.CreateForTests();
        var list = (IgnoreList)services.Ignore;
        list.Add(new IgnoreAddRequest { Kind = IgnoreKind.Path, Value = "C:\\Games" });
        list.Add(new IgnoreAddRequest { Kind = IgnoreKind.Path, Value = "C:\\Work\\Keep", Mode = IgnoreMode.Protect });
        list.Add(new IgnoreAddRequest { Kind = IgnoreKind.Program, Value = "obs64" });

        // Path entries match on folder boundaries: C:\Games covers its contents, the
        // three-argument form joins a folder and a name, and C:\GamesOld is not covered.
        Assert.True(list.ShouldSkipPath("C:\\Games\\Steam\\a.txt", false));
        Assert.True(list.ShouldSkipPath("C:\\Games\\", "Steam", true));
        Assert.False(list.ShouldSkipPath("C:\\GamesOld\\a.txt", false));
        // Protect keeps a path from cleaning but not from scanning.
        Assert.False(list.ShouldSkipPath("C:\\Work\\Keep\\b.doc", false));
        Assert.True(list.IsProtectedPath("C:\\Work\\Keep\\b.doc", false));
        Assert.True(list.IsProtectedProgram("obs64"));
        // A program entry matches a full path by its file name without extension, ignoring case.
        Assert.True(list.IsProtectedProgram("D:\\Apps\\OBS64.EXE"));

        // A new instance on the same file sees all three entries, so Add saves to disk; a plain
        // skip entry also counts as protected.
        var reloaded = new IgnoreList(Path.Combine(services.Paths.Root, "ignore.json"));
        Assert.Equal(3, reloaded.Entries.Count);
        Assert.True(reloaded.IsProtectedPath("C:\\Games\\x", true));
    }

    [Fact]
    public void Inside_refusal_names_protected_contents_and_a_damaged_file_is_set_aside()
    {
        var dir = Path.Combine(Path.GetTempPath(), "CydeLixTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var list = new IgnoreList(Path.Combine(dir, "ignore.json"));
        list.Add(new IgnoreAddRequest { Kind = IgnoreKind.Path, Value = "C:\\Users\\me\\Projects\\site" });

        // A folder that holds a protected entry reports Protected, and its parent gets a refusal,
        // while the protected folder itself reports Clear.
        Assert.Equal(IgnoreInside.Protected, list.CheckInside("C:\\Users\\me\\Projects"));
        Assert.NotNull(list.InsideRefusal("C:\\Users\\me"));
        Assert.Equal(IgnoreInside.Clear, list.CheckInside("C:\\Users\\me\\Projects\\site"));

        // A damaged file is set aside, not read as "protect everything".
        var broken = Path.Combine(dir, "broken.json");
        File.WriteAllText(broken, "{ not json");
        // Loading the damaged file leaves an empty list and moves the file away, so broken.json no
        // longer exists.
        Assert.Equal(IgnoreInside.Clear, new IgnoreList(broken).CheckInside("C:\\Anything"));
        Assert.False(File.Exists(broken));

        // A file held by another program protects everything; a change once it reads again keeps its entries.
        var held = Path.Combine(dir, "held.json");
        new IgnoreList(held).Add(new IgnoreAddRequest { Kind = IgnoreKind.Program, Value = "obs64" });
        IgnoreList late;
        // FileShare.None stops the new instance from reading the file, so it protects every path.
        using (File.Open(held, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            late = new IgnoreList(held);
            Assert.True(late.IsProtectedPath("C:\\Anything", false));
        }
        // After the handle is closed and a little over two seconds pass, Add on that same instance
        // keeps the saved obs64 entry alongside steam.
        Thread.Sleep(2100);
        late.Add(new IgnoreAddRequest { Kind = IgnoreKind.Program, Value = "steam" });
        Assert.Equal(2, new IgnoreList(held).Entries.Count);
    }
}
