using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

// The built scanner, started as the app starts it: with the test's process id and a fresh cache folder.
internal sealed class Scanner : IDisposable
{
    /// <summary>
    /// The scanner's path comes from the "Scanner" assembly metadata; Single throws if that entry
    /// is missing or repeated.
    /// </summary>
    public static readonly string Program = typeof(Scanner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "Scanner").Value!;

    /// <summary>
    /// Maps item names to ids from the scanner's own items.json; a repeated name makes ToDictionary
    /// throw when the class is first used.
    /// </summary>
    public static readonly Dictionary<string, string> Ids = JsonDocument
        .Parse(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Program)!, "data", "items.json"))).RootElement
        .EnumerateArray().ToDictionary(item => item.GetProperty("name").GetString()!, item => item.GetProperty("id").GetString()!);

    private readonly Process process;

    public Scanner(string? cache = null, params string[] arguments)
    {
        Cache = cache ?? Directory.CreateTempSubdirectory("scanner-").FullName;
        // Explicit arguments replace the process id and cache folder, and no ready line is read
        // for them.
        process = Process.Start(new ProcessStartInfo(Program, arguments.Length > 0 ? arguments : [$"{Environment.ProcessId}", Cache])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        if (arguments.Length == 0)
            Ready = Read();
    }

    public string Cache { get; }
    public JsonElement Ready { get; }
    public string Icons => Directory.GetDirectories(Cache, "icons-*").Single();

    public JsonElement Send(object header, byte[]? pixels = null)
    {
        var input = process.StandardInput.BaseStream;
        input.Write(JsonSerializer.SerializeToUtf8Bytes(header));
        input.WriteByte((byte)'\n');
        // A null array converts to an empty span, so a header without pixels sends no bytes after
        // the newline.
        input.Write(pixels);
        input.Flush();
        // One JSON header line, then the raw pixels, and one JSON line back.
        return Read();
    }

    public JsonElement Send(string kind, Screen screen, int x, int y, bool rotate = true) => Send(new
    {
        kind, screen.Width, screen.Height, CursorX = x, CursorY = y, screen.Scale, Length = screen.Width * screen.Height * 4, rotate
    }, screen.Pixels());

    /// <summary>
    /// End of output parses as JSON null.
    /// </summary>
    public JsonElement Read() => JsonDocument.Parse(process.StandardOutput.ReadLine() ?? "null").RootElement;

    // Ends the input and waits for the scanner's exit code.
    public int Exit()
    {
        process.StandardInput.Close();
        process.WaitForExit(30000);
        return process.ExitCode;
    }

    public bool Exited(int milliseconds) => process.WaitForExit(milliseconds);

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
    }
}

// A game screen: a dark background, an inventory grid of 63 * scale px cells from Origin, items drawn from
// their reference icons, text in light colours.
internal sealed class Screen : IDisposable
{
    public const int Origin = 20;
    private static readonly Color Background = Color.FromArgb(22, 24, 26);
    private static readonly Color Text = Color.FromArgb(215, 215, 215);
    private readonly Bitmap bitmap;
    private readonly Graphics graphics;

    public Screen(int width, int height, float scale = 1)
    {
        (Width, Height, Scale) = (width, height, scale);
        bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Background);
    }

    public int Width { get; }
    public int Height { get; }
    public float Scale { get; }

    // Where the grid line before a cell lies.
    public int Cell(int index) => Origin + (int)Math.Round(index * 63 * Scale);

    public void Grid(int columns, int rows)
    {
        using var line = new SolidBrush(Color.FromArgb(80, 95, 105));
        for (var column = 0; column <= columns; column++)
            graphics.FillRectangle(line, Cell(column), Cell(0), 1, Cell(rows) - Cell(0) + 1);
        for (var row = 0; row <= rows; row++)
            graphics.FillRectangle(line, Cell(0), Cell(row), Cell(columns) - Cell(0) + 1, 1);
    }

    // An item on its cells, over a light-gray highlight when hovered; the icon turned a quarter clockwise when
    // rotated. Without an icon, a 1x1 item whose picture is no reference icon's.
    public void Item(string? icon, int column, int row, bool hovered = false, bool rotated = false)
    {
        using var image = icon is null ? new Bitmap(64, 64) : new Bitmap(icon);
        if (icon is null)
            using (var picture = Graphics.FromImage(image))
                picture.FillEllipse(Brushes.Orange, 8, 24, 48, 34);
        if (rotated)
            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
        // Cells are counted as width / 63, so a 64 px icon spans one cell.
        var area = Rectangle.FromLTRB(Cell(column), Cell(row), Cell(column + image.Width / 63), Cell(row + image.Height / 63));
        using (var fill = new SolidBrush(hovered ? Color.FromArgb(96, 96, 96) : Background))
            graphics.FillRectangle(fill, area.X + 1, area.Y + 1, area.Width - 1, area.Height - 1);
        graphics.DrawImage(image, area.X, area.Y, area.Width + 1, area.Height + 1);
    }

    public void Write(string text, float x, float y, float size = 11)
    {
        using var font = new Font("DejaVu Sans", size * Scale, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Text);
        graphics.DrawString(text, font, brush, x, y);
    }

    // A short-name label at the top of the item whose top-left cell this is.
    public void Label(string text, int column, int row) => Write(text, Cell(column) + 7 * Scale, Cell(row) + 7 * Scale);

    // A black box with the item's full name just above the pointer.
    public void Tooltip(string text, int x, int y)
    {
        // The box ends 4 px above the pointer at scale 1, within the reader's 18 px limit.
        graphics.FillRectangle(Brushes.Black, x, y - 30 * Scale, 230 * Scale, 26 * Scale);
        Write(text, x + 6 * Scale, y - 26 * Scale, 13);
    }

    // The inspection window's marker at the size it shows at, its top-left corner at the point.
    public void Marker(string marker, int x, int y)
    {
        using var image = new Bitmap(marker);
        // Drawn at 48/63 of the marker's size times the scale.
        graphics.DrawImage(image, x, y, (int)(image.Width * 48f / 63f * Scale), (int)(image.Height * 48f / 63f * Scale));
    }

    public byte[] Pixels()
    {
        graphics.Flush();
        var data = bitmap.LockBits(new(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[Width * Height * 4];
        // One contiguous copy works because 32-bit rows are exactly Width * 4 bytes.
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        bitmap.UnlockBits(data);
        return pixels;
    }

    public void Dispose()
    {
        graphics.Dispose();
        bitmap.Dispose();
    }
}
