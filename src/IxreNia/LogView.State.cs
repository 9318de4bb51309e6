/*
 * Holds the log view's shared static state and the UI components that feed it. The state covers
 * colors and column widths, sprite and text caches, regexes for rich-text tags, links and numbers,
 * and small classes describing map snapshots and tax losses. Spine poses are rendered into sprites
 * through temporary render textures. MapMesh draws flat triangles for the map, MapZoom scales and
 * recenters it, and MapHover polls input each frame. MapHover.Update lets LogView.TickSeek and
 * TickPlay claim the frame first, then handles arrow-key stepping, panning and hover reporting, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fams;
using Items.Craft;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxreNia
{
    internal static partial class LogView
    {
        internal static readonly Color TextColor = Utility.LWFApp.LWFColors.WHITE_COLOR;
        internal static readonly Color DimColor = Utility.LWFApp.LWFColors.DESC_COLOR;
        internal static readonly Color HeadColor = Utility.LWFApp.LWFColors.HEADER_COLOR;
        internal static readonly Color LoseColor = Utility.LWFApp.LWFColors.RED_COLOR;
        internal static readonly Color WinColor = Utility.LWFApp.LWFColors.ORANGE_COLOR;
        internal static readonly Color SelectedColor = new Color(1f, 1f, 1f, 0.12f);
        internal static readonly Color ClearColor = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// CategoryKeys and CategoryColors are parallel arrays: entry i of one goes with entry i of
        /// the other, so "YouLose" pairs with LoseColor and both must keep the same order and
        /// length.
        /// </summary>
        private static readonly string[] CategoryKeys = { "DebtRepaid", "YouLose", "AbortGame" };
        private static readonly Color[] CategoryColors = { WinColor, LoseColor, DimColor };
        /// <summary>
        /// These widths are mutable statics, so a change persists for every later use of the view
        /// in the process.
        /// </summary>
        internal static float _modeWidth = 200f;
        internal static float _difficultyWidth = DifficultyWidth;
        internal static float _resultWidth = 150f;

        private static readonly Dictionary<string, Sprite> PactSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Pact text lookups ignore case, while RedrawnPacts and PactArtNoted compare keys
        /// ordinally.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> PactTexts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> RedrawnPacts = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Captures the whole link target including its prefix, e.g. "&lt;link=Summon-Ab12&gt;"
        /// yields "Summon-Ab12"; a target with any other character after the prefix does not match.
        /// </summary>
        private static readonly Regex SummonLink = new Regex(@"<link=(Summon-[A-Za-z0-9]+)>");
        private static readonly HashSet<string> PactArtNoted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Parses kind as a CrafterKind enum name, maps it to a family type and returns that
        /// family's head; a null, unknown or otherwise failing kind yields null instead of
        /// throwing.
        /// </summary>
        private static Sprite CrafterHead(string kind)
        {
            try
            {
                var crafter = (CrafterKind)Enum.Parse(typeof(CrafterKind), kind);
                return FamHead((int)FamTypes.GetFamTypeFromCrafterKind(crafter));
            }
            catch (Exception) { return null; }
        }

        // family head by summon ID
        private static Sprite FamHeadByID(string id)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            try
            {
                // Drops the seven-character "Summon-" prefix, so "Summon-X" and "X" resolve to the
                // same tag.
                var key = id.StartsWith("Summon-", StringComparison.Ordinal) ? id.Substring(7) : id;
                EditIfFamAdd.FamType fam = FamTypes.GetFamTypeFromTagID(key);
                // FamType.None means no family matched, which also gives null.
                return fam == EditIfFamAdd.FamType.None ? null : FamHead((int)fam);
            }
            catch (Exception) { return null; }
        }

        private static Sprite InfoSprite(string id)
        {
            // Prefers a family head and only falls back to AnySprite with the same id when that
            // returns null.
            return FamHeadByID(id) ?? AnySprite(id);
        }

        private sealed class MapLand { public int X; public int Y; public int Biome; public bool Own; }
        private sealed class MapRate { public int Kind; public string Id; public float PerSec; }
        /// <summary>
        /// Type and Text start empty rather than null.
        /// </summary>
        private sealed class MapDemand { public string Id; public int Current; public int Goal; public string Type = ""; public string Text = ""; }
        /// <summary>
        /// Rarity and Patron start at -1 rather than 0. Id, Reward and Description start empty, and
        /// every list is allocated up front. Link is paired with the HasLink flag.
        /// </summary>
        private sealed class MapObj
        {
            public string Kind;
            public string Name;
            public string Id = "";
            public string Recipe;
            public string Reward = "";
            public string Description = "";
            public int Fam;
            public int Rarity = -1;
            public int Dir;
            public int Harvest;
            public bool HasLink;
            public Vector2Int Link;
            public int RewardCount;
            public int Patron = -1;
            public bool Done;
            public float Speed;
            public float RecipeTime;
            public List<Vector2Int> Cells = new List<Vector2Int>();
            public List<MapDemand> Demands = new List<MapDemand>();
            public List<MapRate> Rates = new List<MapRate>();
            public List<string> Enchants = new List<string>();
            public List<KeyValuePair<string, int>> RecipeIngredients = new List<KeyValuePair<string, int>>();
            public string RecipeResult;
            public int RecipeResultCount;
        }
        /// <summary>
        /// One snapshot of the map at Time: the Repaid value plus its lands and objects.
        /// </summary>
        private sealed class MapShot
        {
            public float Time;
            public int Repaid;
            public List<MapLand> Lands = new List<MapLand>();
            public List<MapObj> Objs = new List<MapObj>();
        }
        internal static readonly Color32 EnchantColor = new Color32(255, 96, 176, 255);
        private static readonly Dictionary<string, int> PortalSpawnGoals = new Dictionary<string, int>();
        private static int _portalMultiplier = 3;

        // indexed by biome
        private static readonly Color32[] BiomeColors =
        {
            new Color32(58, 92, 60, 255), new Color32(70, 120, 130, 255), new Color32(110, 100, 90, 255),
            new Color32(96, 122, 62, 255), new Color32(70, 84, 74, 255), new Color32(120, 136, 140, 255),
            new Color32(120, 62, 50, 255)
        };
        /// <summary>
        /// Indices 0 to 3 give -x, -y, +x and +y in turn.
        /// </summary>
        private static readonly Vector2[] DirVectors = { new Vector2(-1, 0), new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1) };
        private static readonly int[] PlaySpeeds = { 25, 50, 100, 200, 400 };

        /// <summary>
        /// Group 1 is the link target and group 2 the inner text. Singleline lets the text span
        /// newlines, and the lazy match stops at the first "&lt;/link&gt;", so
        /// "&lt;link=a&gt;x&lt;/link&gt; &lt;link=b&gt;y&lt;/link&gt;" gives two matches.
        /// </summary>
        private static readonly Regex LinkPattern = new Regex("<link=([^>]+)>(.*?)</link>", RegexOptions.Singleline);
        /// <summary>
        /// A fixed display order of the seven tax resource names.
        /// </summary>
        private static readonly string[] TaxResourceOrder = { "Construction", "Grocery", "Luxury", "Fertilizer", "Chemical", "Magic", "Fuel" };
        private static readonly Dictionary<int, string> _taxSlots = new Dictionary<int, string>();
        /// <summary>
        /// Both face collections compare keys ordinally, so names that differ only in case are
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> DialogueFaces = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly HashSet<string> DialogueFaceMisses = new HashSet<string>(StringComparer.Ordinal);
        private static readonly string[] TaxDialogueEffects = { "LockRandomPatron", "NoTagRandomPatron" };
        /// <summary>
        /// Matches either a real newline or the two-character escape of a backslash followed by n,
        /// so text with escaped breaks splits the same way as text with real ones.
        /// </summary>
        private static readonly Regex LineBreak = new Regex(@"(\\n|\n)");
        /// <summary>
        /// Removes any angle-bracketed run without checking its name, unlike AnyTag and RichNames.
        /// </summary>
        private static readonly Regex RichTag = new Regex("<[^>]*>");
        /// <summary>
        /// The first alternative matches numbers with comma grouping and an optional decimal part,
        /// e.g. "1,250.5", even right after letters, as in "Lv12". The others match a lone dash
        /// with no ASCII letter or digit on either side, or one beside non-ASCII text. In "-5" only
        /// "5" matches, because the dash is followed by a digit. In "a-b" nothing matches, and in "
        /// - " the dash does.
        /// </summary>
        private static readonly Regex NumberOrHole = new Regex(@"\d[\d,]*(?:\.\d+)?|(?<![A-Za-z0-9])-(?![A-Za-z0-9])|(?<![A-Za-z0-9])-(?=[^\x00-\x7F])|(?<=[^\x00-\x7F])-(?![0-9])");
        /// <summary>
        /// Group 1 is "/" for a closing tag, group 2 the name (optionally with one "/segment"),
        /// group 3 the rest. "&lt;color=#fff&gt;" gives "", "color", "=#fff", and "&lt;/b&gt;"
        /// gives "/", "b", "".
        /// </summary>
        private static readonly Regex AnyTag = new Regex(@"<(/?)([A-Za-z_][A-Za-z0-9_\-]*(?:/[A-Za-z0-9_\-]+)?)([^>]*)>");
        /// <summary>
        /// Lookups in this set ignore case, so "B" and "b" both match.
        /// </summary>
        private static readonly HashSet<string> RichNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "u", "b", "i", "s", "size", "sprite", "link", "nobr", "align", "indent", "mark", "sub", "sup",
            "pos", "voffset", "line-height", "cspace", "font", "material", "br", "alpha", "style", "uppercase",
            "lowercase", "smallcaps", "margin", "width", "noparse", "page", "rotate", "mspace", "gradient",
            "allcaps", "font-weight"
        };
        internal static readonly Color StripeColor = new Color(1f, 1f, 1f, 0.035f);
        internal static readonly Color HoverColor = new Color(1f, 1f, 1f, 0.16f);
        private static readonly HashSet<string> _patronFilter = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, JObject> _previewJson = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Color32 StarColor = new Color32(255, 205, 70, 255);

        /// <summary>
        /// A tax item's Id and Count, with its amount per resource name.
        /// </summary>
        private sealed class TaxItem
        {
            public string Id;
            public int Count;
            public readonly Dictionary<string, int> Resources = new Dictionary<string, int>();
        }

        /// <summary>
        /// The three collections are readonly fields, so the containers stay fixed while their
        /// contents change. Patron starts at -1.
        /// </summary>
        private sealed class TaxLoss
        {
            public int Points;
            public int CancelledSales;
            public int ExtraHits;
            public string RateText;
            public int Patron = -1;
            public readonly Dictionary<string, int> Resources = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Tags = new Dictionary<string, int>();
            public readonly List<TaxItem> Items = new List<TaxItem>();
        }

        // puts the given texts in place of the numbers and lone dashes, in order; the rest keep their text
        private sealed class NumberFill
        {
            public string[] replace;
            /// <summary>
            /// index is never reset inside Fill, so a second Fill on the same instance continues
            /// from where the first stopped.
            /// </summary>
            public int index;

            public string Fill(string text)
            {
                return NumberOrHole.Replace(text, m =>
                {
                    // index advances on every match, even when no replacement is used. With
                    // replace {"7", null} and "3 - 4 -", "3" becomes "7" and the other three
                    // matches keep their text, because the null entry and the exhausted array both
                    // fall back to m.Value.
                    string next = index < replace.Length ? replace[index] : null;
                    index++;
                    return next ?? m.Value;
                });
            }
        }

        /// <summary>
        /// Scales the pose so its height becomes FigureHeight, and its width follows the aspect
        /// ratio, rounded up and at least one pixel; a pose twice as tall as wide gives a texture
        /// half FigureHeight wide. The 0.001 floor keeps a zero-height pose from dividing by zero.
        /// </summary>
        private static Sprite RenderFigure(SpineFigure.Pose pose)
        {
            float scale = FigureHeight / Mathf.Max(0.001f, pose.Height);
            int width = Mathf.Max(1, Mathf.CeilToInt(pose.Width * scale));
            int height = FigureHeight;
            RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previous target is restored in the finally block, so other rendering keeps its
            // target even if drawing throws.
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = rt;
                GL.Clear(true, true, Color.clear);
                // PushMatrix and PopMatrix keep GL's matrix stack balanced around the pixel
                // matrix.
                GL.PushMatrix();
                try
                {
                    // Maps one unit to one pixel with the origin at the bottom-left of the target.
                    GL.LoadPixelMatrix(0f, width, 0f, height);
                    SpineFigure.Draw(pose, scale, 0f, 0f);
                }
                finally { GL.PopMatrix(); }
                // ReadPixels copies from the active render texture, so it must run before the
                // finally block switches back to prev.
                tex.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                tex.Apply(false, false);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            // HideAndDontSave keeps the texture out of the hierarchy, out of saved scenes and out
            // of Resources.UnloadUnusedAssets.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            // Centered pivot at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Captures the square of pose units with its lower-left corner at (x, y) and edge side
        /// into a size-by-size texture. The draw offset is (MinX - x) times the scale, so with MinX
        /// 0, x 1, side 2 and size 64 the scale is 32 and the figure shifts 32 pixels left compared
        /// with RenderFigure's zero offset.
        /// </summary>
        private static Sprite RenderRegion(SpineFigure.Pose pose, float x, float y, float side, int size)
        {
            // parts outside the square are clipped
            float scale = size / Mathf.Max(0.001f, side);
            RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = rt;
                GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                try
                {
                    GL.LoadPixelMatrix(0f, size, 0f, size);
                    // Anything outside the square is clipped.
                    SpineFigure.Draw(pose, scale, (pose.MinX - x) * scale, (pose.MinY - y) * scale);
                }
                finally { GL.PopMatrix(); }
                tex.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                tex.Apply(false, false);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private sealed class Figure { public Sprite Sprite; public bool Flip; }
        private static readonly Dictionary<int, Sprite> FigureSprites = new Dictionary<int, Sprite>();
        private static readonly HashSet<int> FigureFailed = new HashSet<int>();
        private static readonly Dictionary<int, Sprite> HeadSprites = new Dictionary<int, Sprite>();

        // a head slot or bone name
        private static bool IsHeadPart(string name)
        {
            // The match is exact and case-sensitive: "f_head", "head" or any path ending in
            // "/head" counts, while "Head" and "f_head2" do not, and null gives false.
            return name != null && (name == "f_head" || name.EndsWith("/head", StringComparison.Ordinal) || name == "head");
        }
    }

    /// <summary>
    /// Forwards pointer enter and exit to LogView, passing itself with its background Image, base
    /// color and RunSummary.
    /// </summary>
    internal sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image Back;
        public Color Base;
        public RunSummary Run;
        public void OnPointerEnter(PointerEventData e) { LogView.OnRowEnter(this); }
        public void OnPointerExit(PointerEventData e) { LogView.OnRowExit(this); }
    }

    // flat vertex-colored triangles drawn in the rect's pixel space
    internal sealed class MapMesh : MaskableGraphic
    {
        /// <summary>
        /// Vertex cap, checked before each triangle; a triangle that would pass it is dropped
        /// without notice.
        /// </summary>
        private const int Limit = 64000;
        /// <summary>
        /// Three points per triangle and one color per triangle, so _colors always holds a third as
        /// many entries as _points.
        /// </summary>
        private readonly List<Vector2> _points = new List<Vector2>();
        private readonly List<Color32> _colors = new List<Color32>();

        internal void Triangle(Vector2 a, Vector2 b, Vector2 c, Color32 color)
        {
            if (_points.Count + 3 > Limit) { return; }
            _points.Add(a); _points.Add(b); _points.Add(c);
            // Marking vertices dirty makes the UI rebuild the mesh through OnPopulateMesh.
            _colors.Add(color); SetVerticesDirty();
        }

        /// <summary>
        /// Ten points alternate outer and inner radius, starting at -π/2, which OnPopulateMesh's
        /// downward y flip puts at the top. They are joined by a fan of ten triangles, 30 vertices
        /// in all.
        /// </summary>
        internal void Star(Vector2 mid, float outer, float inner, Color32 color)
        {
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI * 2f * i / 10f - Mathf.PI / 2f;
                float rad = i % 2 == 0 ? outer : inner;
                pts[i] = mid + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
            }
            for (int i = 0; i < 10; i++) { Triangle(mid, pts[i], pts[(i + 1) % 10], color); }
        }

        /// <summary>
        /// A sixteen-triangle fan. The last step reaches angle 2π and closes back on the starting
        /// point.
        /// </summary>
        internal void Disc(Vector2 mid, float radius, Color32 color)
        {
            Vector2 prev = mid + new Vector2(radius, 0f);
            for (int i = 1; i <= 16; i++)
            {
                float a = Mathf.PI * 2f * i / 16f;
                Vector2 next = mid + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                Triangle(mid, prev, next, color); prev = next;
            }
        }

        internal void Quad(float x, float y, float w, float h, Color32 color)
        {
            Vector2 a = new Vector2(x, y), b = new Vector2(x + w, y), c = new Vector2(x + w, y + h), d = new Vector2(x, y + h);
            // Both triangles share the diagonal a–c.
            Triangle(a, b, c, color); Triangle(c, d, a, color);
        }

        /// <summary>
        /// Top and bottom strips span the full width, and the side strips are shortened by thick at
        /// each end so corners are not drawn twice. With w and h 10 and thick 1, this gives two
        /// 10×1 strips and two 1×8 strips.
        /// </summary>
        internal void Frame(float x, float y, float w, float h, float thick, Color32 color)
        {
            Quad(x, y, w, thick, color);
            Quad(x, y + h - thick, w, thick, color);
            Quad(x, y + thick, thick, h - thick * 2f, color);
            Quad(x + w - thick, y + thick, thick, h - thick * 2f, color);
        }

        internal void Line(Vector2 a, Vector2 b, float width, Color32 color)
        {
            Vector2 d = b - a;
            // Segments shorter than 0.1 are skipped before Normalize.
            if (d.sqrMagnitude < 0.01f) { return; }
            d.Normalize();
            // n is perpendicular to the segment and half the width long, so the two triangles form
            // a rectangle of the full width.
            Vector2 n = new Vector2(-d.y, d.x) * (width * 0.5f);
            Triangle(a - n, a + n, b + n, color);
            Triangle(b + n, b - n, a - n, color);
        }

        /// <summary>
        /// Draws a triangle centered in the size box: the tip is 0.34·size ahead along direction,
        /// and the base is 0.14·size behind and 0.48·size wide. direction is used as given, so a
        /// non-unit vector also scales the arrow.
        /// </summary>
        internal void Arrow(float x, float y, float size, Vector2 direction, Color32 color)
        {
            Vector2 mid = new Vector2(x + size * 0.5f, y + size * 0.5f);
            Vector2 side = new Vector2(-direction.y, direction.x);
            Triangle(mid + direction * (size * 0.34f), mid - direction * (size * 0.14f) + side * (size * 0.24f),
                mid - direction * (size * 0.14f) - side * (size * 0.24f), color);
        }

        /// <summary>
        /// Rebuilds the mesh from scratch. Point (x, y) becomes (xMin + x, yMax - y), so mesh y
        /// grows downward from the rect's top edge.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            for (int i = 0; i + 2 < _points.Count; i += 3)
            {
                Color32 c = _colors[i / 3];
                for (int k = 0; k < 3; k++)
                {
                    Vector2 v = _points[i + k];
                    vh.AddVert(new Vector3(r.xMin + v.x, r.yMax - v.y, 0f), c, Vector4.zero);
                }
                // vh was cleared, so vertex indices equal positions in _points; any trailing
                // incomplete triple is skipped by the loop test.
                vh.AddTriangle(i, i + 1, i + 2);
            }
        }
    }

    // scroll zooms toward the cursor; a double left-click centers the nearest land,
    // a double right-click resets the view
    internal sealed class MapZoom : MonoBehaviour, IScrollHandler, IPointerClickHandler
    {
        internal RectTransform Content;
        internal GameObject Icons;
        internal GameObject Symbols;
        internal float Min = 0.1f;
        internal float Max = 2f;
        internal float IconScale = 0.7f;
        /// <summary>
        /// Nearest-land targets for a double left-click, in the content's unscaled coordinates.
        /// </summary>
        internal List<Vector2> LandCenters;

        internal Action Reset;
        /// <summary>
        /// -1 means no pending first click, since unscaledTime minus -1 is always at least one
        /// second.
        /// </summary>
        private float _lastClick = -1f;

        /// <summary>
        /// Icons stay active only at or above IconScale and Symbols only below it. SetActive is
        /// called only when the state actually changes.
        /// </summary>
        internal void Apply()
        {
            if (Content == null) { return; }
            bool detail = Content.localScale.x >= IconScale;
            if (Icons != null && Icons.activeSelf != detail) { Icons.SetActive(detail); }
            if (Symbols != null && Symbols.activeSelf == detail) { Symbols.SetActive(!detail); }
        }

        public void OnScroll(PointerEventData data)
        {
            if (Content == null) { return; }
            float old = Content.localScale.x;
            // A positive y delta zooms in by 1.2 and anything else zooms out by the same factor,
            // clamped to [Min, Max].
            float scale = Mathf.Clamp(old * (data.scrollDelta.y > 0f ? 1.2f : 1f / 1.2f), Min, Max);
            // At a clamp limit nothing changes, so the position is left alone.
            if (Mathf.Approximately(old, scale)) { return; }
            RectTransform view = transform as RectTransform;
            Vector2 point;
            // If the pointer cannot be mapped, zooming centers on the view's local origin.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(view, data.position, data.pressEventCamera, out point)) { point = Vector2.zero; }
            Vector2 mouse = new Vector2(point.x - view.rect.xMin, point.y - view.rect.yMax);
            Vector2 anchor = Content.anchoredPosition;
            // world is the unscaled content point under the cursor. Setting the new anchor to
            // mouse - world·scale keeps it there: with old 1, scale 1.2, mouse (100, -50) and
            // anchor zero, world is (100, -50) and the new anchor is (-20, 10).
            Vector2 world = (mouse - anchor) / old;
            Content.localScale = new Vector3(scale, scale, 1f);
            Content.anchoredPosition = mouse - world * scale;
            Apply();
        }

        public void OnPointerClick(PointerEventData data)
        {
            if (Content == null) { return; }
            // dragging the map must not count as half of a double click
            bool dragged = data.dragging || (data.pressPosition - data.position).sqrMagnitude > 36f;
            float now = Time.unscaledTime;
            // A pair needs the same button twice within 0.4 seconds of unscaled time.
            bool pair = !dragged && data.button == _lastButton && now - _lastClick < 0.4f;
            // After a drag or a completed pair the stored time is cleared, so a third quick click
            // cannot pair with the second.
            _lastClick = dragged || pair ? -1f : now; _lastButton = data.button;
            if (!pair) { return; }
            if (data.button == PointerEventData.InputButton.Right)
            {
                if (Reset != null) { Reset(); }
                return;
            }
            if (data.button != PointerEventData.InputButton.Left) { return; }
            RectTransform view = transform as RectTransform;
            Vector2 point;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(view, data.position, data.pressEventCamera, out point)) { return; }
            float scale = Content.localScale.x;
            // Centering always zooms to Max, whatever the current scale.
            float centeredScale = Max;
            Vector2 mouse = new Vector2(point.x - view.rect.xMin, point.y - view.rect.yMax);
            Vector2 world = (mouse - Content.anchoredPosition) / scale;
            // Snaps to the land center nearest by squared distance, keeping the earliest on ties.
            // With no centers, the clicked point itself is centered.
            if (LandCenters != null && LandCenters.Count > 0)
            {
                Vector2 nearest = LandCenters[0];
                for (int i = 1; i < LandCenters.Count; i++)
                {
                    if ((LandCenters[i] - world).sqrMagnitude < (nearest - world).sqrMagnitude) { nearest = LandCenters[i]; }
                }
                world = nearest;
            }
            // The view's middle is measured from its top-left with y negative downward, the same
            // frame as mouse.
            Vector2 center = new Vector2(view.rect.width * 0.5f, -view.rect.height * 0.5f);
            Content.localScale = new Vector3(centeredScale, centeredScale, 1f);
            Content.anchoredPosition = center - world * centeredScale;
            Apply();
        }

        // button of the previous click
        private PointerEventData.InputButton _lastButton;
    }

    internal sealed class SeekBar : MonoBehaviour, IPointerDownHandler
    {
        public void OnPointerDown(PointerEventData e) { LogView.OnSeekDown(); }
    }

    // reports the cell under the cursor, steps with the arrow keys and pans
    // ten cells at a time with the move input
    internal sealed class MapHover : MonoBehaviour
    {
        /// <summary>
        /// A pan step covers ten cells. A held direction repeats after 0.35 seconds and then every
        /// 0.12 seconds.
        /// </summary>
        private const int PanCells = 10;
        private const float RepeatWait = 0.35f;
        private const float RepeatEvery = 0.12f;

        internal RectTransform Content;
        internal float Cell = 28f;
        /// <summary>
        /// OriginX and TopY are the cell coordinates of the content's left column and top row.
        /// </summary>
        internal int OriginX;
        internal int TopY;
        internal Action<int, int> Show;
        internal Action<int> Step;
        private int _lastX = int.MinValue;
        private int _lastY = int.MinValue;
        private Vector2 _held;
        private float _nextRepeat;
        /// <summary>
        /// MaxValue never equals a computed cell or the MinValue off-map marker, so the next
        /// Refresh reports again even if the cursor has not moved.
        /// </summary>
        internal void Invalidate() { _lastX = int.MaxValue; _lastY = int.MaxValue; }

        private void Pan(Keyboard kb)
        {
            if (Content == null) { return; }
            Vector2 key = MoveInput(kb);
            // Each axis is reduced to -1, 0 or 1 at a 0.5 threshold, so diagonals pan both axes at
            // once.
            Vector2 step = new Vector2(key.x > 0.5f ? 1f : key.x < -0.5f ? -1f : 0f,
                key.y > 0.5f ? 1f : key.y < -0.5f ? -1f : 0f);
            // Releasing clears _held, so the next press pans at once.
            if (step == Vector2.zero) { _held = step; return; }
            float now = Time.unscaledTime;
            if (step != _held) { _held = step; _nextRepeat = now + RepeatWait; }
            else if (now >= _nextRepeat) { _nextRepeat = now + RepeatEvery; }
            else { return; }
            // The offset is subtracted, so pressing right moves the content left. It is scaled by
            // zoom, so with Cell 28 and scale 0.5 a step moves 140 units.
            Content.anchoredPosition -= step * (PanCells * Cell * Content.localScale.x);
        }

        // the game's own move action reads the rebound keys and the gamepad
        private static Vector2 MoveInput(Keyboard kb)
        {
            try
            {
                // When the action exists, its result is returned even if zero, and the WASD
                // fallback is not reached.
                var a = Input.PlayerAction.PlayerActionMap.Instance.GetMoveAction();
                if (a != null)
                {
                    // An enabled action with a reading longer than 0.1 wins outright.
                    if (a.enabled && a.ReadValue<Vector2>().sqrMagnitude > 0.01f) { return a.ReadValue<Vector2>(); }
                    Vector2 axis = Vector2.zero;
                    // Otherwise the named parts of its bindings are scanned for pressed buttons,
                    // even when the action is disabled. Opposite keys cancel, and the sum is not
                    // normalized.
                    foreach (var b in a.bindings)
                    {
                        if (b.isComposite || string.IsNullOrEmpty(b.effectivePath)) { continue; }
                        if (!(InputSystem.FindControl(b.effectivePath) is UnityEngine.InputSystem.Controls.ButtonControl c) || !c.isPressed) { continue; }
                        string n = (b.name ?? "").ToLowerInvariant();
                        if (n == "up") { axis.y += 1f; } else if (n == "down") { axis.y -= 1f; }
                        else if (n == "left") { axis.x -= 1f; } else if (n == "right") { axis.x += 1f; }
                    }
                    return axis;
                }
            }
            catch (Exception) { }
            // Reached on a null action or any exception; reads W, A, S and D directly.
            if (kb == null) { return Vector2.zero; }
            Vector2 fallback = Vector2.zero;
            if (kb.wKey.isPressed) { fallback.y += 1f; }
            if (kb.sKey.isPressed) { fallback.y -= 1f; }
            if (kb.aKey.isPressed) { fallback.x -= 1f; }
            if (kb.dKey.isPressed) { fallback.x += 1f; }
            return fallback;
        }

        private void Update()
        {
            // Seeking and then playback may claim the frame, in which case stepping, panning and
            // hover are skipped.
            if (LogView.TickSeek()) { return; }
            if (LogView.TickPlay()) { return; }
            Keyboard kb = Keyboard.current;
            if (kb != null && Step != null)
            {
                // A left or right arrow press steps by one and skips panning and hover for that
                // frame.
                if (kb.leftArrowKey.wasPressedThisFrame) { Step(-1); return; }
                if (kb.rightArrowKey.wasPressedThisFrame) { Step(1); return; }
            }
            Pan(kb);
            Refresh();
        }

        internal void Refresh()
        {
            // A cell is computed only when the cursor is inside this component's rect and maps
            // into Content; otherwise Show receives (MinValue, MinValue).
            if (Content == null || Show == null) { return; }
            Mouse mouse = Mouse.current;
            if (mouse == null) { return; }
            Vector2 screen = mouse.position.ReadValue();
            int cellX = int.MinValue;
            int cellY = int.MinValue;
            if (RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, screen, null) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(Content, screen, null, out Vector2 local))
            {
                Rect r = Content.rect;
                cellX = OriginX + Mathf.FloorToInt((local.x - r.xMin) / Cell);
                // Rows count down from TopY: with Cell 28, a point 70 right of the left edge and
                // 30 below the top is column OriginX + 2, row TopY - 1.
                cellY = TopY - Mathf.FloorToInt((r.yMax - local.y) / Cell);
            }
            // Only a changed cell is reported. Since the fields start at MinValue, a cursor off
            // the map sends nothing on the first Refresh.
            if (cellX == _lastX && cellY == _lastY) { return; }
            // The last cell is stored before Show runs, so a Show that throws is not retried for
            // the same cell.
            _lastX = cellX; _lastY = cellY;
            try { Show(cellX, cellY); }
            catch (Exception) { }
        }
    }
}
