// Stand-in for RatEye, the Escape from Tarkov screen recognition library of the real program: only the
// members BraroTo.Scanner calls, written from those calls, with OpenCvSharp doing the image work.
// Reference icons are PNG files named <item id>.png, 63 * cells + 1 px a side, transparent where the item
// is not; on screen a cell is 63 * Scale px, bounded by bluish-gray grid lines one pixel wide.
using System.Drawing;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using RatEye.Processing;
using RatStash;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace RatEye
{
    public readonly record struct Vector2(int X, int Y);

    public class Config
    {
        /// <summary>
        /// Nothing in this stub reads LogDebug or LogFile, so it writes no log; RatEye writes its
        /// debug log to LogFile when LogDebug is set.
        /// </summary>
        public static bool LogDebug;

        internal IconManager IconManager = null!;
        internal Database Database = null!;

        public Path PathConfig { get; set; } = new();
        public Processing ProcessingConfig { get; set; } = new();

        public class Path
        {
            public static string LogFile = "RatEye.log";
            /// <summary>
            /// This stub never loads Tesseract, so nothing here reads this search path or
            /// TrainedData; RatEye uses them to load Tesseract and its trained data for reading
            /// text.
            /// </summary>
            public static string TesseractLibSearchPath = "";

            public string StaticIcons { get; set; } = "StaticIcons";
            public string TrainedData { get; set; } = "Data";
        }

        public class Processing
        {
            public float Scale { get; set; } = 1;
            /// <summary>
            /// This stub reads no text and never reads Language; RatEye uses it as the language for
            /// text recognition.
            /// </summary>
            public Language Language { get; set; } = Language.English;
            public bool UseCache { get; set; } = true;
            public Icon IconConfig { get; set; } = new();
            public Inventory InventoryConfig { get; set; } = new();
            public Inspection InspectionConfig { get; set; } = new();

            public class Icon
            {
                public enum ScanModes
                {
                    Accuracy,
                    Performance
                }

                public bool UseStaticIcons { get; set; }
                public bool ScanRotatedIcons { get; set; } = true;
                public ScanModes ScanMode { get; set; } = ScanModes.Accuracy;
            }

            public class Inventory
            {
                public bool OptimizeHighlighted { get; set; }
            }

            public class Inspection
            {
                public Bitmap? Marker { get; set; }
            }
        }
    }

    // The reference icons by their size in cells, each by its file path, as colour and as the mask of
    // the pixels that belong to the item.
    internal class IconManager
    {
        internal readonly Dictionary<Vector2, Dictionary<string, Mat>> StaticIcons = [];
        internal readonly Dictionary<string, Mat> Masks = [];

        internal IconManager(Config config)
        {
            if (!config.ProcessingConfig.IconConfig.UseStaticIcons)
                return;
            foreach (var path in Directory.EnumerateFiles(config.PathConfig.StaticIcons, "*.png"))
            {
                using var icon = Cv2.ImRead(path, ImreadModes.Unchanged);
                var size = new Vector2(icon.Width / 63, icon.Height / 63);
                if (!StaticIcons.TryGetValue(size, out var icons))
                    StaticIcons[size] = icons = [];
                icons[path] = icon.CvtColor(ColorConversionCodes.BGRA2BGR);
                Masks[path] = icon.ExtractChannel(3);
            }
        }
    }

    public class RatEyeEngine
    {
        public RatEyeEngine(Config config, Database database)
        {
            Config = config;
            config.Database = database;
            config.IconManager = new(config);
        }

        public Config Config { get; }

        public Inventory NewInventory(Bitmap image) => new(image, Config);

        public Inspection NewInspection(Bitmap image) => new(image, Config);
    }

    public static class BitmapExtensions
    {
        // A clamped crop is cut to the bitmap's bounds.
        public static Bitmap Crop(this Bitmap bitmap, int x, int y, int width, int height, bool clamp)
        {
            var area = new Rectangle(x, y, width, height);
            if (clamp)
                area.Intersect(new(0, 0, bitmap.Width, bitmap.Height));
            return bitmap.Clone(area, bitmap.PixelFormat);
        }
    }
}

namespace RatEye.Processing
{
    public class Inventory
    {
        private readonly Bitmap image;
        private readonly Config config;
        private readonly Lazy<(Mat Vertical, Mat Horizontal)> lines;

        internal Inventory(Bitmap image, Config config)
        {
            this.image = image;
            this.config = config;
            lines = new(FindLines);
        }

