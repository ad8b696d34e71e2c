/*
 * Recolors renderers whose transforms look like climbing holds to one user-chosen color, and draws
 * a pixel-art menu for choosing that color. Refresh runs every half second through
 * InvokeRepeating: it scans all renderers, classifies them by transform names, and rebuilds the
 * tracked list. LateUpdate walks that list. For each renderer it replaces some shared materials
 * with copies, rewrites material and property-block colors, and swaps textures for repainted
 * versions. Each texture repaint moves through three stages: GPU readback on the main thread, a
 * hue shift on a thread-pool worker, then texture creation back on the main thread, with a
 * per-frame limit on starts and finishes. Menu edits call SetTarget, which bumps colorGen so
 * cached colors recompute. After 0.4 s without further edits, the config is saved and every
 * texture is queued for repainting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin("you.greenholds", "Color Holds", "1.0.0")]
[DefaultExecutionOrder(32000)]  // LateUpdate after the game has set its materials
public class GreenHolds : BaseUnityPlugin
{
    // ---------- menu ----------
    bool menuOpen;
    /// <summary>
    /// Set by the SAVE AND CLOSE button and consumed at the end of OnGUI, so the menu closes only
    /// after the whole window has handled the current event.
    /// </summary>
    bool closeRequested;
    /// <summary>
    /// Screen pixels per menu unit; every layout number in DrawMenu is multiplied by it, and it is
    /// recomputed at the start of each DrawMenu pass.
    /// </summary>
    int ps = 2;
    /// <summary>
    /// Unrounded window top-left in screen pixels; DrawMenu clamps it on screen and rounds it into
    /// ox/oy.
    /// </summary>
    Vector2 winPos = new Vector2(40f, 40f);
    /// <summary>
    /// Window height in menu units, taken from the final layout y of the previous pass, so it grows
    /// when the performance lines are shown.
    /// </summary>
    float menuH = 250f;
    /// <summary>
    /// Cursor state captured when the menu opens and restored when it closes; LateUpdate frees the
    /// cursor while the menu is open.
    /// </summary>
    CursorLockMode prevLock;
    bool prevVisible;

    /// <summary>
    /// texDirty and lastChange debounce menu edits: textures are rebuilt and settings saved only
    /// once 0.4 s have passed since the last change.
    /// </summary>
    bool texDirty;
    float lastChange;
    /// <summary>
    /// Wheel diameter, used both as the wheel texture size in pixels and as its size in menu units.
    /// </summary>
    const int WheelD = 88;

    static readonly Color colWinFill = new Color(0.035f, 0.035f, 0.045f, 1f);
    static readonly Color colWinBorder = new Color(0.82f, 0.82f, 0.84f, 1f);
    static readonly Color colRed = new Color(0.86f, 0.06f, 0.06f, 1f);
    static readonly Color colGray = new Color(0.55f, 0.55f, 0.58f, 1f);
    static readonly Color colBtnBorder = new Color(0.45f, 0.45f, 0.48f, 1f);
    static readonly Color colBtnHover = new Color(0.10f, 0.02f, 0.02f, 1f);
    static readonly Color colBtnDown = new Color(0.38f, 0.03f, 0.03f, 1f);
    static readonly Color colTrack = new Color(0.10f, 0.10f, 0.11f, 1f);

    /// <summary>
    /// Each entry is seven rows of five '0'/'1' cells separated by '|'; entry i is the glyph for
    /// charset[i], so both tables must stay in the same order.
    /// </summary>
    static readonly string[] glyphs = { // 5x7 pixel font
        "00000|00000|00000|00000|00000|00000|00000",
        "01110|10001|10001|11111|10001|10001|10001",
        "11110|10001|10001|11110|10001|10001|11110",
        "01110|10001|10000|10000|10000|10001|01110",
        "11110|10001|10001|10001|10001|10001|11110",
        "11111|10000|10000|11110|10000|10000|11111",
        "11111|10000|10000|11110|10000|10000|10000",
        "01110|10001|10000|10111|10001|10001|01111",
        "10001|10001|10001|11111|10001|10001|10001",
        "01110|00100|00100|00100|00100|00100|01110",
        "00111|00010|00010|00010|00010|10010|01100",
        "10001|10010|10100|11000|10100|10010|10001",
        "10000|10000|10000|10000|10000|10000|11111",
        "10001|11011|10101|10101|10001|10001|10001",
        "10001|11001|10101|10011|10001|10001|10001",
        "01110|10001|10001|10001|10001|10001|01110",
        "11110|10001|10001|11110|10000|10000|10000",
        "01110|10001|10001|10001|10101|10010|01101",
        "11110|10001|10001|11110|10100|10010|10001",
        "01111|10000|10000|01110|00001|00001|11110",
        "11111|00100|00100|00100|00100|00100|00100",
        "10001|10001|10001|10001|10001|10001|01110",
        "10001|10001|10001|10001|10001|01010|00100",
        "10001|10001|10001|10101|10101|11011|10001",
        "10001|10001|01010|00100|01010|10001|10001",
        "10001|10001|01010|00100|00100|00100|00100",
        "11111|00001|00010|00100|01000|10000|11111",
        "01110|10001|10011|10101|11001|10001|01110",
        "00100|01100|00100|00100|00100|00100|01110",
        "01110|10001|00001|00010|00100|01000|11111",
        "11110|00001|00001|01110|00001|00001|11110",
        "00010|00110|01010|10010|11111|00010|00010",
        "11111|10000|11110|00001|00001|10001|01110",
        "00110|01000|10000|11110|10001|10001|01110",
        "11111|00001|00010|00100|01000|01000|01000",
        "01110|10001|10001|01110|10001|10001|01110",
        "01110|10001|10001|01111|00001|00010|01100",
        "00000|00000|00000|00000|00000|01100|01100", // .
        "00000|00000|00000|00000|01100|00100|01000", // ,
        "00000|01100|01100|00000|01100|01100|00000", // :
        "00000|00000|00000|11111|00000|00000|00000", // -
        "00000|00100|00100|11111|00100|00100|00000", // +
        "01010|01010|11111|01010|11111|01010|01010", // #
        "00001|00010|00010|00100|01000|01000|10000", // /
        "00010|00100|01000|01000|01000|00100|00010", // (
        "01000|00100|00010|00010|00010|00100|01000", // )
        "11001|11010|00010|00100|01000|01011|10011", // %
        "00100|00100|00100|00100|00100|00000|00100", // !
        "01110|10001|00001|00010|00100|00000|00100", // ?
        "00000|00000|11111|00000|11111|00000|00000", // =
        "00000|00000|00000|00000|00000|00000|11111"  // _
    };
    /// <summary>
    /// Index 0 is space; TextAt skips index 0 and unknown characters, so both draw nothing but
    /// still take up a cell.
    /// </summary>
    const string charset = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,:-+#/()%!?=_";
    /// <summary>
    /// fontTex is built lazily by BuildAtlas on the first OnGUI pass with the menu open; thumbTex
    /// and wheelTex are built there too.
    /// </summary>
    Texture2D fontTex, thumbTex, wheelTex;
    int atlasW, atlasH;
    float ox, oy;            // window origin, integer pixels
    /// <summary>
    /// Immediate-mode widget identity: each widget takes the next idCounter value in draw order,
    /// and activeId names the widget currently pressed or dragged (0 for none). The widget order
    /// must be the same in every event pass.
    /// </summary>
    int idCounter, activeId;
    /// <summary>
    /// Title-bar drag state; dragOff is the grab point relative to winPos, so the window does not
    /// jump to the cursor.
    /// </summary>
    bool dragWin;
    Vector2 dragOff;

    // ---------- rendering ----------
    MaterialPropertyBlock mpb;
    /// <summary>
    /// Number of transform levels, counting the renderer itself, whose names may mark a hold.
    /// </summary>
    const int Depth = 3;
    /// <summary>
    /// Shared sentinel stored in the caches for renderers that are not holds; it is compared by
    /// reference and never added to tracked.
    /// </summary>
    static readonly Tracked Ignored = new Tracked();
    /// <summary>
    /// A name matching holdKeys makes a renderer tracked; matching paintKeys as well turns on
    /// main-texture painting, so a handhold alone is tracked without painting.
    /// </summary>
    static readonly string[] holdKeys = { "handhold", "piton", "rebar", "ladder" };
    static readonly string[] paintKeys = { "piton", "rebar", "ladder" };
    /// <summary>
    /// Order matters: ApplyBlock treats index 3 as shimmer, indexes 0 and 3 as shader-mixed colors,
    /// and Tracked.blockStates has one slot per entry.
    /// </summary>
    static readonly string[] blockNames = { "_EmissionColor", "_Color", "_BaseColor", "_ShimmerColor" };
    int[] blockIds;
    int texEpoch;     // bumped whenever a repainted texture appears
    int colorGen;     // bumped whenever the target color changes

    /// <summary>
    /// Counts Refresh calls; used to stagger reclassification and to schedule CleanPlans.
    /// </summary>
    int refreshCycle;
    /// <summary>
    /// Exponential moving averages in milliseconds of LateUpdate and Refresh time, shown in the
    /// menu.
    /// </summary>
    double msAvg;
    double refreshMs;
    /// <summary>
    /// Double buffer of classifications keyed by renderer instance id: cacheA holds the last scan
    /// and cacheB is filled by the current one, then they swap, so renderers no longer found drop
    /// out.
    /// </summary>
    Dictionary<int, Tracked> cacheA = new Dictionary<int, Tracked>();
    Dictionary<int, Tracked> cacheB = new Dictionary<int, Tracked>();
    /// <summary>
    /// Keyed by material instance id shifted left one bit, with the paint flag in bit 0, so one
    /// material gets separate plans for painted and unpainted holds.
    /// </summary>
    readonly Dictionary<long, MatPlan> plans = new Dictionary<long, MatPlan>();
    readonly Dictionary<int, PropInfo> shaderInfo = new Dictionary<int, PropInfo>();
    readonly Dictionary<int, TexEntry> texEntries = new Dictionary<int, TexEntry>();
    /// <summary>
    /// Maps a repainted texture's instance id back to its source, so a material already showing a
    /// repaint is traced to the original instead of being repainted again.
    /// </summary>
    readonly Dictionary<int, Texture> greenToSrc = new Dictionary<int, Texture>();
    readonly Queue<TexEntry> startQueue = new Queue<TexEntry>();
    readonly List<TexJob> running = new List<TexJob>();
    readonly List<PendDestroy> pendingDestroy = new List<PendDestroy>();
    readonly List<Tracked> tracked = new List<Tracked>();
    /// <summary>
    /// Reused buffers: matBuf receives each renderer's shared materials, and deadKeys holds plan
    /// keys or texture ids widened to long during CleanPlans.
    /// </summary>
    readonly List<Material> matBuf = new List<Material>();
    readonly List<long> deadKeys = new List<long>();

    // ---------- settings ----------
    ConfigEntry<float> cfgHue, cfgSat, cfgBright, cfgShader;
    ConfigEntry<KeyCode> cfgKey;
    ConfigEntry<int> cfgHidden, cfgTexJobs, cfgPixel;
    ConfigEntry<bool> cfgStats;
    /// <summary>
    /// Default hue 1/3 with full saturation and value is pure green; tH, tS and tV are the clamped
    /// HSV parts of target.
    /// </summary>
    Color target = new Color(0f, 1f, 0f, 1f);
    float tH = 1f / 3f, tS = 1f, tV = 1f, shaderMix = 1f;

    /// <summary>
    /// Builds the slider thumb: two diagonal strokes two pixels thick, drawn in white from row 2 to
    /// row size-3, with a one-pixel black outline on every empty pixel next to a stroke and
    /// transparency elsewhere. With size 11, row 2 marks columns 2, 3, 8 and 7.
    /// </summary>
    static Texture2D MakeX(int size)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        bool[] m = new bool[size * size];
        // The two-pixel margin leaves room for the outline inside the texture.
        int lo = 2, hi = size - 2;
        for (int i = lo; i < hi; i++)
            for (int d = 0; d < 2; d++)
            {
                int c1 = Mathf.Clamp(i + d, 0, size - 1);
                m[i * size + c1] = true;
                m[i * size + (size - 1 - c1)] = true;
            }
        Color32[] p = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                if (m[y * size + x])
                {
                    p[y * size + x] = new Color32(255, 255, 255, 255);
                    continue;
                }
                // Checks all eight neighbours; the bounds test stops the scan from wrapping across
                // rows at the edges.
                bool border = false;
                for (int dy = -1; dy <= 1 && !border; dy++)
                    for (int dx = -1; dx <= 1 && !border; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx >= 0 && ny >= 0 && nx < size && ny < size && m[ny * size + nx])
                            border = true;
                    }
                p[y * size + x] = border ? new Color32(0, 0, 0, 255) : new Color32(0, 0, 0, 0);
            }
        t.SetPixels32(p);
        // Apply with makeNoLongerReadable uploads the pixels and drops the CPU copy, so the
        // texture cannot be read back later.
        t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Builds a colour wheel: hue follows the angle around the centre, saturation grows with
    /// distance up to the inner radius, and value is 1. A light rim about 1.2 pixels wide surrounds
    /// it, and pixels outside the radius are transparent.
    /// </summary>
    static Texture2D MakeWheel(int d)
    {
        Texture2D t = new Texture2D(d, d, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        Color32[] p = new Color32[d * d];
        float cx = d / 2f, cy = d / 2f;
        float rad = d / 2f - 0.5f, inner = rad - 1.2f;
        for (int y = 0; y < d; y++)
            for (int x = 0; x < d; x++)
            {
                // Sampling at pixel centres (+0.5) keeps the wheel symmetric. Texture rows run
                // bottom-up, so atan2 here yields hue counter-clockwise on screen, which PWheel
                // matches by flipping the mouse y.
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r > rad) { p[y * d + x] = new Color32(0, 0, 0, 0); continue; }
                if (r > inner) { p[y * d + x] = new Color32(209, 209, 214, 255); continue; }
                float hue = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                if (hue < 0f) hue += 1f;
                p[y * d + x] = Color.HSVToRGB(hue, Mathf.Clamp01(r / inner), 1f);
            }
        t.SetPixels32(p);
        t.Apply(false, true);
        return t;
    }

    // ---------- pixel UI ----------
    void BuildAtlas()
    {
        int count = charset.Length;
        int rows = (count + 15) / 16;
        atlasW = 16 * 6; atlasH = rows * 8;
        Color32[] p = new Color32[atlasW * atlasH];
        Color32 on = new Color32(255, 255, 255, 255);
        for (int ci = 0; ci < count && ci < glyphs.Length; ci++)
        {
            string[] lines = glyphs[ci].Split('|');
            int cx = ci % 16, ry = ci / 16;
            for (int y = 0; y < 7 && y < lines.Length; y++)
                for (int x = 0; x < 5 && x < lines[y].Length; x++)
                    if (lines[y][x] == '1')
                        p[(atlasH - 1 - (ry * 8 + y)) * atlasW + (cx * 6 + x)] = on;
        }
        fontTex = new Texture2D(atlasW, atlasH, TextureFormat.RGBA32, false);
        fontTex.filterMode = FilterMode.Point;
        fontTex.wrapMode = TextureWrapMode.Clamp;
        fontTex.SetPixels32(p);
        fontTex.Apply(false, true);

        thumbTex = MakeX(11);
        wheelTex = MakeWheel(WheelD);
    }

    /// <summary>
    /// A configured value of 1..6 is used as is. A value of 0 picks round(height / 540) clamped to
    /// 1..6, for example 1080 gives 2, 2160 gives 4 and 720 gives 1.
    /// </summary>
    int PixelScale()
    {
        int fixedPs = cfgPixel.Value;
        if (fixedPs <= 0)
            fixedPs = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 540f), 1, 6);
        return fixedPs;
    }
    /// <summary>
    /// Converts menu units to screen pixels relative to the window origin; with ps 2 and ox 40, x
    /// 12 maps to 64.
    /// </summary>
    Rect U(float x, float y, float w, float h)
    {
        return new Rect(ox + x * ps, oy + y * ps, w * ps, h * ps);
    }
    /// <summary>
    /// Leaves GUI.color set to c; callers that draw textures afterwards set it back to white
    /// themselves.
    /// </summary>
    static void Fill(Rect r, Color c)
    {
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
    }
    /// <summary>
    /// Draws a box whose border is one unit thick with cut units trimmed from each corner. With cut
    /// 1 the corner pixel stays empty; with cut 2 an extra pixel inside each corner rounds it.
    /// There the fill is two overlapping rectangles, so those corner pixels keep the border colour.
    /// </summary>
    void PixelBox(Rect r, Color fill, Color border, int cut)
    {
        float s = ps;
        float x = r.x, y = r.y, w = r.width, h = r.height;
        Fill(new Rect(x + cut * s, y, w - 2 * cut * s, s), border);
        Fill(new Rect(x + cut * s, y + h - s, w - 2 * cut * s, s), border);
        Fill(new Rect(x, y + cut * s, s, h - 2 * cut * s), border);
        Fill(new Rect(x + w - s, y + cut * s, s, h - 2 * cut * s), border);
        if (cut >= 2)
        {
            Fill(new Rect(x + s, y + s, s, s), border);
            Fill(new Rect(x + w - 2f * s, y + s, s, s), border);
            Fill(new Rect(x + s, y + h - 2f * s, s, s), border);
            Fill(new Rect(x + w - 2f * s, y + h - 2f * s, s, s), border);
            Fill(new Rect(x + 2f * s, y + s, w - 4f * s, h - 2f * s), fill);
            Fill(new Rect(x + s, y + 2f * s, w - 2f * s, h - 4f * s), fill);
        }
        else
            Fill(new Rect(x + s, y + s, w - 2f * s, h - 2f * s), fill);
    }

    // align: 0 left (px,py is top-left), 1 right, 2 centered (px is the center)
    void TextAt(string s, float px, float py, int ts, Color c, int align)
    {
        // Draws only during Repaint, so text never consumes input events.
        if (Event.current.type != EventType.Repaint) return;
        float cw = 6f * ts * ps;
        // Total width drops the trailing one-pixel gap of the last cell; for "X2" at ts 1 and ps
        // 2, cells are 12 px wide and the width is 22.
        float w = s.Length * cw - ts * ps;
        if (align == 1) px -= w;
        else if (align == 2) px -= w / 2f;
        px = Mathf.Round(px); py = Mathf.Round(py);
        GUI.color = c;
        for (int i = 0; i < s.Length; i++)
        {
            int ci = charset.IndexOf(char.ToUpperInvariant(s[i]));
            if (ci <= 0 || ci >= glyphs.Length) continue;
            int cx = ci % 16, ry = ci / 16;
            // UVs select the cell from the top of the flipped atlas: row ry spans v from 1 - (ry +
            // 1) * 8 / atlasH upward.
            Rect uv = new Rect(cx * 6f / atlasW, 1f - (ry + 1) * 8f / atlasH, 6f / atlasW, 8f / atlasH);
            GUI.DrawTextureWithTexCoords(new Rect(px + i * cw, py, cw, 8f * ts * ps), fontTex, uv);
        }
    }

    void TextU(string s, float xu, float yu, int ts, Color c, int align)
    {
        TextAt(s, ox + xu * ps, oy + yu * ps, ts, c, align);
    }

    /// <summary>
    /// Button logic: a left press inside claims activeId, and the release fires only if the same
    /// widget still holds activeId and the pointer is still over it, so dragging off cancels. Both
    /// events are consumed, and down reports the widget as held. It must be called in every event
    /// pass to keep ids aligned.
    /// </summary>
    bool Click(Rect r, out bool hover, out bool down)
    {
        int my = ++idCounter;
        Event e = Event.current;
        hover = r.Contains(e.mousePosition);
        bool fired = false;
        if (e.type == EventType.MouseDown && e.button == 0 && hover)
        {
            activeId = my;
            e.Use();
        }
        else if (e.type == EventType.MouseUp && e.button == 0 && activeId == my)
        {
            fired = hover;
            activeId = 0;
            e.Use();
        }
        down = activeId == my;
        return fired;
    }

    bool PButton(Rect r, string text, Color textColor)
    {
        bool hover, down;
        bool fired = Click(r, out hover, out down);
        if (Event.current.type == EventType.Repaint)
        {
            PixelBox(r, down ? colBtnDown : (hover ? colBtnHover : Color.black), hover || down ? colRed : colBtnBorder, 1);
            // Centres text vertically on the 7-pixel glyph height and horizontally via align 2.
            TextAt(text, r.x + r.width / 2f, r.y + (r.height - 7f * ps) / 2f, 1, textColor, 2);
        }
        return fired;
    }

    /// <summary>
    /// Returns the value as a fraction of the thumb's travel, inset by half a thumb at each end so
    /// 0 and 1 keep the thumb inside the area. The press that claims the slider also sets the value
    /// at once. For example, with x0 111 and x1 317, a mouse at 214 gives 103 / 206 = 0.5.
    /// </summary>
    float PSlider(Rect area, float v)
    {
        int my = ++idCounter;
        Event e = Event.current;
        float thumb = 11f * ps;
        float x0 = area.x + thumb / 2f, x1 = area.xMax - thumb / 2f;
        if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition))
            activeId = my;
        if (activeId == my && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
        {
            v = Mathf.Clamp01((e.mousePosition.x - x0) / (x1 - x0));
            e.Use();
        }
        if (activeId == my && e.type == EventType.MouseUp)
        {
            activeId = 0;
            e.Use();
        }
        if (e.type == EventType.Repaint)
        {
            float s = ps;
            Rect track = new Rect(area.x + 2f * s, area.y + (area.height - 5f * s) / 2f, area.width - 4f * s, 5f * s);
            PixelBox(track, colTrack, colBtnBorder, 1);
            float tx = x0 + Mathf.Clamp01(v) * (x1 - x0);
            // The red fill runs from the track's inner edge to the thumb centre; Max keeps it
            // non-negative at value 0.
            float fillW = Mathf.Max(0f, tx - (track.x + s));
            Fill(new Rect(track.x + s, track.y + s, fillW, 3f * s), colRed);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(Mathf.Round(tx - thumb / 2f), area.y + (area.height - thumb) / 2f, thumb, thumb), thumbTex);
        }
        return v;
    }

    /// <summary>
    /// A press inside the circle claims the wheel; while held, the angle from the centre gives hue
    /// and distance over the inner radius gives saturation. The mouse y is flipped to match
    /// MakeWheel's counter-clockwise hue. Within half a pixel of the centre, hue is left unchanged
    /// because the angle there is undefined. DrawMenu ignores the return value and compares values
    /// instead.
    /// </summary>
    bool PWheel(Rect area, ref float h, ref float s)
    {
        int my = ++idCounter;
        Event e = Event.current;
        float cx = area.x + area.width / 2f, cy = area.y + area.height / 2f;
        // Saturation reaches 1 two units inside the edge, so the rim area still counts as full
        // saturation.
        float rad = area.width / 2f, inner = rad - 2f * ps;
        bool changed = false;
        if (e.type == EventType.MouseDown && e.button == 0)
        {
            float dx = e.mousePosition.x - cx, dy = e.mousePosition.y - cy;
            if (dx * dx + dy * dy <= rad * rad) activeId = my;
        }
        if (activeId == my && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
        {
            float dx = e.mousePosition.x - cx, dy = cy - e.mousePosition.y;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r > 0.5f)
            {
                float ang = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                if (ang < 0f) ang += 1f;
                h = ang;
            }
            s = Mathf.Clamp01(r / inner);
            changed = true;
            e.Use();
        }
        if (activeId == my && e.type == EventType.MouseUp)
        {
            activeId = 0;
            e.Use();
        }
        if (e.type == EventType.Repaint)
        {
            GUI.color = Color.white;
            GUI.DrawTexture(area, wheelTex);
            // The marker is drawn at the same polar position that input produced, as nested black,
            // white and current-colour squares of 8, 6 and 4 units.
            float ang = h * Mathf.PI * 2f;
            float markX = Mathf.Round(cx + Mathf.Cos(ang) * s * inner);
            float markY = Mathf.Round(cy - Mathf.Sin(ang) * s * inner);
            float u = ps;
            Fill(new Rect(markX - 4f * u, markY - 4f * u, 8f * u, 8f * u), Color.black);
            Fill(new Rect(markX - 3f * u, markY - 3f * u, 6f * u, 6f * u), Color.white);
            Fill(new Rect(markX - 2f * u, markY - 2f * u, 4f * u, 4f * u), Color.HSVToRGB(h, s, 1f));
        }
        return changed;
    }

    /// <summary>
    /// Clears widget and drag state so nothing held carries over between open and closed. On open
    /// it captures the cursor state; on close it restores the cursor and writes the settings to the
    /// config.
    /// </summary>
    void ToggleMenu()
    {
        menuOpen = !menuOpen;
        activeId = 0;
        dragWin = false;
        if (menuOpen)
        {
            prevLock = Cursor.lockState;
            prevVisible = Cursor.visible;
        }
        else
        {
            Cursor.lockState = prevLock;
            Cursor.visible = prevVisible;
            SaveConfig();
        }
    }

    /// <summary>
    /// Unity calls this once per GUI event. The toggle key is checked before the menuOpen test so
    /// it can open the menu, and it is consumed so it does not reach anything else.
    /// </summary>
    void OnGUI()
    {
        Event key = Event.current;
        if (key.type == EventType.KeyDown && key.keyCode == cfgKey.Value)
        {
            ToggleMenu();
            key.Use();
        }
        if (!menuOpen) return;
        if (fontTex == null) BuildAtlas();
        DrawMenu();
        GUI.color = Color.white;
        if (closeRequested)
        {
            closeRequested = false;
            ToggleMenu();
        }
    }

    /// <summary>
    /// Runs for every GUI event with the same widget order; idCounter is reset so each widget gets
    /// the same id on each pass. Edits go into local copies nh, ns, nv and nm, and SetTarget is
    /// called only when one of them moved by more than 0.0005.
    /// </summary>
    void DrawMenu()
    {
        Event e = Event.current;
        bool paint = e.type == EventType.Repaint;
        ps = PixelScale();
        idCounter = 0;

        // window -- pixels snap exactly, so everything inside is on the grid
        winPos.x = Mathf.Clamp(winPos.x, 0f, Mathf.Max(0f, Screen.width - 236f * ps));
        winPos.y = Mathf.Clamp(winPos.y, 0f, Mathf.Max(0f, Screen.height - menuH * ps));
        ox = Mathf.Round(winPos.x); oy = Mathf.Round(winPos.y);
        Rect win = new Rect(ox, oy, 236f * ps, menuH * ps);
        Rect titleBar = new Rect(ox, oy, 236f * ps, 30f * ps);
        // Only the top 30 units act as the drag handle; the drag keeps updating even if the mouse
        // leaves the bar.
        if (e.type == EventType.MouseDown && e.button == 0 && titleBar.Contains(e.mousePosition))
        {
            dragWin = true;
            dragOff = e.mousePosition - winPos;
            e.Use();
        }
        else if (dragWin && e.type == EventType.MouseDrag)
        {
            winPos = e.mousePosition - dragOff;
            e.Use();
        }
        else if (dragWin && e.type == EventType.MouseUp)
        {
            dragWin = false;
            e.Use();
        }

        if (paint) PixelBox(win, colWinFill, colWinBorder, 2);
        float y = 12f;
        TextU("COLOR HOLDS", 12f, y, 2, Color.white, 0);
        y += 19f;
        if (paint) Fill(U(12f, y, 212f, 1f), Color.white);
        y += 10f;

        // Widgets edit these copies; the comparison at the end of the pass decides whether
        // anything changed.
        float nh = tH, ns = tS, nv = tV, nm = shaderMix;
        PWheel(U(12f, y, WheelD, WheelD), ref nh, ref ns);
        // The right column spans from x 110 to the inner edge at 224.
        float cx2 = 110f, sw = 224f - cx2;
        if (paint)
        {
            Fill(U(cx2, y, sw, 16f), Color.white);
            Fill(U(cx2 + 1f, y + 1f, sw - 2f, 14f), Color.HSVToRGB(nh, ns, nv));
        }
        TextU("BRIGHTNESS", cx2, y + 24f, 1, Color.white, 0);
        nv = PSlider(U(cx2, y + 33f, sw, 13f), nv);
        TextU("SHADER", cx2, y + 54f, 1, Color.white, 0);
        nm = PSlider(U(cx2, y + 63f, sw, 13f), nm);
        y += 97f;

        // performance info checkbox
        bool hover, down;
        // The whole row is clickable, not just the box; the setting flips on release.
        if (Click(U(12f, y, 212f, 12f), out hover, out down))
            cfgStats.Value = !cfgStats.Value;
        if (paint)
        {
            PixelBox(U(12f, y + 1f, 9f, 9f), Color.black, hover ? colRed : Color.white, 1);
            if (cfgStats.Value) PixelBox(U(14f, y + 3f, 5f, 5f), Color.white, Color.white, 1);
        }
        TextU("SHOW PERFORMANCE INFO", 26f, y + 3f, 1, Color.white, 0);
        y += 15f;
        // The two stats lines add 20 units, which flows into menuH for the next pass.
        if (cfgStats.Value)
        {
            TextU("MOD " + msAvg.ToString("F2", CultureInfo.InvariantCulture) +
                  " MS/FRAME  SCAN " + refreshMs.ToString("F1", CultureInfo.InvariantCulture) + " MS",
                  12f, y, 1, colGray, 0);
            y += 10f;
            TextU("HOLDS " + tracked.Count + "  TEX " + texEntries.Count + "  QUEUE " + (startQueue.Count + running.Count),
                  12f, y, 1, colGray, 0);
            y += 10f;
        }
        y += 3f;

        TextU("MENU SIZE", 12f, y + 4f, 1, Color.white, 0);
        // The buttons write cfgPixel, which PixelScale reads next pass; from automatic mode they
        // step from the current scale, so an automatic 2 becomes a fixed 3 on '+'.
        if (PButton(U(160f, y, 16f, 14f), "-", Color.white)) cfgPixel.Value = Mathf.Max(1, ps - 1);
        TextU("X" + ps, 192f, y + 4f, 1, Color.white, 2);
        if (PButton(U(208f, y, 16f, 14f), "+", Color.white)) cfgPixel.Value = Mathf.Min(6, ps + 1);
        y += 23f;
        // Resets only the local copies; the change check below applies them like any other edit.
        if (PButton(U(12f, y, 64f, 18f), "RESET", Color.white))
        {
            nh = 1f / 3f; ns = 1f; nv = 1f; nm = 1f;
        }
        if (PButton(U(114f, y, 110f, 18f), "SAVE AND CLOSE", Color.white))
            closeRequested = true;
        y += 30f;

        // Marks any remaining left or right press inside the window as used, so it is not passed
        // on to later handlers.
        if (e.type == EventType.MouseDown && win.Contains(e.mousePosition))
            e.Use();

        menuH = y;
        // The 0.0005 threshold stops float noise from redraw passes bumping colorGen and
        // restarting the debounce.
        if (Mathf.Abs(nh - tH) > 0.0005f || Mathf.Abs(ns - tS) > 0.0005f ||
            Mathf.Abs(nv - tV) > 0.0005f || Mathf.Abs(nm - shaderMix) > 0.0005f)
        {
            SetTarget(nh, ns, nv, nm);
            texDirty = true;
            lastChange = Time.realtimeSinceStartup;
        }
    }

    // ---------- plugin ----------
    void Awake()
    {
        mpb = new MaterialPropertyBlock();
        blockIds = new int[blockNames.Length];
        for (int i = 0; i < blockNames.Length; i++) blockIds[i] = Shader.PropertyToID(blockNames[i]);

        cfgHue = Config.Bind("Color", "Hue", 1f / 3f, new ConfigDescription("Hue 0..1", new AcceptableValueRange<float>(0f, 1f)));
        cfgSat = Config.Bind("Color", "Saturation", 1f, new ConfigDescription("Saturation 0..1", new AcceptableValueRange<float>(0f, 1f)));
        cfgBright = Config.Bind("Color", "Brightness", 1f, new ConfigDescription("Color brightness 0..1", new AcceptableValueRange<float>(0f, 1f)));
        cfgShader = Config.Bind("Color", "ShaderStrength", 1f, new ConfigDescription("0 = original shader look (red), 1 = fully recolored", new AcceptableValueRange<float>(0f, 1f)));
        cfgKey = Config.Bind("Menu", "ToggleKey", KeyCode.F6, "Key that opens the color menu");
        cfgPixel = Config.Bind("Menu", "PixelScale", 0, new ConfigDescription("Menu pixel size: 0 = automatic by screen height, 1..6 = fixed", new AcceptableValueRange<int>(0, 6)));
        cfgStats = Config.Bind("Menu", "ShowPerformanceInfo", true, "Show performance numbers in the menu");
        cfgHidden = Config.Bind("Performance", "HiddenEveryNFrames", 3, new ConfigDescription("Holds that are not on screen are recolored every N frames (1 = every frame, slowest)", new AcceptableValueRange<int>(1, 30)));
        cfgTexJobs = Config.Bind("Performance", "TextureJobsPerFrame", 2, new ConfigDescription("How many textures may start/finish repainting per frame", new AcceptableValueRange<int>(1, 8)));

        SetTarget(cfgHue.Value, cfgSat.Value, cfgBright.Value, cfgShader.Value);

        InvokeRepeating("Refresh", 1f, 0.5f);
        Logger.LogInfo("Color Holds 1.0.0 loaded");
    }

    /// <summary>
    /// Clamps all four inputs and bumps colorGen, which makes every ColorState recompute its tinted
    /// colour on its next Resolve.
    /// </summary>
    void SetTarget(float h, float s, float v, float mix)
    {
        tH = Mathf.Clamp01(h); tS = Mathf.Clamp01(s); tV = Mathf.Clamp01(v); shaderMix = Mathf.Clamp01(mix);
        target = Color.HSVToRGB(tH, tS, tV);
        colorGen++;
    }

    /// <summary>
    /// Called when the menu closes and after the debounced edit in LateUpdate.
    /// </summary>
    void SaveConfig()
    {
        cfgHue.Value = tH; cfgSat.Value = tS; cfgBright.Value = tV; cfgShader.Value = shaderMix;
    }

    // ---------- classification (cached, cheap) ----------
    static bool HasAny(string n, string[] keys)
    {
        for (int i = 0; i < keys.Length; i++)
            if (n.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Remainder that is never negative, needed because instance ids can be negative: Mod(-5, 4) is
    /// 3 where -5 % 4 is -1.
    /// </summary>
    static int Mod(int a, int b) { int m = a % b; return m < 0 ? m + b : m; }

    /// <summary>
    /// A per-channel tolerance of 0.002 decides whether a colour read back is the one last written,
    /// so tiny float drift is not mistaken for a game change.
    /// </summary>
    static bool Same(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f &&
               Mathf.Abs(a.b - b.b) < 0.002f && Mathf.Abs(a.a - b.a) < 0.002f;
    }

    /// <summary>
    /// Per-shader parallel arrays: colour properties with shimmer and shader-mix flags, and texture
    /// properties with glow and skip flags, each indexed like the shader's property order.
    /// </summary>
    class PropInfo
    {
        public int[] colorIds; public string[] colorNames; public bool[] colorShimmer;
        public bool[] colorShader;
        public int[] texIds; public bool[] texGlow; public bool[] texSkip;
    }

    /// <summary>
    /// Tracks one colour slot. orig is the last value seen that was not written here, tinted is the
    /// result for generation gen, and applied is what was last returned. The -9 sentinel never
    /// matches a real colour, so the first read becomes orig; gen -1 forces a first computation.
    /// </summary>
    class ColorState
    {
        public Color orig, tinted;
        public Color applied = new Color(-9f, -9f, -9f, -9f);
        public int gen = -1;
        public bool logged;
    }

    /// <summary>
    /// One per material and paint flag. A plan with needClone only redirects to clone and clonePlan
    /// and leaves pi, cs and orig unset. texEpoch -1 forces DoTextures on first use.
    /// </summary>
    class MatPlan
    {
        public Material owner;
        public bool needClone;
        public Material clone;
        public MatPlan clonePlan;
        public PropInfo pi;
        public ColorState[] cs;
        public Texture[] orig;
        public bool paintMain;
        public int texEpoch = -1;
    }

    class Tracked
    {
        public Renderer r;
        public bool paint;
        /// <summary>
        /// One slot per blockNames entry, created when a renderer's block first holds that
        /// property.
        /// </summary>
        public ColorState[] blockStates = new ColorState[4];
    }

    static readonly string[] skipTex = { "bump", "normal", "metal", "occlusion", "parallax", "mask", "detail" };

    /// <summary>
    /// Expects an already lowercased property name; "emi" matches emission-style names.
    /// </summary>
    static bool IsGlowTex(string l)
    {
        return l.Contains("emi") || l.Contains("noise") || l.Contains("shimmer") || l.Contains("glow");
    }
    static bool IsSkippedTex(string l)
    {
        for (int i = 0; i < skipTex.Length; i++) if (l.Contains(skipTex[i])) return true;
        return false;
    }

    /// <summary>
    /// Leaves pale colours (saturation under 0.25) and near-black ones (value under 0.05)
    /// unchanged. Otherwise it swaps in the target hue, scales saturation and value, and keeps
    /// alpha; HDR is allowed so bright emission values survive. Pure red (1, 0, 0) with the default
    /// settings becomes (0, 1, 0).
    /// </summary>
    Color Tint(Color c)
    {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        if (s < 0.25f || v < 0.05f) return c;
        Color res = Color.HSVToRGB(tH, Mathf.Clamp01(s * tS), v * tV, true);
        res.a = c.a;
        return res;
    }

    /// <summary>
    /// If the current value differs from what was last applied, the game changed it, so it becomes
    /// the new original and the cached result is discarded. Shimmer slots take the target RGB
    /// outright, while shader slots blend from the original by shaderMix. For example, red blended
    /// toward green at 0.5 gives (0.5, 0.5, 0).
    /// </summary>
    Color Resolve(ColorState st, Color cur, bool shimmer, bool shader)
    {
        if (!Same(cur, st.applied))
        {
            st.orig = cur;
            st.gen = -1;
        }
        if (st.gen != colorGen)
        {
            Color want = shimmer ? new Color(target.r, target.g, target.b, st.orig.a) : Tint(st.orig);
            if (shader) want = Color.Lerp(st.orig, want, shaderMix);
            st.tinted = want;
            st.gen = colorGen;
        }
        st.applied = st.tinted;
        return st.tinted;
    }

    /// <summary>
    /// Scans a shader's properties once and caches the result by instance id; later calls return
    /// the same PropInfo.
    /// </summary>
    PropInfo Info(Shader sh)
    {
        PropInfo pi;
        int id = sh.GetInstanceID();
        if (shaderInfo.TryGetValue(id, out pi)) return pi;

        List<int> cIds = new List<int>(); List<string> cNames = new List<string>();
        List<bool> cShim = new List<bool>(); List<bool> cShad = new List<bool>();
        List<int> tIds = new List<int>(); List<bool> tGlow = new List<bool>(); List<bool> tSkip = new List<bool>();
        int n = sh.GetPropertyCount();
        for (int i = 0; i < n; i++)
        {
            ShaderPropertyType t = sh.GetPropertyType(i);
            string pn = sh.GetPropertyName(i);
            string l = pn.ToLowerInvariant();
            if (t == ShaderPropertyType.Color)
            {
                cIds.Add(Shader.PropertyToID(pn)); cNames.Add(pn);
                cShim.Add(l.Contains("shimmer"));
                // Both shimmer and emission-named colours follow the shader strength slider; other
                // colours are fully tinted.
                cShad.Add(l.Contains("shimmer") || l.Contains("emi"));
            }
            else if (t == ShaderPropertyType.Texture)
            {
                tIds.Add(Shader.PropertyToID(pn));
                tGlow.Add(IsGlowTex(l));
                tSkip.Add(IsSkippedTex(l));
            }
        }
        pi = new PropInfo
        {
            colorIds = cIds.ToArray(), colorNames = cNames.ToArray(), colorShimmer = cShim.ToArray(),
            colorShader = cShad.ToArray(), texIds = tIds.ToArray(), texGlow = tGlow.ToArray(), texSkip = tSkip.ToArray()
        };
        shaderInfo[id] = pi;
        return pi;
    }

    /// <summary>
    /// Walks up at most 9 transforms from the renderer. Hold and paint keys count only in the first
    /// Depth levels, and "inventory" anywhere in the walk excludes the renderer. Without a hold
    /// match by the fourth level it returns Ignored at once. For example, a "Mesh" under "Piton_03"
    /// matches at the parent and is tracked with paint on. An existing Tracked is reused so its
    /// block states survive.
    /// </summary>
    static Tracked Classify(Renderer r, Tracked old)
    {
        bool holdish = false, paint = false, inv = false;
        Transform t = r.transform;
        for (int hop = 0; hop < 9 && t != null; hop++, t = t.parent)
        {
            if (hop == Depth && !holdish) return Ignored;
            string name = t.name;
            if (name.IndexOf("inventory", StringComparison.OrdinalIgnoreCase) >= 0) inv = true;
            if (hop < Depth)
            {
                if (HasAny(name, holdKeys)) holdish = true;
                if (HasAny(name, paintKeys)) paint = true;
            }
        }
        if (!holdish || inv) return Ignored;
        if (old != null && old != Ignored) { old.paint = paint; return old; }
        return new Tracked { r = r, paint = paint };
    }

    /// <summary>
    /// Scans every renderer in the scene but reuses cached classifications. Tracked renderers are
    /// reclassified every 4th cycle (2 s) and ignored ones every 16th (8 s), staggered by id; id 10
    /// with divisor 4 is rechecked on cycles where refreshCycle % 4 is 2.
    /// </summary>
    void Refresh()
    {
        long t0 = Stopwatch.GetTimestamp();
        refreshCycle++;
        Renderer[] all = FindObjectsByType<Renderer>(FindObjectsSortMode.None);
        cacheB.Clear();
        tracked.Clear();
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            int id = r.GetInstanceID();
            Tracked old;
            bool reuse = cacheA.TryGetValue(id, out old);
            Tracked t = old;
            if (reuse)
            {
                int div = (old == Ignored) ? 16 : 4;   // non-holds re-check slowly
                if (Mod(id, div) == refreshCycle % div) reuse = false;
            }
            if (!reuse) t = Classify(r, old);
            cacheB[id] = t;
            if (t != Ignored) tracked.Add(t);
        }
        Dictionary<int, Tracked> tmp = cacheA; cacheA = cacheB; cacheB = tmp;

        // Every 120 cycles at 0.5 s, so about once a minute.
        if (refreshCycle % 120 == 0) CleanPlans();
        // Converts Stopwatch ticks to milliseconds and blends 20% of this sample into the average.
        refreshMs = refreshMs * 0.8 + (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency * 0.2;
    }

    /// <summary>
    /// Drops plans whose material is destroyed (Unity's == null is true for destroyed objects), and
    /// texture entries whose source is gone.
    /// </summary>
    void CleanPlans()
    {
        deadKeys.Clear();
        foreach (KeyValuePair<long, MatPlan> kv in plans)
            if (kv.Value.owner == null)
            {
                deadKeys.Add(kv.Key);
                // The copy goes with its destroyed original, and then its own plan drops out too.
                if (kv.Value.clone != null) UnityEngine.Object.Destroy(kv.Value.clone);
            }
        for (int i = 0; i < deadKeys.Count; i++) plans.Remove(deadKeys[i]);
        // Repaints of unloaded source textures are destroyed with their entries.
        deadKeys.Clear();
        foreach (KeyValuePair<int, TexEntry> kv in texEntries)
            if (kv.Value.src == null) deadKeys.Add(kv.Key);
        for (int i = 0; i < deadKeys.Count; i++)
        {
            // Keys were widened to long in deadKeys; casting back gives the texture instance id.
            Texture2D result = texEntries[(int)deadKeys[i]].result;
            texEntries.Remove((int)deadKeys[i]);
            if (result != null) { greenToSrc.Remove(result.GetInstanceID()); UnityEngine.Object.Destroy(result); }
        }
    }

    /// <summary>
    /// Returns the cached plan or builds one. A material needs a copy unless its name has Unity's
    /// "(Instance)" suffix or the clone marker, and only if it has _Emission or, for painted holds,
    /// a main texture. LateUpdate then edits the copy, not the material itself. A "grate" material
    /// also gets its main texture painted.
    /// </summary>
    MatPlan GetPlan(Material m, bool paint)
    {
        long id = ((long)m.GetInstanceID() << 1) | (paint ? 1L : 0L);
        MatPlan p;
        if (plans.TryGetValue(id, out p)) return p;

        p = new MatPlan { owner = m };
        string name = m.name;
        bool hasInstanceMarker = name.IndexOf("(Instance)", StringComparison.Ordinal) >= 0;
        bool isClone = name.IndexOf("GreenClone", StringComparison.Ordinal) >= 0;
        p.needClone = !hasInstanceMarker && !isClone &&
                      (m.HasProperty("_Emission") || (paint && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null));
        if (!p.needClone)
        {
            p.pi = Info(m.shader);
            p.cs = new ColorState[p.pi.colorIds.Length];
            for (int i = 0; i < p.cs.Length; i++) p.cs[i] = new ColorState();
            p.orig = new Texture[p.pi.texIds.Length];
            p.paintMain = paint || name.IndexOf("grate", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        plans[id] = p;
        return p;
    }

    /// <summary>
    /// Textures are redone only when texEpoch has moved since this plan last ran, which is on first
    /// use and after each finished repaint. Colours are checked on every call, and each is written
    /// only if it differs from the resolved value.
    /// </summary>
    void ApplyPlan(Material m, MatPlan p)
    {
        PropInfo pi = p.pi;

        if (p.texEpoch != texEpoch)
        {
            p.texEpoch = texEpoch;
            DoTextures(m, p);
        }

        int[] cids = pi.colorIds;
        for (int i = 0; i < cids.Length; i++)
        {
            Color cur = m.GetColor(cids[i]);
            ColorState c = p.cs[i];
            Color want = Resolve(c, cur, pi.colorShimmer[i], pi.colorShader[i]);
            if (!Same(cur, want))
            {
                m.SetColor(cids[i], want);
                // Logs once per colour slot, on the first write that actually changes something.
                if (!c.logged) { c.logged = true; Logger.LogInfo("Recolored " + m.name + " (" + pi.colorNames[i] + ")"); }
            }
        }
    }

    // property-block colors
    void ApplyBlock(Tracked t)
    {
        Renderer r = t.r;
        if (!r.HasPropertyBlock()) return;
        r.GetPropertyBlock(mpb);
        if (mpb.isEmpty) return;
        bool changed = false;
        for (int i = 0; i < blockIds.Length; i++)
        {
            int id = blockIds[i];
            // Both checks are made because a property may be set on the block as a colour or as a
            // vector.
            if (!mpb.HasColor(id) && !mpb.HasVector(id)) continue;
            Color cur = mpb.GetColor(id);
            ColorState c = t.blockStates[i];
            if (c == null) { c = new ColorState(); t.blockStates[i] = c; }
            Color want = Resolve(c, cur, i == 3, i == 0 || i == 3);
            if (!Same(cur, want))
            {
                mpb.SetColor(id, want);
                changed = true;
            }
        }
        if (changed) r.SetPropertyBlock(mpb);
    }

    // ---------- tick ----------
    struct PendDestroy
    {
        public Texture2D tex;
        public float time;
    }

    /// <summary>
    /// Order per frame: free the cursor while the menu is open, then run a debounced rebuild. Next
    /// it starts and finishes up to TextureJobsPerFrame jobs each and destroys expired textures.
    /// Last, it recolours tracked renderers, then updates the timing average.
    /// </summary>
    void LateUpdate()
    {
        long t0 = Stopwatch.GetTimestamp();
        if (menuOpen)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        if (texDirty && Time.realtimeSinceStartup - lastChange > 0.4f)
        {
            texDirty = false;
            SaveConfig();
            RebuildTextures();
        }
        int jobs = cfgTexJobs.Value;
        for (int i = 0; i < jobs && startQueue.Count > 0; i++) StartJob(startQueue.Dequeue());
        int done = 0;
        // i advances only when nothing is removed, since RemoveAt shifts the next job into slot i.
        for (int i = 0; i < running.Count && done < jobs; )
        {
            if (running[i].done)
            {
                FinishJob(running[i]);
                running.RemoveAt(i);
                done++;
            }
            else i++;
        }
        for (int i = pendingDestroy.Count - 1; i >= 0; i--)
        {
            if (Time.realtimeSinceStartup >= pendingDestroy[i].time)
            {
                Texture2D td = pendingDestroy[i].tex;
                if (td != null)
                {
                    greenToSrc.Remove(td.GetInstanceID());
                    UnityEngine.Object.Destroy(td);
                }
                pendingDestroy.RemoveAt(i);
            }
        }

        int frame = Time.frameCount;
        int every = cfgHidden.Value;
        for (int i = 0; i < tracked.Count; i++)
        {
            Tracked t = tracked[i];
            Renderer r = t.r;
            if (r == null) continue;
            // Off-screen renderers are handled only every N frames, offset by list index to spread
            // the work; with N 3, index 1 runs when frame % 3 is 2.
            if (every > 1 && ((frame + i) % every) != 0 && !r.isVisible) continue;

            r.GetSharedMaterials(matBuf);
            bool replaced = false;
            for (int s = 0; s < matBuf.Count; s++)
            {
                Material m = matBuf[s];
                if (m == null) continue;
                MatPlan p = GetPlan(m, t.paint);
                if (p.needClone)
                {
                    if (p.clone == null)
                    {
                        // One copy per source plan. Its name carries the clone marker, so GetPlan
                        // gives the copy a plan that never clones again.
                        p.clone = new Material(m);
                        p.clone.name = m.name + " (GreenClone)";
                        p.clonePlan = GetPlan(p.clone, t.paint);
                    }
                    m = p.clone;
                    p = p.clonePlan;
                    // The copy replaces the original in the buffer, and the renderer's material
                    // list is reassigned once after all slots are handled.
                    matBuf[s] = m;
                    replaced = true;
                }
                ApplyPlan(m, p);
            }
            if (replaced) r.SetSharedMaterials(matBuf);
            ApplyBlock(t);
        }
        // Blends 5% of this frame's time into the average.
        msAvg = msAvg * 0.95 + (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency * 0.05;
    }

    // ---------- textures ----------
    // original in -> repainted green out
    class TexEntry
    {
        public Texture src;
        public Texture2D result;
        public bool busy, started, rerun, failed, glow;
    }

    /// <summary>
    /// Holds a snapshot of the settings taken when the job starts, so later menu edits do not
    /// affect a running repaint. The worker writes done and error, and LateUpdate polls them.
    /// </summary>
    class TexJob
    {
        public TexEntry e;
        public Color32[] px;
        public int w, h;
        public float hue, sMul, vMul, mix;
        public volatile bool done;
        public volatile bool error;
    }

    /// <summary>
    /// Skips normal, mask and similar maps, and skips non-glow textures unless the plan paints its
    /// main texture. The first texture seen in each slot is remembered in p.orig, so later passes
    /// keep repainting from the source even once the slot holds a repaint. The slot changes only
    /// once a result exists.
    /// </summary>
    void DoTextures(Material m, MatPlan p)
    {
        PropInfo pi = p.pi;
        for (int i = 0; i < pi.texIds.Length; i++)
        {
            if (pi.texSkip[i]) continue;
            if (!pi.texGlow[i] && !p.paintMain) continue;
            int id = pi.texIds[i];
            Texture cur = p.orig[i];
            if (cur == null)
            {
                Texture now = m.GetTexture(id);
                if (now == null) continue;
                Texture src;
                if (greenToSrc.TryGetValue(now.GetInstanceID(), out src) && src != null) now = src;
                p.orig[i] = now;
                cur = now;
            }
            Texture gt = GreenTex(cur, pi.texGlow[i]);
            if (gt != null) m.SetTexture(id, gt);
        }
    }

    /// <summary>
    /// Registers and queues a source on its first request; returns null until the first repaint
    /// finishes, then the latest result.
    /// </summary>
    Texture GreenTex(Texture src, bool glow)
    {
        int id = src.GetInstanceID();
        TexEntry e;
        if (!texEntries.TryGetValue(id, out e))
        {
            e = new TexEntry { src = src, glow = glow };
            texEntries[id] = e;
            QueueStart(e);
        }
        return e.result;
    }

    /// <summary>
    /// Queues an idle entry. If the entry is already running, it flags a rerun so FinishJob queues
    /// it again. If it is still waiting in the queue, nothing is needed because StartJob reads the
    /// current settings when it dequeues.
    /// </summary>
    void QueueStart(TexEntry e)
    {
        if (e.busy)
        {
            if (e.started) e.rerun = true;
            return;
        }
        e.busy = true;
        startQueue.Enqueue(e);
    }

    void RebuildTextures()
    {
        foreach (KeyValuePair<int, TexEntry> kv in texEntries)
            if (!kv.Value.failed) QueueStart(kv.Value);
    }

    /// <summary>
    /// Runs on the main thread: it blits the source into a temporary RenderTexture and reads it
    /// back into a readable Texture2D, which works even when the source itself is not readable. The
    /// pixels then go to a worker. The finally block restores the active RenderTexture and releases
    /// both temporaries on every path.
    /// </summary>
    void StartJob(TexEntry e)
    {
        e.started = true;
        Texture src = e.src;
        if (src == null) { e.busy = false; e.started = false; e.failed = true; return; }
        RenderTexture prev = RenderTexture.active;
        RenderTexture tmp = null;
        Texture2D readable = null;
        try
        {
            int w = src.width, h = src.height;
            tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, tmp);
            RenderTexture.active = tmp;
            readable = new Texture2D(w, h, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            Color32[] px = readable.GetPixels32();

            TexJob job = new TexJob
            {
                e = e, px = px, w = w, h = h,
                hue = tH, sMul = tS, vMul = tV, mix = e.glow ? shaderMix : 1f
            };
            running.Add(job);
            ThreadPool.QueueUserWorkItem(Worker, job);
        }
        catch (Exception ex)
        {
            e.busy = false;
            e.started = false;
            e.failed = true;
            Logger.LogWarning("Texture repaint failed for " + src.name + ": " + ex.Message);
        }
        finally
        {
            RenderTexture.active = prev;
            if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            if (readable != null) UnityEngine.Object.Destroy(readable);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and touches only the job's pixel array and flags. done is set
    /// last, including after a failure, so LateUpdate picks up every job.
    /// </summary>
    static void Worker(object state)
    {
        TexJob j = (TexJob)state;
        try { Repaint(j.px, j.hue, j.sMul, j.vMul, j.mix); }
        catch { j.error = true; }
        j.done = true;
    }

    /// <summary>
    /// Integer HSV recolour per pixel. Pixels with a max channel under 13, or with chroma at most a
    /// quarter of the max, are left alone, matching Tint's thresholds. The rest keep their value,
    /// get scaled saturation, and take the target hue through the six-sector HSV-to-RGB formula.
    /// With hue 1/3, (200, 40, 40) gives sector 2 and fraction 0, so (40, 200, 40).
    /// </summary>
    static void Repaint(Color32[] px, float hue, float sMul, float vMul, float mix)
    {
        float hs = hue * 6f;
        // Hue 1 wraps to sector 0, and the clamp keeps seg within 0..5.
        if (hs >= 6f) hs -= 6f;
        if (hs < 0f) hs = 0f;
        int seg = (int)hs;
        float fr = hs - seg;
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            int mx = c.r > c.g ? (c.r > c.b ? c.r : c.b) : (c.g > c.b ? c.g : c.b);
            if (mx < 13) continue;
            int mn = c.r < c.g ? (c.r < c.b ? c.r : c.b) : (c.g < c.b ? c.g : c.b);
            int ch = mx - mn;
            if (ch * 4 <= mx) continue;                      // not colorful enough
            float v = mx / 255f;
            float sat = (float)ch / mx * sMul;
            if (sat > 1f) sat = 1f;
            float top = v * vMul, bot = top * (1f - sat);
            float fall = v * vMul * (1f - sat * fr), rise = v * vMul * (1f - sat * (1f - fr));
            float rr, gg, bb;
            switch (seg)
            {
                case 0: rr = top; gg = rise; bb = bot; break;
                case 1: rr = fall; gg = top; bb = bot; break;
                case 2: rr = bot; gg = top; bb = rise; break;
                case 3: rr = bot; gg = fall; bb = top; break;
                case 4: rr = rise; gg = bot; bb = top; break;
                default: rr = top; gg = bot; bb = fall; break;
            }
            // Blends each channel linearly from the original by mix; alpha is always kept.
            if (mix < 1f)
            {
                float r0 = c.r / 255f + (rr - c.r / 255f) * mix;
                float g0 = c.g / 255f + (gg - c.g / 255f) * mix;
                float b0 = c.b / 255f + (bb - c.b / 255f) * mix;
                px[i] = new Color32((byte)(r0 * 255f + 0.5f), (byte)(g0 * 255f + 0.5f), (byte)(b0 * 255f + 0.5f), c.a);
            }
            else
                px[i] = new Color32((byte)(rr * 255f + 0.5f), (byte)(gg * 255f + 0.5f), (byte)(bb * 255f + 0.5f), c.a);
        }
    }

    /// <summary>
    /// Runs on the main thread. It builds a mipmapped texture from the worker's pixels, copies the
    /// source's filter and wrap modes, and records its mapping to the source. The previous result
    /// is scheduled for destruction 5 s later, and texEpoch is bumped so every plan reapplies
    /// textures on its next visit.
    /// </summary>
    void FinishJob(TexJob job)
    {
        TexEntry e = job.e;
        e.busy = false;
        e.started = false;
        try
        {
            if (job.error || e.src == null) { e.failed = true; }
            else
            {
                Texture2D t = new Texture2D(job.w, job.h, TextureFormat.RGBA32, true);
                t.SetPixels32(job.px);
                // Generates mipmaps, uploads, and drops the CPU copy.
                t.Apply(true, true);
                t.filterMode = e.src.filterMode;
                t.wrapMode = e.src.wrapMode;
                t.name = e.src.name + "_green";
                greenToSrc[t.GetInstanceID()] = e.src;
                if (e.result != null)
                    pendingDestroy.Add(new PendDestroy { tex = e.result, time = Time.realtimeSinceStartup + 5f });
                e.result = t;
                texEpoch++;
                Logger.LogInfo("Repainted texture " + e.src.name);
            }
        }
        catch (Exception ex)
        {
            e.failed = true;
            Logger.LogWarning("Texture repaint failed: " + ex.Message);
        }
        // Releases the pixel array; a pending rerun is queued only if this run did not fail.
        job.px = null;
        if (e.rerun) { e.rerun = false; if (!e.failed) QueueStart(e); }
    }
}
