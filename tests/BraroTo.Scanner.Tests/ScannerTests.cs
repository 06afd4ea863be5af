/*
 * Runs the built scanner as a child process, mostly through the Scanner helper, and checks the
 * JSON lines it answers on standard output. The tests cover the ready line and icon folder at
 * start, the exit codes for wrong arguments, a refused archive, a dead parent process and invalid
 * input, and the name and icon requests on screens drawn with Screen. Each test starts its own
 * scanner, which gets a fresh temporary cache folder unless the test passes one, so the tests
 * share only the built program and its data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Xunit;

public class ScannerTests
{
    private static readonly string Data = Path.Combine(Path.GetDirectoryName(Scanner.Program)!, "data");

    /// <summary>
    /// The item's id comes from items.json; an unknown name throws, and Icons throws unless the
    /// cache holds exactly one icons-* folder.
    /// </summary>
    private static string Icon(Scanner scanner, string name) => Path.Combine(scanner.Icons, Scanner.Ids[name] + ".png");

    /// <summary>
    /// The whole answer is the message of the found check, so a failure shows what the scanner
    /// said.
    /// </summary>
    private static void AssertFound(JsonElement answer, string name, string source)
    {
        Assert.True(answer.GetProperty("found").GetBoolean(), answer.ToString());
        Assert.Equal(Scanner.Ids[name], answer.GetProperty("itemId").GetString());
        Assert.Equal(source, answer.GetProperty("source").GetString());
    }

    /// <summary>
    /// At start the ready answer reports 0 icons, yet the cache already holds a .complete file and
    /// one PNG per id, compared as sorted names; a normal end of input gives exit code 0.
    /// </summary>
    [Fact]
    public void Start_answers_ready_and_unpacks_the_icons_once()
    {
        string cache, icons;
        using (var scanner = new Scanner())
        {
            Assert.True(scanner.Ready.GetProperty("ok").GetBoolean());
            Assert.Equal("RatEye", scanner.Ready.GetProperty("engine").GetString());
            Assert.Equal(0, scanner.Ready.GetProperty("icons").GetInt32());
            (cache, icons) = (scanner.Cache, scanner.Icons);
            Assert.True(File.Exists(Path.Combine(icons, ".complete")));
            Assert.Equal(Scanner.Ids.Values.Order(), Directory.GetFiles(icons, "*.png").Select(Path.GetFileNameWithoutExtension).Order());
            Assert.Equal(0, scanner.Exit());
        }
        // The next start takes the unpacked icons as they are.
        File.Delete(Directory.GetFiles(icons, "*.png")[0]);
        // One PNG short of the ids shows the second start did not unpack the archive over the
        // folder again.
        using var again = new Scanner(cache);
        Assert.True(again.Ready.GetProperty("ok").GetBoolean());
        Assert.Equal(Scanner.Ids.Count - 1, Directory.GetFiles(again.Icons, "*.png").Length);
    }

    [Fact]
    public void Start_refuses_an_icon_archive_with_an_unchecked_name()
    {
        // A copy of the program whose icons.zip holds a file outside <24 hex digits>.png.
        var program = Directory.CreateTempSubdirectory("scanner-program-").FullName;
        var built = Path.GetDirectoryName(Scanner.Program)!;
        foreach (var file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        // Only top-level files are copied; runtimes and the other data entries are links into the
        // built program.
        File.CreateSymbolicLink(Path.Combine(program, "runtimes"), Path.Combine(built, "runtimes"));
        var data = Directory.CreateDirectory(Path.Combine(program, "data")).FullName;
        foreach (var entry in Directory.GetFileSystemEntries(Data).Where(entry => Path.GetFileName(entry) != "icons.zip"))
            File.CreateSymbolicLink(Path.Combine(data, Path.GetFileName(entry)), entry);
        // The single empty entry's name starts with ../, so it would land outside the folder it is
        // unpacked into.
        using (var archive = ZipFile.Open(Path.Combine(data, "icons.zip"), ZipArchiveMode.Create))
            archive.CreateEntry("../" + Scanner.Ids.Values.First() + ".png");

        var cache = Directory.CreateTempSubdirectory("scanner-").FullName;
        using var scanner = Process.Start(new ProcessStartInfo(Path.Combine(program, "BraroTo.Scanner"), [$"{Environment.ProcessId}", cache])
        {
            RedirectStandardOutput = true
        })!;
        Assert.Contains("Invalid icon archive", scanner.StandardOutput.ReadLine());
        Assert.True(scanner.WaitForExit(30000));
        Assert.Equal(1, scanner.ExitCode);
        // The refused archive leaves no .complete file anywhere under the cache.
        Assert.Empty(Directory.GetFiles(cache, ".complete", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Scanner reads no ready line when given arguments; a lone process id, and a first argument
    /// that is not a number, both give exit code 2.
    /// </summary>
    [Fact]
    public void Wrong_arguments_exit_with_2()
    {
        using var noCache = new Scanner(null, $"{Environment.ProcessId}");
        Assert.Equal(2, noCache.Exit());
        using var noProcessId = new Scanner(null, "app", "cache");
        Assert.Equal(2, noProcessId.Exit());
    }

    [Fact]
    public void Parent_exit_ends_the_scanner()
    {
        // The test reads the ready line itself, then the scanner must exit within 10 s of the
        // sleep process it watches being killed.
        using var parent = Process.Start("sleep", "60");
        using var scanner = new Scanner(null, $"{parent.Id}", Directory.CreateTempSubdirectory("scanner-").FullName);
        Assert.True(scanner.Read().GetProperty("ok").GetBoolean());
        parent.Kill();
        Assert.True(scanner.Exited(10000));
    }

    // An inspection window: the marker at (40, 50), the item's name in light text to its right.
    private static Screen Inspection()
    {
        var window = new Screen(800, 200);
        window.Marker(Path.Combine(Data, "inspection-marker.png"), 40, 50);
        window.Write("Factory emergency exit key", 100, 51, 14);
        return window;
    }

    [Fact]
    public void Name_request_reads_the_title_beside_the_marker()
    {
        using var scanner = new Scanner();
        using var window = Inspection();
        // The pointer (64, 74) is 24 px right of and below the marker's corner.
        AssertFound(scanner.Send("name", window, 64, 74), "Factory emergency exit key", "inspection_title");
    }

    [Fact]
    public void Name_request_far_from_the_marker_answers_marker_not_found()
    {
        using var scanner = new Scanner();
        using var window = Inspection();
        // At (400, 150) the pointer is 360 px right of and 100 px below the marker's corner.
        var answer = scanner.Send("probe", window, 400, 150);
        Assert.False(answer.GetProperty("found").GetBoolean());
        Assert.Equal("marker_not_found", answer.GetProperty("reason").GetString());
    }

    [Fact]
    public void Warm_loads_every_reference_icon_unless_the_scale_is_out_of_range()
    {
        using var scanner = new Scanner();
        // Scale 20 loads no icons; scale 1 loads as many as provenance.json counts.
        Assert.Equal(0, scanner.Send(new { kind = "warm", scale = 20 }).GetProperty("icons").GetInt32());
        using var provenance = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Data, "provenance.json")));
        Assert.Equal(provenance.RootElement.GetProperty("icons").GetProperty("count").GetInt32(),
            scanner.Send(new { kind = "warm", scale = 1 }).GetProperty("icons").GetInt32());
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(1.5f)]
    public void Icon_request_identifies_the_hovered_item_by_image(float scale)
    {
        // Width and height are the footprint as drawn after turning, so the 2x1 kit comes from a
        // 1x2 icon.
        using var scanner = new Scanner();
        foreach (var (name, rotated, width, height) in new[] { ("5L propane tank", false, 2, 2), ("Salewa first aid kit", true, 2, 1) })
        {
            using var screen = new Screen(540, 340, scale);
            screen.Grid(5, 3);
            screen.Item(Icon(scanner, "Army bandage"), 0, 0);
            screen.Item(Icon(scanner, name), 1, 1, hovered: true, rotated);
            // At scale 1.5, Cell(2) = 20 + 189 = 209, so the pointer (199, 199) lies inside cell
            // (1, 1).
            var answer = scanner.Send("icon", screen, screen.Cell(2) - 10, screen.Cell(2) - 10);
            Assert.Equal("image", answer.GetProperty("evidence").GetString());
            AssertFound(answer, name, "inventory_full_footprint");
            Assert.Equal(rotated, answer.GetProperty("rotated").GetBoolean());
            int[] item = [screen.Cell(1), screen.Cell(1), screen.Cell(1 + width), screen.Cell(1 + height)];
            // Edges, left, top, right, bottom, may miss by 2 px; at scale 1.5 Cell(1) = 20 +
            // Math.Round(94.5) = 114, halves rounding to even.
            Assert.All(answer.GetProperty("target").EnumerateArray().Zip(item), edge => Assert.InRange(edge.First.GetInt32() - edge.Second, -2, 2));
        }
    }

    [Fact]
    public void Icon_request_on_an_empty_cell_answers_item_not_located()
    {
        using var scanner = new Scanner();
        using var screen = new Screen(300, 160);
        screen.Grid(4, 2);
        screen.Item(Icon(scanner, "Army bandage"), 0, 0);
        // At scale 1 the pointer is (176, 113), 30 px into the empty cell (2, 1).
        var answer = scanner.Send("icon", screen, screen.Cell(2) + 30, screen.Cell(1) + 30);
        Assert.False(answer.GetProperty("found").GetBoolean());
        Assert.Equal("item_not_located", answer.GetProperty("reason").GetString());
    }

    [Fact]
    public void Icon_request_identifies_items_by_name()
    {
        using var scanner = new Scanner();
        using var screen = new Screen(600, 240);
        screen.Grid(8, 3);
        screen.Item(Icon(scanner, "Salewa first aid kit"), 0, 0);
        screen.Label("Salewa", 0, 0);
        screen.Item(Icon(scanner, "Factory map"), 1, 0, rotated: true);
        screen.Label("Factory", 1, 0);
        screen.Item(Icon(scanner, "5L propane tank"), 2, 0);
        screen.Label("Bandage", 2, 0);
        // A 1x1 orange ellipse that matches no reference icon, hovered and labelled like the map.
        screen.Item(null, 5, 0, hovered: true);
        screen.Label("Factory", 5, 0);
        screen.Item(Icon(scanner, "Army bandage"), 7, 2);
        screen.Tooltip("Army bandage", screen.Cell(7) - 200, screen.Cell(2) + 40);

        // The pointer sits at the tooltip box's right end, Cell(7) - 200 + 230, 4 px below it,
        // over the bandage in cell (7, 2).
        AssertFound(scanner.Send("icon", screen, screen.Cell(7) + 30, screen.Cell(2) + 40), "Army bandage", "tooltip_name");
        // The unturned kit covers cells (0, 0) and (0, 1), so the row line at Cell(1) lies inside
        // it.
        AssertFound(scanner.Send("icon", screen, screen.Cell(0) + 30, screen.Cell(1)), "Salewa first aid kit", "inventory_label");
        // By the edge of the hovered slot the label is read across the whole highlighted cell, whose size picks the key.
        AssertFound(scanner.Send("icon", screen, screen.Cell(5) + 3, screen.Cell(0) + 30), "Factory emergency exit key", "inventory_label_geometry");
        // Unless rotated icons are scanned, only the label's candidates, turned, are matched against the rotated map.
        AssertFound(scanner.Send("icon", screen, screen.Cell(1) + 30, screen.Cell(1), rotate: false), "Factory map", "inventory_label_image");
        // Two bandages share the label; the image shows the propane tank.
        var conflict = scanner.Send("icon", screen, screen.Cell(3), screen.Cell(1));
        Assert.False(conflict.GetProperty("found").GetBoolean());
        Assert.Equal("name_image_conflict", conflict.GetProperty("source").GetString());
    }

    [Fact]
    public void Unknown_kind_answers_an_error_and_invalid_dimensions_end_the_scanner()
    {
        using var scanner = new Scanner();
        // An unknown kind with a full 256 = 8 * 8 * 4 byte payload is refused, yet the scanner
        // still answers the next request.
        var unknown = scanner.Send(new { kind = "scan", width = 8, height = 8, scale = 1, length = 256 }, new byte[256]);
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Contains("Unknown request", unknown.GetProperty("error").GetString());
        Assert.True(scanner.Send(new { kind = "warm", scale = 0 }).GetProperty("ok").GetBoolean());
        // This header announces 128 = 4 * 8 * 4 bytes but no pixels follow; after the refusal,
        // closing the input gives exit code 1.
        var invalid = scanner.Send(new { kind = "icon", width = 4, height = 8, scale = 1, length = 128 });
        Assert.False(invalid.GetProperty("ok").GetBoolean());
        Assert.Equal(1, scanner.Exit());
    }
}