        // The grid lines, kept where they run straight for most of a cell.
        private (Mat, Mat) FindLines()
        {
            using var color = BitmapConverter.ToMat(image);
            using var hsv = color.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
            using var grid = hsv.InRange(new Scalar(100, 20, 60), new Scalar(160, 70, 165));
            var length = Math.Max(3, (int)(63 * config.ProcessingConfig.Scale * .8f));
            using var vertical = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, length));
            using var horizontal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(length, 1));
            return (grid.MorphologyEx(MorphTypes.Open, vertical), grid.MorphologyEx(MorphTypes.Open, horizontal));
        }

        // The slot under the point: from its left and top grid lines to its right and bottom ones,
        // a whole number of cells.
        public Icon? LocateIcon(Vector2 point)
        {
            var (vertical, horizontal) = lines.Value;
            var (width, height) = (vertical.Width, vertical.Height);
            int Line(Mat mask, int dx, int dy)
            {
                for (int x = point.X + dx, y = point.Y + dy; x >= 0 && y >= 0 && x < width && y < height; x += dx, y += dy)
                    if (mask.At<byte>(y, x) != 0)
                        return dx != 0 ? x : y;
                return -1;
            }
            int left = Line(vertical, -1, 0), right = Line(vertical, 1, 0);
            int top = Line(horizontal, 0, -1), bottom = Line(horizontal, 0, 1);
            if (left < 0 || right < 0 || top < 0 || bottom < 0)
                return null;
            var cell = 63 * config.ProcessingConfig.Scale;
            var size = new Vector2(right - left, bottom - top);
            var columns = Math.Round(size.X / cell);
            var rows = Math.Round(size.Y / cell);
            if (columns < 1 || rows < 1 || Math.Abs(size.X - columns * cell) > cell * .13 || Math.Abs(size.Y - rows * cell) > cell * .13)
                return null;
            return new(image.Crop(left, top, size.X, size.Y, true), new(left, top), size, config);
        }
    }

    public class Icon
    {
        private const int Padding = 4;
        private readonly Lazy<(Item? Item, float Confidence, bool Rotated, Vector2 Position, Vector2 Size)> match;

        internal Icon(Bitmap crop, Vector2 position, Vector2 size, Config config)
        {
            Position = position;
            Size = size;
            match = new(() => Match(crop, config));
        }

        public Vector2 Position { get; }
        public Vector2 Size { get; }
        public Item? Item => match.Value.Item;
        public float DetectionConfidence => match.Value.Confidence;
        public bool Rotated => match.Value.Rotated;
        public Vector2 ItemPosition => match.Value.Position;
        public Vector2 ItemSize => match.Value.Size;

        // The best match among the reference icons of this size in cells (and of the swapped size, turned
        // a quarter clockwise, when rotated icons are scanned), at the icons' own scale, over the pixels that
        // belong to the item. ItemPosition.X is measured from the crop's right edge when the item is rotated.
        private (Item?, float, bool, Vector2, Vector2) Match(Bitmap crop, Config config)
        {
            var scale = config.ProcessingConfig.Scale;
            var cells = new Vector2((int)Math.Round(Size.X / (63 * scale)), (int)Math.Round(Size.Y / (63 * scale)));
            using var color = BitmapConverter.ToMat(crop);
            using var resized = color.Resize(new Size(), 1 / scale, 1 / scale, InterpolationFlags.Area);
            using var search = resized.CopyMakeBorder(Padding, Padding, Padding, Padding, BorderTypes.Replicate);
            (Item?, float Confidence, bool, Vector2, Vector2) best = default;
            foreach (var rotated in config.ProcessingConfig.IconConfig.ScanRotatedIcons ? new[] { false, true } : [false])
            {
                var manager = config.IconManager;
                if (!manager.StaticIcons.TryGetValue(rotated ? new(cells.Y, cells.X) : cells, out var icons))
                    continue;
                foreach (var (path, icon) in icons)
                {
                    using var template = Turn(icon, rotated);
                    using var mask = Turn(manager.Masks[path], rotated);
                    if (template.Width > search.Width || template.Height > search.Height)
                        continue;
                    using var result = search.MatchTemplate(template, TemplateMatchModes.CCoeffNormed, mask);
                    // A window without contrast has no correlation; confidences stay within 0..1.
                    Cv2.PatchNaNs(result, 0);
                    Cv2.Min(result, 1, result);
                    result.MinMaxLoc(out _, out double confidence, out _, out Point at);
                    if (confidence <= best.Confidence)
                        continue;
                    var itemSize = new Vector2((int)Math.Round(template.Width * scale), (int)Math.Round(template.Height * scale));
                    var x = (int)Math.Round((at.X - Padding) * scale);
                    var y = (int)Math.Round((at.Y - Padding) * scale);
                    best = (config.Database.GetItem(System.IO.Path.GetFileNameWithoutExtension(path)), (float)confidence, rotated,
                        new(rotated ? Size.X - x - itemSize.X : x, y), itemSize);
                }
            }
            return best;
        }

        private static Mat Turn(Mat image, bool rotated)
        {
            var turned = new Mat();
            if (rotated)
                Cv2.Rotate(image, turned, RotateFlags.Rotate90Clockwise);
            else
                image.CopyTo(turned);
            return turned;
        }
    }

    /// <summary>
    /// This stub's Inspection only locates the marker by template matching and reads no text,
    /// whereas RatEye's Inspection also reads the window title by OCR to tell the item.
    /// </summary>
    public class Inspection
    {
        // The marker shows at 48/63 of its size at scale 1.
        internal Inspection(Bitmap image, Config config)
        {
            var marker = config.ProcessingConfig.InspectionConfig.Marker!;
            var scale = config.ProcessingConfig.Scale * 48f / 63f;
            using var screen = BitmapConverter.ToMat(image);
            using var markerColor = BitmapConverter.ToMat(marker);
            using var markerBgr = markerColor.CvtColor(ColorConversionCodes.BGRA2BGR);
            using var template = markerBgr.Resize(new Size((int)(marker.Width * scale), (int)(marker.Height * scale)), 0, 0, InterpolationFlags.Area);
            using var result = screen.MatchTemplate(template, TemplateMatchModes.CCoeffNormed);
            result.MinMaxLoc(out _, out double confidence, out _, out Point at);
            MarkerPosition = new(at.X, at.Y);
            MarkerConfidence = (float)confidence;
        }

        public Vector2 MarkerPosition { get; }
        public float MarkerConfidence { get; }
    }
}
