/*
 * Reads in-game item names from screenshots with Tesseract OCR after OpenCV preprocessing, and
 * matches the text against an item catalog indexed by normalized full names and short names.
 * Tooltip finds near-black boxes close to a point and reads full names from them, Inspection reads
 * a fixed strip beside a marker, and Label reads a short name along the top of an inventory cell.
 * All three go through Read, which OCRs the same area at six threshold settings and either returns
 * the first resolved match or decides by a vote. Every pass is logged to Readings until Begin
 * clears it. NarrowByGeometry can later resolve still-ambiguous evidence from the cell's size in
 * grid units.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Tesseract;
using Size = OpenCvSharp.Size;
using Rect = OpenCvSharp.Rect;

internal sealed class ItemNameReader
{
    /// <summary>
    /// Width and Height are the item's footprint in grid cells, compared with the measured area in
    /// NarrowByGeometry.
    /// </summary>
    internal sealed record Entry(string Id, string Name, string ShortName, int Width, int Height);
    /// <summary>
    /// Id is null while the reading is unresolved, Candidates then holds the catalog ids it could
    /// be, Bounds is left, top, right, bottom, and Votes counts the threshold passes that agreed.
    /// </summary>
    internal sealed record Evidence(string? Id, string Text, float Confidence, string Source, int[] Bounds, string[] Candidates, int Votes = 1);

    private readonly Entry[] items;
    /// <summary>
    /// Maps a normalized name key to every entry sharing it, so one key can stand for several
    /// items.
    /// </summary>
    private readonly Dictionary<string, Entry[]> fullNames;
    private readonly Dictionary<string, Entry[]> shortNames;
    /// <summary>
    /// Tessdata directory passed to both Tesseract engines.
    /// </summary>
    private readonly string data;

    /// <summary>
    /// Created by Warm with the "eng" model; titleEngine is created on first need in Read with
    /// "eng_best" for tooltip and key reads.
    /// </summary>
    private TesseractEngine? engine;
    private TesseractEngine? titleEngine;
    /// <summary>
    /// Name of the exception type from a failed engine load; once set, Warm never retries.
    /// </summary>
    private string? unavailable;

    /// <summary>
    /// Diagnostic log of anonymous objects, one per OCR pass or failure; it grows across calls
    /// until Begin.
    /// </summary>
    public List<object> Readings { get; } = [];

    public ItemNameReader(Entry[] entries, string trainedData)
    {
        items = entries;
        data = trainedData;
        fullNames = Index(entries, entry => entry.Name);
        shortNames = Index(entries, entry => entry.ShortName);
    }

    private static Dictionary<string, Entry[]> Index(Entry[] entries, Func<Entry, string> name)
    {
        // Keys shorter than two characters are dropped, so such names can never be matched.
        return entries.GroupBy(entry => Key(name(entry))).Where(group => group.Key.Length >= 2).ToDictionary(group => group.Key, group => group.ToArray());
    }

    internal static string Key(string text)
    {
        // Normalizes text for lookup: NFKC, lower case, '@' counted as zero, then only letters and
        // digits kept, e.g. "Knives (2)" becomes "knives2".
        return new string(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('@', '0').Where(char.IsLetterOrDigit).ToArray());
    }

    public void Warm()
    {
        // A no-op once the engine exists or has already failed to load.
        if (engine != null || unavailable != null) return;
        try
        {
            engine = new TesseractEngine(data, "eng", EngineMode.LstmOnly);
            engine.SetVariable("user_defined_dpi", "150");
        }
        catch (Exception error) when (error is TesseractException or DllNotFoundException or TypeInitializationException)
        {
            // Read logs this name and returns null whenever the engine is missing.
            unavailable = error.GetType().Name;
        }
    }

    public void Begin()
    {
        Readings.Clear();
    }

    public Entry[] Family(Evidence evidence)
    {
        var selected = items.Where(i => evidence.Candidates.Contains(i.Id)).ToArray();
        // Expands the candidates to themselves plus every item whose name extends a candidate's
        // name after a space, e.g. "X" also brings in "X Default".
        return items.Where(i => selected.Any(s => i.Id == s.Id || i.Name.StartsWith(s.Name + " ", StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    public Evidence NarrowByGeometry(Evidence evidence, Rectangle area, float scale, bool rotate)
    {
        // Pixel size of one grid cell at scale 1.
        const float cell = 63f;
        var orientedWidth = area.Width / (cell * scale);
        var orientedHeight = area.Height / (cell * scale);
        var columns = (int)Math.Round(orientedWidth);
        var rows = (int)Math.Round(orientedHeight);
        // Only unresolved evidence with confidence of at least 0.85 is refined, and only when both
        // sides are within 13% of a cell of a whole cell count; at scale 1, a width of 130 gives
        // 2.06 cells, rounds to 2, and the 4 px gap is within 8.19.
        if (evidence.Id != null || evidence.Confidence < 0.85f || Math.Abs(area.Width - columns * cell * scale) > cell * scale * 0.13 || Math.Abs(area.Height - rows * cell * scale) > cell * scale * 0.13) return evidence;
        // With rotate, an item lying sideways also fits by swapping its width and height.
        var matches = Family(evidence).Where(e => (e.Width == columns && e.Height == rows) || (rotate && e.Height == columns && e.Width == rows)).ToArray();
        var defaultWeapon = matches.Length == 1 && evidence.Votes >= 2 && matches[0].Name.EndsWith(" Default", StringComparison.Ordinal) && Regex.IsMatch(matches[0].Name, @"\b(pistol|shotgun|(?:sub)?machine gun|(?:assault|sniper|marksman) rifle)(?: \([^)]*\))? Default$");
        // A unique size match is accepted only for keys, or for a "Default" weapon name that at
        // least two passes read.
        if (matches.Length != 1 || !(matches[0].Name.EndsWith(" key", StringComparison.OrdinalIgnoreCase) || defaultWeapon)) return evidence;
        return evidence with { Id = matches[0].Id, Source = "inventory_label_geometry" };
    }

    public Evidence? Tooltip(Bitmap bitmap, int x, int y, float scale, string? preferred = null)
    {
        using var original = BitmapConverter.ToMat(bitmap);
        using var gray = original.CvtColor(ColorConversionCodes.BGR2GRAY);
        // Marks near-black pixels (gray 0 to 8) as possible box backgrounds.
        using var dark = gray.InRange(0, 8);
        using var darkElement = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        // Opening cuts thin bridges so a box joined to other dark areas can still form its own
        // contour; contours from both masks are pooled.
        using var opened = dark.MorphologyEx(MorphTypes.Open, darkElement);
        // Keeps wide boxes whose bottom edge lies between 145 px above and 18 px below y and that
        // overlap x within 55 px (all scaled), closest first by bottom distance plus how far right
        // of x they start, at most four.
        var regions = dark.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple).Concat(opened.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple)).Select(Cv2.BoundingRect).Distinct()
            .Where(b => b.Width >= 75 * scale && b.Height >= 18 * scale && b.Height <= 125 * scale && b.Width <= 850 * scale && b.Width > b.Height * 1.5 && b.Bottom <= y + 18 * scale && b.Bottom >= y - 145 * scale && b.Left <= x + 55 * scale && b.Right >= x - 55 * scale)
            .OrderBy(b => Math.Abs(b.Bottom - y) + Math.Max(0, b.Left - x)).Take(4).ToArray();
        foreach (var region in regions)
        {
            // Shrinks the box by 2 px on each side to exclude its border.
            var area = new Rectangle(region.X + 2, region.Y + 2, region.Width - 4, region.Height - 4);
            var read = Read(original, area, scale, true, preferred);
            // A conflict also ends the search, so a later box cannot override it.
            if (read?.Id != null || read?.Source == "name_reading_conflict") return read;
        }
        return null;
    }

    public Evidence? Inspection(Bitmap bitmap, int markerX, int markerY, int markerWidth, float scale)
    {
        using var original = BitmapConverter.ToMat(bitmap);
        // Reads a 600 by 23 px strip (scaled) starting 1.2 marker widths right of the marker and 2
        // px above it; with scale 1 and a 20 px marker at (100, 50), the strip starts at (124,
        // 48), and Read clips it to the image.
        return Read(original, new Rectangle(markerX + (int)(markerWidth * 1.2f), Math.Max(0, markerY - (int)Math.Ceiling(2 * scale)), (int)Math.Ceiling(600 * scale), (int)Math.Ceiling(23 * scale)), scale, true);
    }

    private static string NumericKey(string text)
    {
        // In isolated runs of at least two characters that contain a real digit, O/o becomes 0 and
        // I, l, | and ! become 1, so "1O" reads "10" while "Il" is left alone.
        text = Regex.Replace(text, @"(?<![\p{L}\p{N}])[0-9OoIl|!]{2,}(?![\p{L}\p{N}])", match =>
        {
            if (!match.Value.Any(char.IsDigit)) return match.Value;
            return new string(match.Value.Select(c => c is 'O' or 'o' ? '0' : c is '!' or 'I' or 'l' or '|' ? '1' : c).ToArray());
        });
        return Key(text);
    }

    private Entry[]? FullName(string text)
    {
        var key = NumericKey(text);
        if (fullNames.TryGetValue(key, out var exact)) return exact;
        var digits = string.Join("/", Regex.Matches(key, @"\d+").Select(m => m.Value));
        // Fuzzy fallback: a catalog key must carry the same digit groups in order, differ in
        // length by at most 2, be within edit distance 2 and be at least 90% similar; for a
        // 20-character key, distance 2 passes (0.9) but for a 15-character key it fails (0.87).
        var near = fullNames.Where(p => string.Join("/", Regex.Matches(p.Key, @"\d+").Select(m => m.Value)) == digits && Math.Abs(p.Key.Length - key.Length) <= 2)
            .Select(p => (Entries: p.Value, Distance: EditDistance(p.Key, key), Length: Math.Max(p.Key.Length, key.Length))).Where(p => p.Distance <= 2 && 1f - (float)p.Distance / p.Length >= 0.9f).OrderBy(p => p.Distance).Take(2).ToArray();
        // The two best candidates are sorted by distance, so a tie between them returns null
        // instead of guessing.
        return near.Length == 0 || (near.Length != 1 && near[1].Distance <= near[0].Distance) ? null : near[0].Entries;
    }

    private static int EditDistance(string a, string b)
    {
        // Levenshtein distance kept in a single row; diagonal holds the previous row's value at
        // j-1, e.g. "knive" to "knives" is 1.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var value = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = value;
            }
        }
        return row[b.Length];
    }

    public Evidence? Label(Bitmap bitmap, Rectangle area, float scale, string? preferred)
    {
        using var original = BitmapConverter.ToMat(bitmap);
        // The label strip is at most 16 px (scaled) tall.
        var labelHeight = Math.Min(area.Height, (int)Math.Ceiling(16 * scale));
        // When the preferred item is a key, both passes use the more accurate engine.
        var prioritizeKeys = items.FirstOrDefault(i => i.Id == preferred)?.Name.EndsWith(" key", StringComparison.OrdinalIgnoreCase) == true;
        var first = Read(original, new Rectangle(area.X + 1, area.Y + 1, area.Width - 1, labelHeight), scale, false, preferred, false, prioritizeKeys);
        if (first?.Id != null) return first;
        // The second pass is inset one more pixel on the left and uses the cleanup that keeps only
        // small glyphs near the top.
        var second = Read(original, new Rectangle(area.X + 2, area.Y + 1, area.Width - 3, labelHeight), scale, false, preferred, true, prioritizeKeys);
        // An unresolved second pass loses to a more confident first reading; otherwise the second
        // wins, falling back to the first when it is null.
        return second?.Id == null && first != null && first.Confidence > (second?.Confidence ?? 0) ? first : second ?? first;
    }

    private Evidence? Read(Mat image, Rectangle area, float scale, bool tooltip, string? preferred = null, bool clean = false, bool accurate = false)
    {
        area = Rectangle.Intersect(area, new Rectangle(0, 0, image.Width, image.Height));
        // Areas clipped below 12 by 6 px are too small to read.
        if (area.Width < 12 || area.Height < 6) return null;
        Warm();
        if (engine == null) { Readings.Add(new { type = "name_reader_unavailable", unavailable }); return null; }
        // This engine is built on first use here without the load-failure handling Warm has.
        if ((tooltip || accurate) && titleEngine == null) { titleEngine = new TesseractEngine(data, "eng_best", EngineMode.LstmOnly); titleEngine.SetVariable("user_defined_dpi", "150"); }
        var activeEngine = tooltip || accurate ? titleEngine! : engine;
        using var region = new Mat(image, new Rect(area.X, area.Y, area.Width, area.Height));
        using var grayRaw = region.CvtColor(ColorConversionCodes.BGR2GRAY);
        // Upscales by 3/scale so text reaches the same size at any UI scale, e.g. scale 1.5 gives
        // a factor of 2.
        using var gray = grayRaw.Resize(new Size(), 3 / scale, 3 / scale, InterpolationFlags.Cubic);
        Evidence? keyConflict = null;
        var counts = new Dictionary<string, int>();
        var readings = new Dictionary<string, (Evidence Evidence, int Count)>();
        // Order matters because names that are not voted on return from the first pass that
        // matches; 0 means inverted grayscale with no threshold, and the others turn pixels at or
        // below the threshold white and brighter ones black.
        foreach (var threshold in new[] { 130, 160, 0, 145, 180, 110 })
        {
            using var thresholded = threshold == 0 ? gray.Clone() : gray.Threshold(threshold, 255, ThresholdTypes.BinaryInv);
            if (threshold == 0) Cv2.BitwiseNot(thresholded, thresholded);
            if (clean)
            {
                // Dark glyph pixels become white in this mask.
                using var contentMask = thresholded.Threshold(128, 255, ThresholdTypes.BinaryInv);
                using var content = Mat.Zeros(contentMask.Size(), MatType.CV_8UC1).ToMat();
                foreach (var component in contentMask.FindContoursAsArray(RetrievalModes.External, ContourApproximationModes.ApproxSimple).Select(Cv2.BoundingRect))
                {
                    // Keeps only components starting within the top 12 px, 3 to 42 px tall and at
                    // most 54 px wide; everything else is erased before the mask is inverted back.
                    if (component.Y <= 12 && component.Height >= 3 && component.Height <= 42 && component.Width <= 54)
                    {
                        using var part = new Mat(contentMask, component);
                        using var target = new Mat(content, component);
                        part.CopyTo(target);
                    }
                }
                Cv2.BitwiseNot(content, thresholded);
            }
            // Give Tesseract room on all sides of the text.
            using var padded = thresholded.CopyMakeBorder(12, 12, 12, 12, BorderTypes.Constant, new Scalar(255));
            using var bitmapOut = BitmapConverter.ToBitmap(padded);
            using var pix = PixConverter.ToPix(bitmapOut);
            // Tooltip names may wrap, so they are read as a block; labels are read as a single
            // line.
            using var page = activeEngine.Process(pix, tooltip ? PageSegMode.SingleBlock : PageSegMode.SingleLine);
            var text = Regex.Replace(page.GetText(), @"\s+", " ").Trim();
            // Mean confidence is on a 0 to 1 scale; word confidences are divided by 100 below to
            // match.
            var confidence = page.GetMeanConfidence();
            if (!tooltip)
            {
                var words = new List<string>();
                var wordConfidences = new List<float>();
                using (var iterator = page.GetIterator())
                {
                    iterator.Begin();
                    do
                    {
                        var word = iterator.GetText(PageIteratorLevel.Word)?.Trim();
                        // Skips words without letters or digits, and a leading one- or
                        // two-character word made only of i, I, l, | or y while no word has been
                        // kept yet.
                        if (!string.IsNullOrEmpty(word) && Key(word).Length != 0 && (words.Count != 0 || !Regex.IsMatch(word, "^[iIl|y]{1,2}$")))
                        {
                            words.Add(word);
                            wordConfidences.Add(iterator.GetConfidence(PageIteratorLevel.Word) / 100f);
                        }
                    }
                    while (iterator.Next(PageIteratorLevel.Word));
                    if (words.Count > 0)
                    {
                        text = string.Join(" ", words);
                        // Text and confidence then come from the kept words only.
                        confidence = wordConfidences.Average();
                    }
                }
            }
            var key = Key(text);
            var source = tooltip ? "tooltip_name" : "inventory_label";
            Readings.Add(new { type = source, text, confidence, threshold, bounds = new[] { area.Left, area.Top, area.Right, area.Bottom } });
            // Any exact short-name hit at 0.45 or more is remembered as an unresolved fallback,
            // replaced only by a reading at least as confident.
            if (!tooltip && confidence >= .45f && confidence >= (keyConflict?.Confidence ?? 0) && shortNames.TryGetValue(key, out var sameShort))
                keyConflict = new Evidence(null, text, confidence, source, [area.Left, area.Top, area.Right, area.Bottom], sameShort.Select(e => e.Id).ToArray());
            // Minimum confidence is 0.65 for tooltips, 0.7 for three-character label keys and 0.8
            // otherwise; '@' text is rejected on the accurate engine.
            if (key.Length < 3 || confidence < (tooltip ? .65f : key.Length < 4 ? .7f : .8f) || ((tooltip || accurate) && text.Contains('@'))) continue;
            counts[key] = counts.GetValueOrDefault(key) + 1;
            // A short, less than 0.9 confident label key needs a second pass reading the same key
            // before it is used.
            if (!tooltip && key.Length < 4 && confidence < 0.9f && counts[key] < 2) continue;
            var names = tooltip ? fullNames : shortNames;
            // Only tooltips fall back to fuzzy full-name matching; labels need an exact key apart
            // from the cases below.
            if (!names.TryGetValue(key, out var found) && tooltip) { found = FullName(text); }
            if (found == null)
            {
                if (!tooltip && key.Length >= 6 && confidence >= .85f)
                {
                    // A unique name extending the key by one to four letters is only recorded as
                    // an unresolved fallback.
                    var prefixes = names.Where(p => p.Key.StartsWith(key, StringComparison.Ordinal) && p.Key.Length > key.Length && p.Key.Length <= key.Length + 4 && p.Key[key.Length..].All(char.IsLetter)).ToArray();
                    if (prefixes.Length == 1) keyConflict = new Evidence(null, text, confidence, source, [area.Left, area.Top, area.Right, area.Bottom], prefixes[0].Value.Select(e => e.Id).ToArray());
                }
                // On repeated confident clean reads, a unique name of equal length with the same
                // first three characters and digits that differs in exactly one position is
                // accepted as the item.
                var family = clean && !tooltip && key.Length >= 6 && confidence >= .85f && counts[key] >= 2 ? names.Where(p => p.Key.Length == key.Length && p.Key.StartsWith(key[..3], StringComparison.Ordinal) && new string(p.Key.Where(char.IsDigit).ToArray()) == new string(key.Where(char.IsDigit).ToArray()) && p.Key.Zip(key).Count(pair => pair.First != pair.Second) == 1).ToArray() : [];
                if (family.Length == 1)
                {
                    found = family[0].Value;
                    source = "inventory_label_consensus";
                }
                else
                {
                    var wider = !tooltip && key.Length >= 5 && confidence >= .85f && key.Any(char.IsDigit)
                        ? names.Where(p => p.Key.Length == key.Length + 1 && p.Key.StartsWith(key, StringComparison.Ordinal)).ToArray() : [];
                    // A unique name one character longer for a key with digits is likewise only a
                    // fallback.
                    if (wider.Length == 1) keyConflict = new Evidence(null, text, confidence, source, [area.Left, area.Top, area.Right, area.Bottom], wider[0].Value.Select(e => e.Id).ToArray());
                    // OCR can drop the label's last character (`Knive` → `Knives`).
                    // Accept it only for repeated confident reads without digits.
                    var inserted = !tooltip && key.Length >= 6 && !key.Any(char.IsDigit) && confidence >= .85f && counts[key] >= 2
                        ? names.Where(p => p.Key.Length == key.Length + 1 && p.Key.StartsWith(key, StringComparison.Ordinal)).ToArray() : [];
                    if (inserted.Length != 1) continue;
                    found = inserted[0].Value;
                }
            }
            if (found.Length == 0) continue;
            string? ocrId = null;
            // A label read with '@' in place of digits confirms the preferred item
            // when it matches its short name character by character.
            if (!tooltip && text.Contains('@') && preferred != null)
            {
                var prior = items.FirstOrDefault(i => i.Id == preferred);
                // Keeps '@' here instead of mapping it to zero, so "x@2" matches a preferred short
                // name "x12" position by position.
                var textKey = new string(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '@').ToArray());
                var shortKey = prior == null ? "" : Key(prior.ShortName);
                if (textKey.Length == shortKey.Length && textKey.Zip(shortKey).All(p => p.First == p.Second || p.First == '@' && char.IsDigit(p.Second)))
                    ocrId = preferred;
            }
            if (preferred != null && found.Any(e => e.Id == preferred)) ocrId = preferred;
            // The preferred item may also be a longer variant of a found name.
            else if (preferred != null)
            {
                var prior = items.FirstOrDefault(i => i.Id == preferred);
                // E.g. a found name "X" confirms a preferred "X Default".
                if (prior != null && found.Any(e => prior.Name.StartsWith(e.Name + " ", StringComparison.OrdinalIgnoreCase))) ocrId = preferred;
            }
            // Without a preferred match, only a single candidate resolves; several leave Id null.
            if (ocrId == null && found.Length == 1) ocrId = found[0].Id;
            // Votes starts as the number of passes that read this key.
            var evidence = new Evidence(ocrId, text, confidence, source, [area.Left, area.Top, area.Right, area.Bottom], found.Select(e => e.Id).ToArray(), counts[key]);
            // Tooltips and names with numbers or keys are decided by a vote
            // across thresholds instead of the first match.
            if (ocrId != null && (tooltip || key.Any(char.IsDigit) || found.Any(e => e.Name.Any(char.IsDigit) || Regex.IsMatch(e.Name, @"\bkey\b", RegexOptions.IgnoreCase))))
            {
                var current = readings.GetValueOrDefault(ocrId);
                // Per id, keeps the most confident evidence and counts the passes that chose it.
                readings[ocrId] = (current.Evidence != null && current.Evidence.Confidence > evidence.Confidence ? current.Evidence : evidence, current.Count + 1);
                continue;
            }
            // Other names return at once; an unresolved one becomes the fallback.
            if (ocrId != null) return evidence;
            keyConflict = evidence;
        }
        var tally = readings.Values.OrderByDescending(v => v.Count).ToArray();
        // A winner needs at least two votes and strictly more than the runner-up, e.g. 3 to 1 wins
        // while 2 to 2 does not.
        if (tally.Length != 0 && tally[0].Count >= 2 && (tally.Length == 1 || tally[0].Count > tally[1].Count)) return tally[0].Evidence with { Votes = tally[0].Count };
        // Otherwise the candidates of all tallied ids are merged into an unresolved conflict,
        // which also covers a single id with only one vote.
        if (tally.Length != 0) return tally[0].Evidence with { Id = null, Source = "name_reading_conflict", Candidates = tally.SelectMany(v => v.Evidence.Candidates).Distinct().ToArray() };
        // Reached when no pass produced a voted id; the result may be null.
        return keyConflict;
    }
}
