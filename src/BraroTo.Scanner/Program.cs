/*
 * Runs a line-based request loop over standard input and output that identifies the inventory item
 * under a cursor in a raw screenshot. Startup loads item metadata into a name reader and a
 * RatStash database, unpacks a hash-keyed icon cache and sends one ready reply. After that, each
 * newline-terminated JSON header is followed, except for "warm", by exactly Width*Height*4 BGRA
 * bytes. "name" and "probe" requests read an inspection title beside a located marker. "icon"
 * requests combine footprint detection, RatEye image matching and tooltip or label text, prefer a
 * name-based identity and report conflicts instead of guessing. RatEye engines live in static
 * fields that are rebuilt when their scale or options change, and NameReader.Begin runs before
 * each read so its Readings can be echoed in reply diagnostics.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using RatEye;
using RatEye.Processing;
using RatStash;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using BitmapConverter = OpenCvSharp.Extensions.BitmapConverter;
using Icon = RatEye.Processing.Icon;
using Point = OpenCvSharp.Point;

internal static class Program
{
    /// <summary>
    /// Shared by request parsing and every reply: incoming keys match case-insensitively, and
    /// outgoing anonymous-object properties are written in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Icon engines keyed by rotation, cache flag and scale; IconEngine clears the dictionary
    /// before adding, so it holds at most one engine.
    /// </summary>
    private static readonly Dictionary<(bool Rotate, bool Cache, float Scale), RatEyeEngine> Engines = [];

    /// <summary>
    /// Headers and pixel payloads are read from this one raw stream, so nothing may read ahead of
    /// the current request.
    /// </summary>
    private static readonly Stream Input = Console.OpenStandardInput();
    private static readonly Stream Output = Console.OpenStandardOutput();
    /// <summary>
    /// Filled once in Main before the loop starts; every engine built later reuses this database.
    /// </summary>
    private static RatStash.Database Database = null!;
    private static string Data = "", Icons = "", Cache = "";
    private static Bitmap Marker = null!;
    private static ItemNameReader NameReader = null!;
    /// <summary>
    /// NameEngine and GridEngine are single-entry caches whose scale is remembered in NameScale and
    /// GridScale and compared by exact float equality.
    /// </summary>
    private static RatEyeEngine NameEngine = null!, GridEngine = null!;
    private static float NameScale, GridScale;
    /// <summary>
    /// IconCount is set by IconEngine after a successful load; ExpectedIconCount comes from
    /// provenance.json and must match it.
    /// </summary>
    private static int IconCount, ExpectedIconCount;
    /// <summary>
    /// Largest width or height over all items; it bounds the search radius in PointerGridArea and
    /// the accepted footprint size in the footprint detectors.
    /// </summary>
    private static int MaxFootprintSlots;

    /// <summary>
    /// Exit codes: 2 for bad arguments with no reply, 1 after a fatal error reply, 0 when input
    /// ends cleanly between requests.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            // Expects the id of a process to follow and a cache directory; a non-numeric id
            // returns 2 without writing anything.
            if (args.Length != 2 || !int.TryParse(args[0], out var parentPid))
                return 2;
            // A missing process makes GetProcessById throw, which lands in the outer catch and
            // exits with 1.
            using var parent = Process.GetProcessById(parentPid);
            parent.EnableRaisingEvents = true;
            // Ends this process as soon as the watched process exits, even in the middle of a
            // blocking read on standard input.
            parent.Exited += (_, _) => Environment.Exit(0);
            Cache = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Cache);
            Config.LogDebug = false;
            Config.Path.LogFile = Path.Combine(Cache, "RatEye.log");
            Config.Path.TesseractLibSearchPath = AppContext.BaseDirectory;
            Data = Path.Combine(AppContext.BaseDirectory, "data");
            var infos = JsonSerializer.Deserialize<ItemInfo[]>(File.ReadAllBytes(Path.Combine(Data, "items.json")), Json)!;
            // Max on an empty item list throws, so an empty items.json fails startup.
            MaxFootprintSlots = infos.Max(i => Math.Max(i.Width, i.Height));
            NameReader = new([.. infos.Select(i => new ItemNameReader.Entry(i.Id, i.Name, i.ShortName, i.Width, i.Height))],
                Path.Combine(Data, "traineddata"));
            Database = Database.FromItems([.. infos.Select(i => new Item { Id = i.Id, Name = i.Name, ShortName = i.ShortName })]);
            using (var markerFile = new Bitmap(Path.Combine(Data, "inspection-marker.png")))
            {
                // Copied into an independent Bitmap; the copy is what engines receive as their
                // inspection marker.
                Marker = new Bitmap(markerFile);
                using (var provenance = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Data, "provenance.json"))))
                    ExpectedIconCount = provenance.RootElement.GetProperty("icons").GetProperty("count").GetInt32();
                Icons = PrepareIcons();
                // The render folder name includes the icon cache's hash suffix, so each icon set
                // gets its own temporary folder.
                var renderDir = Path.Combine(Cache, "render-" + Path.GetFileName(Icons));
                Directory.CreateDirectory(renderDir);
                // Anything in this process that resolves its temporary directory from TEMP or TMP
                // now uses that per-icon-set folder.
                Environment.SetEnvironmentVariable("TEMP", renderDir);
                Environment.SetEnvironmentVariable("TMP", renderDir);

                // Sent exactly once before any request is read; the caller should wait for this
                // line before sending headers.
                Reply(new { Ok = true, ReferenceVersion = 1, Engine = "RatEye",
                    Commit = "98f562f38b4a9c9d330ef700971d6adf5183595d", Icons = IconCount });
                while (true)
                {
                    var header = ReadHeader();
                    // A null header means input ended before any byte of a new request, which is
                    // the normal shutdown path.
                    if (header is null)
                        break;
                    var request = JsonSerializer.Deserialize<Request>(header, Json)
                        ?? throw new InvalidDataException("Empty request");
                    // Warm requests carry no pixel payload. An out-of-range scale skips building
                    // the icon engine, but the name reader is still warmed.
                    if (request.Kind == "warm")
                    {
                        if (float.IsFinite(request.Scale) && request.Scale is >= .25f and <= 8)
                            _ = IconEngine(true, true, request.Scale);
                        NameReader.Warm();
                        Reply(new { Ok = true, Icons = IconCount });
                        continue;
                    }
                    // This validation sits outside the inner try, so a bad header or an overflow
                    // in the checked product ends the process via the outer catch. Example:
                    // 1920x1080 needs Length 8294400; 8192x8192 gives exactly 268435456 and
                    // passes, while 16384x16384 gives 1073741824 and is rejected.
                    if (request.Width is < 8 or > 16384 || request.Height is < 8 or > 16384
                        || request.Length != checked(request.Width * request.Height * 4) || request.Length > 268435456
                        || !float.IsFinite(request.Scale) || request.Scale is < .25f or > 8)
                        throw new InvalidDataException("Invalid image dimensions");
                    var bytes = new byte[request.Length];
                    // Throws EndOfStreamException when fewer bytes arrive, which is also fatal
                    // because it is outside the inner try.
                    Input.ReadExactly(bytes);
                    try
                    {
                        // Drops the alpha channel; every recognition path below works on this
                        // 24-bit copy.
                        using var bitmap = Bitmap24(bytes, request.Width, request.Height);
                        if (request.Kind is "name" or "probe")
                        {
                            var inspection = Names(request.Scale).NewInspection(bitmap);
                            var marker = inspection.MarkerPosition;
                            // Marker size is scaled from the marker image width. With a
                            // 63-pixel-wide marker at scale 1 this is 63*48/63 = 48.
                            var size = (int)(Marker.Width * (48f / 63f) * request.Scale);
                            // The marker's centre must lie within 30*scale pixels of the cursor on
                            // both axes. At scale 1.5 that is 45 pixels.
                            var near = Math.Abs(marker.X + size / 2 - request.CursorX) <= 30 * request.Scale
                                && Math.Abs(marker.Y + size / 2 - request.CursorY) <= 30 * request.Scale;
                            if (inspection.MarkerConfidence < .65f || !near)
                            {
                                Reply(new { Ok = true, Found = false, Reason = "marker_not_found",
                                    Confidence = inspection.MarkerConfidence });
                                continue;
                            }
                            // Begin is called before each name read so that NameReader.Readings
                            // describes this request when it is copied into Diagnostics.
                            NameReader.Begin();
                            var text = NameReader.Inspection(bitmap, marker.X, marker.Y, size, request.Scale);
                            // Found depends only on a resolved id; when no text was read,
                            // Confidence falls back to 0.
                            Reply(new { Ok = true, Found = text?.Id is not null, ItemId = text?.Id,
                                Confidence = text?.Confidence ?? 0, Text = text?.Text,
                                Source = "inspection_title", Evidence = "name",
                                Diagnostics = new { MarkerConfidence = inspection.MarkerConfidence, NameReadings = NameReader.Readings } });
                        }
                        else if (request.Kind == "icon")
                        {
                            // Changing rotate, cache or scale between requests rebuilds the engine
                            // and checks the icon count again, which can make the request fail.
                            var engine = IconEngine(request.Rotate, request.Cache, request.Scale);
                            NameReader.Begin();
                            // Returns the best accepted image candidate, the name of the stage
                            // that produced it, and the highlighted or tinted footprint if one was
                            // found.
                            var (icon, stage, pipelineFootprint) = LocateTarget(bitmap, request, engine);
                            var highlightFootprint = pipelineFootprint is Rectangle highlight
                                ? new[] { highlight.Left, highlight.Top, highlight.Right, highlight.Bottom } : null;
                            // The image match's item id, if any, is passed as a hint to the
                            // tooltip reading.
                            var tooltip = NameReader.Tooltip(bitmap, request.CursorX, request.CursorY, request.Scale, icon?.Item?.Id);
                            // Grid-based bounds win; the detected footprint is used only when
                            // GridArea finds nothing.
                            var gridArea = GridArea(bitmap, request) ?? pipelineFootprint;
                            if (icon is not null)
                            {
                                // For items whose name ends in " key", the footprint from
                                // LocateTarget replaces the grid area used for label reading.
                                var key = icon.Item?.Name.EndsWith(" key", StringComparison.OrdinalIgnoreCase) == true;
                                if (key && pipelineFootprint is Rectangle area)
                                    gridArea = area;
                            }
                            // The inventory label is tried only when the tooltip gave no id and
                            // did not already report a conflict; if Label returns null, the
                            // earlier tooltip result is kept.
                            if (tooltip?.Id is null && tooltip?.Source != "name_reading_conflict" && gridArea is Rectangle labelArea)
                            {
                                tooltip = NameReader.Label(bitmap, labelArea, request.Scale, icon?.Item?.Id) ?? tooltip;
                            }
                            // Conflicting name readings end the request with Found false and no
                            // item id, even if an image match exists.
                            if (tooltip?.Source == "name_reading_conflict")
                            {
                                Reply(new { Ok = true, Found = false, Source = tooltip.Source,
                                    Highlight = highlightFootprint,
                                    Diagnostics = new { Scale = request.Scale, NameReadings = NameReader.Readings } });
                                continue;
                            }
                            // Narrowing steps run in order while the id is still unresolved: first
                            // by label geometry, then visually against the reading's family of
                            // candidates.
                            if (tooltip is not null && tooltip.Id is null && gridArea is Rectangle labelGeometry)
                                tooltip = NameReader.NarrowByGeometry(tooltip, labelGeometry, request.Scale, request.Rotate);
                            if (tooltip is not null && tooltip.Id is null && gridArea is Rectangle namedArea)
                            {
                                // The visual match replaces the tooltip id only when
                                // MatchNamedIcon finds a clear winner; otherwise the tooltip is
                                // left unresolved.
                                var named = MatchNamedIcon(bitmap, namedArea, NameReader.Family(tooltip), engine);
                                if (named.Id is not null)
                                    tooltip = tooltip with { Id = named.Id, Confidence = named.Confidence, Source = "inventory_label_image" };
                            }
                            // A name-based identity takes priority over the image result; Target
                            // reports the grid or footprint rectangle, not the icon bounds.
                            if (tooltip?.Id is not null)
                            {
                                Reply(new { Ok = true, Found = true,
                                    ItemId = tooltip.Id,
                                    Confidence = tooltip.Confidence, Text = tooltip.Text, Source = tooltip.Source,
                                    Evidence = "name",
                                    Target = gridArea is Rectangle a ? new[] { a.Left, a.Top, a.Right, a.Bottom } : null,
                                    Highlight = highlightFootprint,
                                    Diagnostics = new { Scale = request.Scale, IconCount, NameReadings = NameReader.Readings,
                                        ImageItemId = icon?.Item?.Id, ImageConfidence = icon?.DetectionConfidence } });
                                continue;
                            }
                            if (tooltip is not null)
                            {
                                string? imageItemId = icon?.Item?.Id;
                                // If text was read but left unresolved, and the image id is not
                                // one of its family candidates, the two sources disagree and no
                                // item is reported. If the image id is in the family, control
                                // falls through to the image answer.
                                if (imageItemId is not null && !NameReader.Family(tooltip).Any(candidate => candidate.Id == imageItemId))
                                {
                                    Reply(new { Ok = true, Found = false, Source = "name_image_conflict",
                                        Highlight = highlightFootprint,
                                        Diagnostics = new { Scale = request.Scale, IconCount, NameReadings = NameReader.Readings,
                                            ImageItemId = imageItemId, ImageConfidence = icon!.DetectionConfidence } });
                                    continue;
                                }
                            }
                            if (icon is null)
                            {
                                // HighlightDiagnostics is computed only on this failure path,
                                // because it converts and scans the whole image again.
                                Reply(new { Ok = true, Found = false, Reason = "item_not_located",
                                    Highlight = highlightFootprint,
                                    Diagnostics = new { Match = HighlightDiagnostics(bitmap, request), NameReadings = NameReader.Readings } });
                            }
                            else
                            {
                                var item = icon.Item;
                                // Consider only accepts candidates that have an item and a
                                // confidence of at least .8, so a non-null icon here meets this
                                // Found test.
                                Reply(new { Ok = true, Found = item is not null && icon.DetectionConfidence >= .8f,
                                    ItemId = item?.Id, Confidence = icon.DetectionConfidence, Rotated = icon.Rotated,
                                    Source = stage, Evidence = "image", Target = TargetBounds(icon),
                                    Highlight = highlightFootprint,
                                    Diagnostics = new { Scale = request.Scale, IconCount, NameReadings = NameReader.Readings } });
                            }
                        }
                        else
                        {
                            // The pixel payload has already been consumed, so the stream stays
                            // aligned and the loop continues after the error reply.
                            throw new InvalidDataException("Unknown request");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Per-request failures are reported and the loop goes on to the next
                        // header.
                        Reply(new { Ok = false, Error = exception.ToString() });
                    }
                }
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Startup and protocol failures reply once and stop the loop, returning 1.
            Reply(new { Ok = false, Found = false, Error = exception.ToString() });
            return 1;
        }
    }

    /// <summary>
    /// Builds [left, top, right, bottom] in image coordinates, with exclusive right and bottom.
    /// When rotated, the x offset is mirrored inside the icon. Example: Position.X 100, Size.X 126,
    /// ItemPosition.X 10, ItemSize.X 100 gives left 116 instead of 110.
    /// </summary>
    private static int[] TargetBounds(Icon icon)
    {
        var left = icon.Position.X + (icon.Rotated ? icon.Size.X - icon.ItemPosition.X - icon.ItemSize.X : icon.ItemPosition.X);
        var top = icon.Position.Y + icon.ItemPosition.Y;
        return [left, top, left + icon.ItemSize.X, top + icon.ItemSize.Y];
    }

    /// <summary>
    /// Finds the grid cell bounds under the cursor, preferring a RatEye grid match and falling back
    /// to the pixel scan in PointerGridArea.
    /// </summary>
    private static Rectangle? GridArea(Bitmap bitmap, Request request)
    {
        try
        {
            // This lazy rebuild also appears in TryGridRecovery, and both share GridEngine and
            // GridScale.
            if (GridEngine is null || GridScale != request.Scale)
            {
                GridScale = request.Scale;
                GridEngine = new(new()
                {
                    ProcessingConfig = new() { Scale = request.Scale }
                }, Database);
            }
            var icon = GridEngine.NewInventory(bitmap).LocateIcon(new(request.CursorX, request.CursorY));
            if (icon is null)
                return PointerGridArea(bitmap, request);
            // Shrinks the recognised icon by cell/8 on each side using integer division. At scale
            // 1, cell 63 gives an inset of 7 and a size reduction of 15.
            var cell = (int)(63 * request.Scale);
            var inset = cell / 8;
            var recognized = new Rectangle(icon.Position.X + inset, icon.Position.Y + inset,
                icon.Size.X - cell / 4, icon.Size.Y - cell / 4);
            var pointer = PointerGridArea(bitmap, request);
            // If the scanned pointer area is narrower or shorter by more than 0.3 cell (18.9
            // pixels at scale 1), the recognised icon is treated as too large and the scanned area
            // is returned.
            if (pointer is Rectangle area && (recognized.Width > area.Width + cell * .3 || recognized.Height > area.Height + cell * .3))
                return area;
            // A recognised area that does not contain the cursor is discarded rather than replaced
            // by the pointer scan.
            return recognized.Contains(request.CursorX, request.CursorY) ? recognized : null;
        }
        catch (ArgumentException)
        {
            return PointerGridArea(bitmap, request);
        }
        catch (OpenCvSharp.OpenCVException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans outward from the cursor for grid lines, meaning columns and rows where most pixels
    /// fall inside the HSV mask, and returns the rectangle they enclose.
    /// </summary>
    private static Rectangle? PointerGridArea(Bitmap bitmap, Request request)
    {
        using var color = BitmapConverter.ToMat(bitmap);
        using var hsv = color.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
        using var mask = hsv.InRange(new(100, 20, 60), new(160, 70, 165));
        var pixels = mask.GetGenericIndexer<byte>();
        var colors = color.GetGenericIndexer<Vec3b>();
        var cell = Math.Max(8, (int)(63 * request.Scale));
        var x = request.CursorX;
        var y = request.CursorY;
        // At scale 1 with items up to 6 slots, the scan stops 378 pixels from the cursor in each
        // direction.
        var radius = cell * MaxFootprintSlots;
        var topSample = Math.Max(0, y - cell / 2);
        var bottomSample = Math.Min(bitmap.Height, y + cell / 2);
        int left, right;

        // Starts 2 pixels from the cursor and tests one column at a time against a vertical band
        // one cell tall centred on the cursor. A column needs mask hits on at least 85% of that
        // band.
        int FindX(int direction)
        {
            for (var current = x + direction * 2; current >= 0 && current < bitmap.Width
                && Math.Abs(current - x) <= radius; current += direction)
            {
                var support = 0;
                for (var sampleY = topSample; sampleY < bottomSample; sampleY++)
                    if (pixels[sampleY, current] != 0) support++;
                if (support >= (bottomSample - topSample) * .85)
                    return current;
            }
            return -1;
        }

        // Uses left and right from FindX, so it must run after both FindX calls. The sampled row
        // runs from left+2 to right-2, which is exactly span pixels.
        int FindY(int direction)
        {
            for (var current = y + direction * 2; current >= 0 && current < bitmap.Height
                && Math.Abs(current - y) <= radius; current += direction)
            {
                var support = 0;
                double hue = 0;
                const int inset = 3;
                var span = right - left - inset;
                for (var currentX = left + inset - 1; currentX < right - 1; currentX++)
                {
                    if (pixels[current, currentX] != 0)
                        support++;
                    // Channel 0 of the BGR image, not of the HSV mat, is what gets averaged here.
                    hue += colors[current, currentX].Item0;
                }
                if (support < span * .85)
                    continue;
                var mean = hue / span;
                double error = 0;
                for (var currentX = left + inset - 1; currentX < right - 1; currentX++)
                    error += Math.Abs(colors[current, currentX].Item0 - mean);
                // Beyond 85% mask coverage, a row must have a mean absolute deviation of channel 0
                // below 5, meaning a nearly uniform line.
                if (error / span < 5)
                    return current;
            }
            return -1;
        }

        left = FindX(-1);
        right = FindX(1);
        // Anything narrower than 0.82 cell cannot be a single cell, so the scan gives up.
        if (left < 0 || right < 0 || right - left < cell * .82)
            return null;
        var top = FindY(-1);
        var bottom = FindY(1);
        if (top < 0 || bottom < 0 || bottom - top < cell * .82)
            return null;
        var width = right - left + 1;
        var height = bottom - top + 1;
        // Each side must lie within 0.15 cell of a whole number of cells. At scale 1, width 128
        // rounds to 2 cells (126) and passes; width 95 is 31 off 126 and fails.
        if (Math.Abs(width - Math.Round((double)width / cell) * cell) > cell * .15
            || Math.Abs(height - Math.Round((double)height / cell) * cell) > cell * .15)
            return null;
        // Width and height include both boundary lines, hence the +1 in the values above.
        return new(left, top, width, height);
    }

    /// <summary>
    /// Resolves an ambiguous name reading by comparing the cropped area against the static icon
    /// images of the family candidates, in both orientations.
    /// </summary>
    private static (string? Id, float Confidence) MatchNamedIcon(Bitmap bitmap, Rectangle area,
        ItemNameReader.Entry[] candidates, RatEyeEngine engine)
    {
        const int anchoredPadX = 2, anchoredTopPadY = 17, anchoredBottomPadY = 15;
        const int topSearchRange = 4;
        const int bottomSearchRange = 4;
        // Borrow the bitmap and image references already owned by RatEye's selected icon set.
        var iconManager = typeof(Config).GetField("IconManager", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(engine.Config)!;
        // The outer dictionary's values are dictionaries from file name to Mat; only ids present
        // in candidates are compared.
        var staticIcons = (System.Collections.IDictionary)iconManager.GetType()
            .GetField("StaticIcons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(iconManager)!;
        // The area is clipped to the image first; a clipped area under 8 pixels on either side
        // yields no match.
        area = Rectangle.Intersect(area, new(0, 0, bitmap.Width, bitmap.Height));
        if (area.Width < 8 || area.Height < 8)
            return (null, 0);
        using var color = BitmapConverter.ToMat(bitmap);
        using var source = new Mat(color, new Rect(area.X, area.Y, area.Width, area.Height));
        var best = new Dictionary<string, float>();
        foreach (System.Collections.DictionaryEntry size in staticIcons)
        foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)size.Value!)
        {
            var id = Path.GetFileNameWithoutExtension((string)entry.Key);
            if (!candidates.Any(c => c.Id == id))
                continue;
            var image = (Mat)entry.Value!;
            foreach (var rotate in new[] { false, true })
            {
                using var candidate = source.Clone();
                if (rotate)
                    Cv2.Rotate(candidate, candidate, RotateFlags.Rotate90Counterclockwise);
                var ratio = (double)candidate.Width / candidate.Height;
                var iconRatio = (double)image.Width / image.Height;
                // Skips pairings whose aspect ratios differ by more than a factor of about e^0.16,
                // roughly 17%, before any resizing.
                if (Math.Abs(Math.Log(ratio / iconRatio)) > .16)
                    continue;
                // Resized to the icon's exact size, so the remaining small aspect mismatch is
                // stretched away.
                using var resized = candidate.Resize(image.Size(), 0, 0, InterpolationFlags.Cubic);
                var top = Math.Min(anchoredTopPadY, image.Height / 4);
                var bottom = Math.Min(anchoredBottomPadY, image.Height / 4);
                var searchTop = Math.Max(0, top - topSearchRange);
                // Example with a 64-pixel-tall icon: top 16, bottom 15, search rows 12 to 53, and
                // a template 33 rows tall. The template can slide 9 rows vertically and 5 columns
                // horizontally, because the template is 4 pixels narrower than the search image.
                var searchBottom = Math.Min(image.Height, image.Height - bottom + bottomSearchRange);
                using var searchImage = new Mat(resized, new Rect(0, searchTop, image.Width, searchBottom - searchTop));
                using var template = new Mat(image, new Rect(anchoredPadX, top,
                    image.Width - anchoredPadX * 2, image.Height - top - bottom));
                using var result = searchImage.MatchTemplate(template, TemplateMatchModes.SqDiffNormed);
                result.MinMaxLoc(out double minimum, out _);
                // SqDiffNormed puts the best fit at the minimum, so 1 minus that value turns it
                // into a confidence where higher is better.
                var confidence = (float)(1 - minimum);
                // Keeps the best score per id across every icon size group and both rotations.
                if (confidence > best.GetValueOrDefault(id))
                    best[id] = confidence;
            }
        }
        var ranked = best.OrderByDescending(s => s.Value).ToArray();
        // All ranked scores are recorded, even when no winner is accepted.
        NameReader.Readings.Add(new
        {
            Source = "named_visual",
            Candidates = ranked.Select(s => new { s.Key, Confidence = s.Value }).ToArray()
        });
        // A winner needs at least .80 and a lead of .04 over second place. For example, .86
        // against .83 is rejected.
        return ranked.Length is 0 || ranked[0].Value < .80f
            || ranked.Length > 1 && ranked[0].Value - ranked[1].Value < .04f
            ? (null, 0) : new(ranked[0].Key, ranked[0].Value);
    }

    /// <summary>
    /// Finds the highlighted footprint, a grid-aligned blob of low-saturation, mid-value pixels
    /// that contains the cursor. Blobs are tried largest first.
    /// </summary>
    private static Rectangle? HighlightedFootprint(Bitmap bitmap, Request request)
    {
        using var color = BitmapConverter.ToMat(bitmap);
        using var hsv = color.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
        using var mask = hsv.InRange(new(0, 0, 80), new(255, 18, 112));
        // The closing kernel has an odd size of at least 3: scale 1 gives 3, scale 1.5 gives 5,
        // scale 2 gives 7.
        var kernelSize = Math.Max(3, (int)Math.Ceiling(3 * request.Scale) | 1);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new(kernelSize, kernelSize));
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        var cell = 63f * request.Scale;
        var point = new Point(request.CursorX, request.CursorY);
        foreach (var blob in mask.FindContoursAsArray(RetrievalModes.External, ContourApproximationModes.ApproxSimple)
            .Select(Cv2.BoundingRect).OrderByDescending(b => (long)b.Width * b.Height))
        {
            if (!blob.Contains(point)) continue;
            var width = (int)Math.Round(blob.Width / cell);
            var height = (int)Math.Round(blob.Height / cell);
            // A blob must be 1 to MaxFootprintSlots cells on each side and within 0.13 cell of a
            // whole cell count (8.19 pixels at scale 1).
            if (width < 1 || height < 1 || width > MaxFootprintSlots || height > MaxFootprintSlots
                || Math.Abs(blob.Width - width * cell) > cell * .13f
                || Math.Abs(blob.Height - height * cell) > cell * .13f)
                continue;
            using var filled = new Mat(mask, blob);
            // Rejects hollow outlines: at least 18% of the bounding box must be set in the mask.
            if (Cv2.CountNonZero(filled) < blob.Width * blob.Height * .18)
                continue;
            return new Rectangle(blob.X, blob.Y, blob.Width, blob.Height);
        }
        return null;
    }

    /// <summary>
    /// Fallback detector with a wider saturation and value range. It opens then closes the mask,
    /// tries blobs smallest first so the tightest box around the cursor wins, and needs 25% fill.
    /// </summary>
    private static Rectangle? TintedFootprint(Bitmap bitmap, Request request)
    {
        using var color = BitmapConverter.ToMat(bitmap);
        using var hsv = color.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
        using var mask = hsv.InRange(new(0, 0, 80), new(255, 55, 135));
        var kernelSize = Math.Max(3, (int)Math.Ceiling(2 * request.Scale) | 1);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new(kernelSize, kernelSize));
        Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        var cell = 63f * request.Scale;
        var point = new Point(request.CursorX, request.CursorY);
        foreach (var blob in mask.FindContoursAsArray(RetrievalModes.External, ContourApproximationModes.ApproxSimple)
            .Select(Cv2.BoundingRect).OrderBy(b => b.Width * b.Height))
        {
            if (!blob.Contains(point)) continue;
            var width = (int)Math.Round(blob.Width / cell);
            var height = (int)Math.Round(blob.Height / cell);
            // A two-cell-wide footprint may render its artwork with only 0.75 of a grid-cell
            // height; other footprints keep the square-cell requirement.
            var shortArtwork = width == 2 && Math.Abs(blob.Height - cell * .75) < cell * .1;
            if (width < 1 || height < 1 || width > MaxFootprintSlots || height > MaxFootprintSlots
                || Math.Abs(blob.Width - width * cell) > cell * .13
                || !shortArtwork && Math.Abs(blob.Height - height * cell) > cell * .13)
                continue;
            using var filled = new Mat(mask, blob);
            if (Cv2.CountNonZero(filled) < blob.Width * blob.Height * .25)
                continue;
            return new Rectangle(blob.X, blob.Y, blob.Width, blob.Height);
        }
        return null;
    }

    /// <summary>
    /// Collects image candidates from several strategies and keeps the most confident one that
    /// passes the bounds and cursor checks. It returns early once a candidate reaches .92.
    /// </summary>
    private static (Icon? Icon, string Source, Rectangle? Footprint) LocateTarget(Bitmap bitmap,
        Request request, RatEyeEngine engine)
    {
        // The tinted footprint is tried only when no highlighted footprint is found; a null
        // footprint disables the boundary check in Consider.
        var footprint = HighlightedFootprint(bitmap, request) ?? TintedFootprint(bitmap, request);
        var inventory = engine.NewInventory(bitmap);
        Icon? best = null;
        string stage = "inventory";
        var seen = new HashSet<(int X, int Y, int Width, int Height)>();
        bool gridTried = false;
        // Deduplicates by position and size, so the same icon found by two strategies is evaluated
        // once and keeps the stage of its first acceptance.
        void Consider(Icon? candidate, string source)
        {
            if (candidate is null || !seen.Add((candidate.Position.X, candidate.Position.Y,
                    candidate.Size.X, candidate.Size.Y)))
                return;
            try
            {
                if (candidate.Item is null || candidate.DetectionConfidence < .8f
                    || !float.IsFinite(candidate.DetectionConfidence))
                    return;
                var target = TargetBounds(candidate);
                var compensation = Math.Max(1, (int)(2 * request.Scale));
                if (footprint is Rectangle area)
                {
                    // Every edge of the target must lie within 0.16 cell of the footprint edge,
                    // which is about 10 pixels at scale 1.
                    var boundaryTolerance = 63f * request.Scale * .16f;
                    if (Math.Abs(target[0] - area.Left) > boundaryTolerance
                        || Math.Abs(target[1] - area.Top) > boundaryTolerance
                        || Math.Abs(target[2] - area.Right) > boundaryTolerance
                        || Math.Abs(target[3] - area.Bottom) > boundaryTolerance)
                        return;
                }
                // The cursor may sit up to compensation pixels outside the item bounds, at least 1
                // and 2*scale when that is larger.
                if (request.CursorX < target[0] - compensation || request.CursorX >= target[2] + compensation
                    || request.CursorY < target[1] - compensation || request.CursorY >= target[3] + compensation)
                    return;
                // Ties keep the earlier candidate, so on equal confidence the order of the
                // strategies below decides the stage.
                if (best is null || candidate.DetectionConfidence > best.DetectionConfidence)
                {
                    best = candidate;
                    stage = source;
                }
            }
            catch (OpenCvSharp.OpenCVException)
            {
                // Accepting a neighboring item on an OpenCV failure is worse than returning no match.
            }
            catch (ArgumentException)
            {
            }
        }
        Icon? Locate(int x, int y)
        {
            try { return inventory.LocateIcon(new(x, y)); }
            catch (ArgumentException) { return null; }
        }
        // Runs at most once per call because of gridTried, whether it is first reached from the
        // footprint branch or from the final fallback.
        void TryGridRecovery()
        {
            if (gridTried)
                return;
            gridTried = true;
            try
            {
                if (GridEngine is null || GridScale != request.Scale)
                {
                    GridScale = request.Scale;
                    GridEngine = new(new()
                    {
                        ProcessingConfig = new() { Scale = request.Scale }
                    }, Database);
                }
                var grid = GridEngine.NewInventory(bitmap).LocateIcon(new(request.CursorX, request.CursorY));
                if (grid is null)
                    return;
                var cropped = bitmap.Crop(grid.Position.X, grid.Position.Y, grid.Size.X, grid.Size.Y, true);
                // Builds an icon from the grid cell's crop, position and size with this engine's
                // config, so the grid's bounds are scored by the icon engine.
                Consider((Icon)Activator.CreateInstance(typeof(Icon), BindingFlags.Instance | BindingFlags.NonPublic,
                    null, [cropped, grid.Position, grid.Size, engine.Config], null)!, "inventory_grid_recovery");
            }
            catch (ArgumentException)
            {
                // Grid failure means "no match"; keep the normal inventory result.
            }
            catch (OpenCvSharp.OpenCVException)
            {
            }
        }

        // With a footprint, the whole footprint is matched first and then grid recovery is tried,
        // before the plain cursor lookup.
        if (footprint is Rectangle area)
        {
            // Retain a small margin around the footprint for detection only; the boundary check
            // above still rejects a different item's cell.
            var margin = Math.Max(2, (int)(63 * request.Scale / 8f));
            var left = Math.Max(0, area.Left - margin);
            var top = Math.Max(0, area.Top - margin);
            var right = Math.Min(bitmap.Width, area.Right + margin);
            var bottom = Math.Min(bitmap.Height, area.Bottom + margin);
            var crop = bitmap.Crop(left, top, right - left, bottom - top, true);
            Consider((Icon)Activator.CreateInstance(typeof(Icon), BindingFlags.Instance | BindingFlags.NonPublic, null,
                [crop, new Vector2(left, top), new Vector2(right - left, bottom - top), engine.Config], null)!,
                "inventory_full_footprint");
            TryGridRecovery();
        }

        Consider(Locate(request.CursorX, request.CursorY), "inventory");
        if (best is not null && best.DetectionConfidence >= .92f)
            return (best, stage, footprint);

        // Probes eight points 0.4 cell from the cursor (25 pixels at scale 1), diagonals first,
        // skipping points outside the image.
        var inset = Math.Max(2, (int)(63 * request.Scale * .4f));
        foreach (var offset in new (int X, int Y)[]
        {
            (-1, -1), (1, -1), (-1, 1), (1, 1), (-1, 0), (1, 0), (0, -1), (0, 1)
        })
        {
            var x = request.CursorX + offset.X * inset;
            var y = request.CursorY + offset.Y * inset;
            if (x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height)
                continue;
            Consider(Locate(x, y), "inventory_pointer_recovery");
            if (best is not null && best.DetectionConfidence >= .92f)
                return (best, stage, footprint);
        }
        // Grid recovery here runs only if nothing has been accepted yet; when a footprint exists
        // it has already run and returns at once.
        if (best is null)
            TryGridRecovery();
        return (best, stage, footprint);
    }

    /// <summary>
    /// Returns the cached engine for these options, or discards every cached engine and builds a
    /// new one that is usable only if all expected icons loaded.
    /// </summary>
    private static RatEyeEngine IconEngine(bool rotate, bool cache, float scale)
    {
        if (!Engines.TryGetValue((rotate, cache, scale), out var engine))
        {
            Engines.Clear();
            engine = new(new()
            {
                PathConfig = new() { StaticIcons = Icons, TrainedData = Path.Combine(Data, "traineddata") },
                ProcessingConfig = new()
                {
                    Scale = scale,
                    Language = Language.English,
                    UseCache = cache,
                    IconConfig = new()
                    {
                        UseStaticIcons = true,
                        ScanRotatedIcons = rotate,
                        ScanMode = Config.Processing.Icon.ScanModes.Accuracy
                    },
                    InventoryConfig = new() { OptimizeHighlighted = true },
                    InspectionConfig = new() { Marker = Marker }
                }
            }, Database);
            var iconManager = typeof(Config).GetField("IconManager", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(engine.Config)!;
            var staticIcons = (System.Collections.IDictionary)iconManager.GetType()
                .GetField("StaticIcons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(iconManager)!;
            int loaded = 0;
            foreach (System.Collections.DictionaryEntry size in staticIcons)
                loaded += ((System.Collections.IDictionary)size.Value!).Count;
            // The check comes before Add and after Clear, so a failed load leaves no cached engine
            // and the next request tries again.
            if (loaded != ExpectedIconCount)
                throw new InvalidDataException($"RatEye reference cache incomplete: {loaded}/{ExpectedIconCount} icons loaded");
            IconCount = loaded;
            Engines.Add((rotate, cache, scale), engine);
        }
        return engine;
    }

    /// <summary>
    /// Engine used only to locate the inspection marker, with static icons turned off; it is
    /// rebuilt whenever the requested scale differs.
    /// </summary>
    private static RatEyeEngine Names(float scale)
    {
        if (NameEngine is not null && NameScale == scale)
            return NameEngine;
        NameScale = scale;
        NameEngine = new(new()
        {
            PathConfig = new() { StaticIcons = Icons, TrainedData = Path.Combine(Data, "traineddata") },
            ProcessingConfig = new()
            {
                Scale = scale,
                Language = Language.English,
                IconConfig = new() { UseStaticIcons = false },
                InspectionConfig = new() { Marker = Marker }
            }
        }, Database);
        return NameEngine;
    }

    /// <summary>
    /// Extracts icons.zip into a cache folder named from the first 24 hex digits of its SHA-256,
    /// reusing the folder when its .complete file exists.
    /// </summary>
    private static string PrepareIcons()
    {
        var archive = Path.Combine(Data, "icons.zip");
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive)))[..24];
        var destination = Path.Combine(Cache, "icons-" + hash);
        if (File.Exists(Path.Combine(destination, ".complete")))
            return destination;
        // Extraction goes into a uniquely named sibling folder so a partly written cache never
        // appears under the final name.
        var temporary = destination + "." + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporary);
        using (var zip = ZipFile.OpenRead(archive))
            foreach (var entry in zip.Entries)
            {
                var name = entry.Name;
                // Each entry must sit at the archive root and be named as 24 hex digits plus
                // ".png", 28 characters in all; any other entry aborts extraction.
                if (entry.FullName != name || name.Length != 28 || !name.EndsWith(".png")
                    || !name[..24].All(Uri.IsHexDigit))
                    throw new InvalidDataException("Invalid icon archive");
                entry.ExtractToFile(Path.Combine(temporary, name));
            }
        // The marker file is written last, so its presence means every icon was extracted.
        File.WriteAllText(Path.Combine(temporary, ".complete"), hash);
        // If another run created the destination first, this copy is deleted and the existing one
        // is used, provided it also has its marker.
        if (!Directory.Exists(destination))
            Directory.Move(temporary, destination);
        else
        {
            Directory.Delete(temporary, true);
            if (!File.Exists(Path.Combine(destination, ".complete")))
                throw new IOException("Incomplete icon cache");
        }
        return destination;
    }

    /// <summary>
    /// Summarises the HSV mask for the item_not_located reply: pixel count, number of external
    /// contours, and how many of their bounding boxes contain the cursor.
    /// </summary>
    private static object HighlightDiagnostics(Bitmap bitmap, Request request)
    {
        using var color = BitmapConverter.ToMat(bitmap);
        using var hsv = color.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
        using var mask = hsv.InRange(new(0, 0, 80), new(255, 3, 100));
        var contours = mask.FindContoursAsArray(RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var rectangles = contours.Select(Cv2.BoundingRect).ToArray();
        return new
        {
            request.Scale,
            IconCount,
            Image = new[] { request.Width, request.Height },
            Cursor = new[] { request.CursorX, request.CursorY },
            Pixels = Cv2.CountNonZero(mask),
            Candidates = rectangles.Length,
            CursorInside = rectangles.Count(b => b.Contains(new Point(request.CursorX, request.CursorY)))
        };
    }

    /// <summary>
    /// Converts tightly packed BGRA input into a 24-bit bitmap, keeping the byte order and dropping
    /// alpha. Each row is copied at the bitmap's stride, so padding bytes stay zero from the row
    /// buffer.
    /// </summary>
    private static Bitmap Bitmap24(byte[] bgra, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            var row = new byte[Math.Abs(data.Stride)];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // The source has no row padding, so pixel (x, y) starts at (y*width + x)*4.
                    var source = (y * width + x) * 4;
                    var destination = x * 3;
                    row[destination] = bgra[source];
                    row[destination + 1] = bgra[source + 1];
                    row[destination + 2] = bgra[source + 2];
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// <summary>
    /// Reads one byte at a time so the pixel payload after the newline stays unread in Input for
    /// ReadExactly.
    /// </summary>
    private static string? ReadHeader()
    {
        using var header = new MemoryStream();
        while (header.Length < 8192)
        {
            var value = Input.ReadByte();
            // End of input before any byte means no more requests; end of input partway through a
            // header is an error.
            if (value < 0)
                return header.Length == 0 ? null : throw new EndOfStreamException();
            // The newline is not included, and bytes are decoded as UTF-8 only once the whole line
            // has been read.
            if (value == '\n')
                return System.Text.Encoding.UTF8.GetString(header.ToArray());
            header.WriteByte((byte)value);
        }
        throw new InvalidDataException("Request header too long");
    }

    /// <summary>
    /// Writes each reply as one JSON line and flushes right away, so the reading side receives it
    /// without waiting for more output.
    /// </summary>
    private static void Reply(object value)
    {
        var encoded = JsonSerializer.Serialize(value, Json);
        var bytes = System.Text.Encoding.UTF8.GetBytes(encoded + "\n");
        Output.Write(bytes);
        Output.Flush();
    }

    private sealed record ItemInfo(string Id, string Name, string ShortName, int Width, int Height);
    /// <summary>
    /// Rotate and Cache default to true when the header leaves them out; Length is checked in Main
    /// against Width*Height*4.
    /// </summary>
    private sealed record Request(string Kind, int Width, int Height, int CursorX, int CursorY, float Scale, int Length,
        bool Rotate = true, bool Cache = true);
}
