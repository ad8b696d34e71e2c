/*
 * Each test builds a scene of named renderers and materials, may write the config file first,
 * loads the plug-in and then steps frames with Run, giving mouse and key events to the first frame
 * of a run. Results are read back from material colors, property blocks, texture pixels, the
 * screen buffer and the saved config text. Waits are counted at 60 frames per second, so pairs
 * such as Run(0.9f) then Run(0.2f) bracket the moment something happens. The constructor resets
 * the engine and points the config at a fresh folder, and Dispose deletes that folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The engine stand-in is one static world, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// GreenHolds as a host joins it: added to a GameObject, driven by Engine.Frame, its settings in
/// the config file. Menu points come from DrawMenu's layout: origin 40,40 and pixel scale 2.
/// </summary>
public class GreenHoldsTests : IDisposable
{
    /// <summary>
    /// The stub's PropertyToID hands out 1, 2, 3… in order of first request and keeps them, so
    /// these match the ids the plug-in gets for the same names.
    /// </summary>
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    static readonly int ShimmerId = Shader.PropertyToID("_ShimmerColor");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int GlowTexId = Shader.PropertyToID("_EmissionMap");
    static readonly Color Red = new Color(0.8f, 0.1f, 0.1f, 1f);
    /// <summary>
    /// Red recolored at hue 1/3 and 2/3 keeps its saturation 0.875 and value 0.8, so its channels
    /// become 0.1 and 0.8, which give 26 (25.5 rounded) and 204.
    /// </summary>
    static readonly Color32 Green32 = new Color32(26, 204, 26, 255), Blue32 = new Color32(26, 26, 204, 255);
    /// <summary>
    /// The wheel point 240° round and 43 units from the center 56,85: with cos 240° = −0.5 and sin
    /// 240° ≈ −0.866 it is U(34.5, 122.2), or 109,284.5 on screen, and the tests expect it to pick
    /// hue 2/3.
    /// </summary>
    static readonly Vector2 WheelBlue = U(56f + Mathf.Cos(4f * Mathf.PI / 3f) * 43f, 85f - Mathf.Sin(4f * Mathf.PI / 3f) * 43f);
    readonly string configDir = Path.Combine(Path.GetTempPath(), "greenholds-tests-" + Guid.NewGuid());
    readonly Shader shader;

    public GreenHoldsTests()
    {
        Engine.Reset();
        // This must be set before Load, because the BaseUnityPlugin stub builds the config path in
        // its constructor.
        Paths.ConfigPath = configDir;
        shader = new Shader("Holds", ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color),
            ("_ShimmerColor", ShaderPropertyType.Color), ("_Emission", ShaderPropertyType.Float),
            ("_MainTex", ShaderPropertyType.Texture), ("_EmissionMap", ShaderPropertyType.Texture));
    }

    public void Dispose()
    {
        if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
    }

    // Loaded as BepInEx loads it.
    static void Load()
    {
        // The first test reads the config file right after this, so the settings must be written
        // during AddComponent, which runs Awake at once in the stub.
        new GameObject("BepInEx_Manager").AddComponent<GreenHolds>();
    }

    Material Paint(string name, Color color)
    {
        Material m = new Material(shader) { name = name };
        m.SetColor(ColorId, color);
        return m;
    }

    // 4x4: two red rows (200,40,40), then a reddish gray row and a near-black row.
    static Texture2D RedTexture()
    {
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        t.SetPixels32(Enumerable.Range(0, 16).Select(i => i < 8 ? new Color32(200, 40, 40, 255) :
            i < 12 ? new Color32(128, 112, 112, 255) : new Color32(8, 4, 4, 255)).ToArray());
        return t;
    }

    // A piton whose material has a red main texture.
    Material Piton(string name)
    {
        // Every test names the materials it expects recolored in place with the (Instance) suffix;
        // the first-scan test expects a material without it to be cloned instead.
        Material m = Paint(name + " (Instance)", Red);
        m.SetTexture(MainTexId, RedTexture());
        Place(name, null, m);
        return m;
    }

    static Color32 Pixel(Material m, int texId, int index)
    {
        return ((Texture2D)m.GetTexture(texId)).GetPixels32()[index];
    }

    static Renderer Place(string name, Transform parent, params Material[] materials)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent;
        Renderer r = go.AddComponent<Renderer>();
        r.sharedMaterials = materials;
        return r;
    }

    // Nested objects, outermost first; gives the innermost.
    static Transform Chain(params string[] names)
    {
        Transform t = null;
        foreach (string n in names)
        {
            Transform child = new GameObject(n).transform;
            child.parent = t;
            t = child;
        }
        return t;
    }

    // Frames at 60 per second, each with a moment for the texture threads; the input goes to the first.
    static void Run(float seconds, params Event[] input)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++)
        {
            Engine.Frame(1f / 60f, i == 0 ? input : new Event[0]);
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// For example, U(100, 10) is 240,60 on screen.
    /// </summary>
    static Vector2 U(float x, float y) { return new Vector2(40f + x * 2f, 40f + y * 2f); }
    static Event Mouse(EventType type, Vector2 at) { return new Event { type = type, mousePosition = at }; }
    static void Click(Vector2 at) { Run(1f / 60f, Mouse(EventType.MouseDown, at), Mouse(EventType.MouseUp, at)); }
    static void PressKey() { Run(1f / 60f, new Event { type = EventType.KeyDown, keyCode = KeyCode.F6 }); }
    static bool MenuShown() { return Engine.screen.Any(p => p.r != 0); }

    static void Drag(Vector2 from, Vector2 to)
    {
        Run(1f / 60f, Mouse(EventType.MouseDown, from));
        Run(1f / 60f, Mouse(EventType.MouseDrag, to));
        Run(1f / 60f, Mouse(EventType.MouseUp, to));
    }

    void Preset(string text)
    {
        Directory.CreateDirectory(configDir);
        // The file name is the plug-in's GUID plus .cfg, which is how the BaseUnityPlugin stub
        // names it.
        File.WriteAllText(Path.Combine(configDir, "you.greenholds.cfg"), text);
    }

    string Setting(string key)
    {
        // The first line that starts with the key wins, whatever its section; the 3 skips the " =
        // " that the stub's Save writes.
        string line = File.ReadAllLines(Path.Combine(configDir, "you.greenholds.cfg")).First(l => l.StartsWith(key + " = "));
        return line.Substring(key.Length + 3);
    }

    float Number(string key) { return float.Parse(Setting(key), CultureInfo.InvariantCulture); }

    [Fact]
    public void LoadingWritesDefaultsAndKeepsSavedValues()
    {
        Preset("[Color]\nHue = 0.6666667\n");
        Material m = Paint("Hold (Instance)", Red);
        Place("Handhold", null, m);
        Load();
        // Only Hue came from the file; the rest are the defaults Bind wrote, and the bool appears
        // in the stub's lowercase form.
        Assert.Equal(new[] { "0.6666667", "1", "1", "1", "F6", "0", "true", "3", "2" },
            new[] { "Hue", "Saturation", "Brightness", "ShaderStrength", "ToggleKey", "PixelScale", "ShowPerformanceInfo", "HiddenEveryNFrames", "TextureJobsPerFrame" }.Select(Setting));
        // This is 72 frames, past the first scan, which the next test places between 0.9 and 1.1
        // s.
        Run(1.2f);
        Assert.Equal(Blue32, (Color32)m.GetColor(ColorId));
    }

    [Fact]
    public void ScanFindsHoldsByOwnOrFirstTwoParentsNamesOutsideInventory()
    {
        // Each path runs outermost first and ends with the renderer's own name. Grip counts as a
        // hold under Pitons and under RebarWall/Bolt, which are at most two levels up, but not
        // under Ladder, three levels up. The last path has a hold's own name but Inventory eight
        // levels up, so it must stay red.
        string[][] places =
        {
            new[] { "Handhold_A" }, new[] { "Pitons", "Grip" }, new[] { "RebarWall", "Bolt", "Grip" },
            new[] { "Ladder", "b", "a", "Grip" }, new[] { "Inventory", "1", "2", "3", "4", "5", "6", "7", "Handhold" }
        };
        Material[] ms = places.Select(p => Paint(p.Last() + " (Instance)", Red)).ToArray();
        for (int i = 0; i < places.Length; i++)
            Place(places[i].Last(), places[i].Length > 1 ? Chain(places[i].Take(places[i].Length - 1).ToArray()) : null, ms[i]);
        Load();
        Run(1.2f);
        Assert.Equal(new[] { Green32, Green32, Green32, (Color32)Red, (Color32)Red }, ms.Select(m => (Color32)m.GetColor(ColorId)));
    }

    [Fact]
    public void FirstScanTurnsRedHoldGreenAndCopiesSharedMaterials()
    {
        Material m = Paint("Hold (Instance)", Red);
        Place("Handhold_01", null, m);
        Material shared = Paint("HoldRed", Red);
        Renderer hold = Place("Handhold_02", null, shared), rock = Place("Rock", null, shared);
        Load();
        // After 54 frames the material is still red, and 12 more frames turn it green, so the
        // first scan falls between 0.9 and 1.1 s after Load.
        Run(0.9f);
        Assert.Equal(Red, m.GetColor(ColorId));
        Run(0.2f);
        Assert.Equal(Green32, (Color32)m.GetColor(ColorId));
        // The hold's shared material is swapped for a green copy, while the rock keeps the
        // untouched original.
        Assert.Equal("HoldRed (GreenClone)", hold.sharedMaterials[0].name);
        Assert.Equal(Green32, (Color32)hold.sharedMaterials[0].GetColor(ColorId));
        Assert.Same(shared, rock.sharedMaterials[0]);
        Assert.Equal(Red, shared.GetColor(ColorId));
    }

    [Fact]
    public void PropertyBlockColorsAreRecolored()
    {
        Renderer r = Place("Handhold", null, Paint("Plain (Instance)", Color.white));
        MaterialPropertyBlock b = new MaterialPropertyBlock();
        b.SetColor(ColorId, Red);
        r.SetPropertyBlock(b);
        Load();
        Run(1.2f);
        // The stub copies blocks out, so the block must be read back to see the plug-in's change.
        r.GetPropertyBlock(b);
        Assert.Equal(Green32, (Color32)b.GetColor(ColorId));
    }

    [Fact]
    public void PitonTextureIsRepaintedKeepingGraysAndBlacks()
    {
        Material m = Piton("Piton");
        Load();
        Run(1.5f);
        // Pixels 0, 8 and 12 sample the red, gray and near-black bands; red (200,40,40) at hue 1/3
        // becomes (40,200,40).
        Assert.Equal(new[] { new Color32(40, 200, 40, 255), new Color32(128, 112, 112, 255), new Color32(8, 4, 4, 255) },
            new[] { 0, 8, 12 }.Select(i => Pixel(m, MainTexId, i)));
    }

    [Fact]
    public void MenuKeyFreesCursorAndClosingRestoresItAndSaves()
    {
        Load();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        PressKey();
        Run(1f / 60f);
        Assert.True(MenuShown());
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Click(WheelBlue);
        PressKey();
        Assert.False(MenuShown());
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Assert.Equal(2f / 3f, Number("Hue"), 3);
    }

    [Fact]
    public void PickedColorAppliesAtOnceAndIsSavedAndPaintedWhenStill()
    {
        Material m = Paint("Hold (Instance)", Red);
        m.SetColor(EmissionId, Red);
        Place("Handhold", null, m);
        Material piton = Piton("Piton");
        Load();
        Run(1.5f);
        PressKey();
        Click(WheelBlue);
        Run(1f / 60f);
        Assert.Equal(Blue32, (Color32)m.GetColor(ColorId));
        Drag(U(218.5f, 80f), U(167f, 80f));       // brightness to 0.5
        Drag(U(218.5f, 110f), U(100f, 110f));     // shader strength to 0
        Run(1f / 60f);
        // Blue at brightness 0.5: 0.8 × 0.5 = 0.4 gives 102, and 0.1 × 0.5 = 0.05 gives 13.
        Assert.Equal(new Color32(13, 13, 102, 255), (Color32)m.GetColor(ColorId));
        Assert.Equal(Red, m.GetColor(EmissionId));
        // Hue is still 1/3 after one frame: the save and the texture repaint wait until the
        // controls have been still, as the half-second run below shows.
        Assert.Equal(1f / 3f, Number("Hue"), 3);
        Assert.Equal(new Color32(40, 200, 40, 255), Pixel(piton, MainTexId, 0));
        // Half a second later both have caught up; (200,40,40) at hue 2/3 and half brightness
        // becomes (20,20,100).
        Run(0.5f);
        Assert.Equal(new[] { 0.667f, 0.5f, 0f }, new[] { "Hue", "Brightness", "ShaderStrength" }.Select(k => (float)Math.Round(Number(k), 3)));
        Assert.Equal(new Color32(20, 20, 100, 255), Pixel(piton, MainTexId, 0));
    }

    [Fact]
    public void PerformanceCheckboxFlipsSetting()
    {
        Load();
        PressKey();
        Click(U(20f, 144f));
        Assert.Equal("false", Setting("ShowPerformanceInfo"));
    }

    [Theory]
    [InlineData("0", 216f, "3")]   // automatic is 2 on a 1080 px screen
    [InlineData("0", 168f, "1")]
    [InlineData("6", 216f, "6")]
    [InlineData("1", 168f, "1")]
    public void MenuSizeButtonsSetPixelScaleWithinOneToSix(string saved, float buttonX, string expected)
    {
        Preset("[Menu]\nPixelScale = " + saved + "\n");
        Load();
        PressKey();
        int ps = saved == "0" ? 2 : int.Parse(saved);
        // The window keeps to the screen, so at scale 6 it sits at the top.
        float oy = ps == 6 ? 0f : 40f;
        // At scale 6 the window is 229 × 6 = 1374 px tall, more than 1080, so it sits at the top.
        // The button at 216 raises the scale and the one at 168 lowers it, stopping at 6 and at 1.
        Click(new Vector2(40f + buttonX * ps, oy + 183f * ps));
        Assert.Equal(expected, Setting("PixelScale"));
    }

    [Fact]
    public void ResetReturnsToFullGreen()
    {
        Preset("[Color]\nHue = 0.6666667\nSaturation = 0.5\nBrightness = 0.5\nShaderStrength = 0.5\n");
        Load();
        PressKey();
        // Reset sits at 44,208. Run(0.5f) lets the idle save happen, and 1/3 is written as
        // 0.33333334, the float's invariant text.
        Click(U(44f, 208f));
        Run(0.5f);
        Assert.Equal(new[] { "0.33333334", "1", "1", "1" }, new[] { "Hue", "Saturation", "Brightness", "ShaderStrength" }.Select(Setting));
    }

    [Fact]
    public void SaveAndCloseClosesAndSaves()
    {
        Load();
        PressKey();
        Click(WheelBlue);
        // Save-and-close at 169,208 saves within its own click frame, without the idle wait used
        // elsewhere.
        Click(U(169f, 208f));
        Assert.False(MenuShown());
        Assert.Equal(2f / 3f, Number("Hue"), 3);
    }

    [Fact]
    public void TitleBarDragMovesWindowWithinScreen()
    {
        Load();
        PressKey();
        // U(100,10) is 240,60 in the title bar, and the drag aims far off screen.
        Drag(U(100f, 10f), new Vector2(5000f, 5000f));
        Color32 border = new Color32(209, 209, 214, 255);
        // 472x458 px at scale 2, so the window stops at 1448,622 on a 1920x1080 screen.
        Assert.Equal(new[] { border, border, new Color32(0, 0, 0, 0) },
            new[] { 700 * 1920 + 1448, 700 * 1920 + 1919, 100 * 1920 + 40 }.Select(i => Engine.screen[i]));
    }

    [Fact]
    public void GameChangesAreTintedAgainWhileGraysAndDarksStay()
    {
        Color gray = new Color(0.5f, 0.45f, 0.45f, 1f), dark = new Color(0.04f, 0f, 0f, 1f);
        Material m = Paint("Hold (Instance)", Red), g = Paint("Gray (Instance)", gray), d = Paint("Dark (Instance)", dark);
        Place("Handhold", null, m, g, d);
        Load();
        Run(1.2f);
        // Orange (0.9,0.5,0.1) has saturation 0.889 and value 0.9, so at hue 1/3 it becomes
        // (0.1,0.9,0.1), or 26,230,26, after one frame.
        m.SetColor(ColorId, new Color(0.9f, 0.5f, 0.1f, 1f));
        Run(1f / 60f);
        Assert.Equal(new Color32(26, 230, 26, 255), (Color32)m.GetColor(ColorId));
        // The gray has saturation 0.1 and the dark color has value 0.04; both are expected to stay
        // untouched.
        Assert.Equal((gray, dark), (g.GetColor(ColorId), d.GetColor(ColorId)));
    }

    [Fact]
    public void ShaderStrengthBlendsEmissionShimmerAndGlowButNotMainTexture()
    {
        Preset("[Color]\nShaderStrength = 0.5\n");
        Material m = Paint("Hold (Instance)", Red);
        m.SetColor(EmissionId, new Color(0.5f, 0.05f, 0.05f, 1f));
        m.SetColor(ShimmerId, new Color(0.9f, 0.2f, 0.2f, 0.5f));
        Texture2D main = RedTexture();
        m.SetTexture(MainTexId, main);
        m.SetTexture(GlowTexId, RedTexture());
        Place("Handhold", null, m);
        Load();
        Run(1.5f);
        // At strength 0.5 each value lands halfway to its green form. For example, emission
        // (0.5,0.05,0.05) and its green (0.05,0.5,0.05) give (0.275,0.275,0.05), or 70,70,13,
        // while _Color goes fully green.
        Assert.Equal(new[] { Green32, new Color32(70, 70, 13, 255), new Color32(115, 153, 26, 128) },
            new[] { ColorId, EmissionId, ShimmerId }.Select(id => (Color32)m.GetColor(id)));
        Assert.Same(main, m.GetTexture(MainTexId));
        // The glow pixel (200,40,40) and its green form (40,200,40) average to (120,120,40).
        Assert.Equal(new Color32(120, 120, 40, 255), Pixel(m, GlowTexId, 0));
    }

    [Fact]
    public void HiddenHoldsAreVisitedEveryNthFrame()
    {
        Preset("[Performance]\nHiddenEveryNFrames = 4\n");
        Material seen = Paint("Seen (Instance)", Red), hidden = Paint("Hidden (Instance)", Red);
        Place("Handhold_Seen", null, seen);
        Place("Handhold_Hidden", null, hidden).isVisible = false;
        Load();
        Run(1.2f);
        int seenCount = 0, hiddenCount = 0;
        // Each frame starts red again, so each count is the number of frames in which the plug-in
        // touched the material: every frame for the seen one, and every fourth frame (2 of 8) for
        // the hidden one.
        for (int i = 0; i < 8; i++)
        {
            seen.SetColor(ColorId, Red);
            hidden.SetColor(ColorId, Red);
            Run(1f / 60f);
            if (!seen.GetColor(ColorId).Equals(Red)) seenCount++;
            if (!hidden.GetColor(ColorId).Equals(Red)) hiddenCount++;
        }
        Assert.Equal((8, 2), (seenCount, hiddenCount));
    }

    [Fact]
    public void ReplacedTextureIsDestroyedFiveSecondsLater()
    {
        Material m = Piton("Piton");
        Load();
        Run(1.5f);
        Texture first = m.GetTexture(MainTexId);
        PressKey();
        Click(WheelBlue);
        Run(0.5f);
        Texture second = m.GetTexture(MainTexId);
        // The old texture still exists 5 s after the click and is gone by 6 s, which fits a
        // five-second delay from its replacement within the first half second.
        Run(4.5f);
        Assert.True(first != second && first != null);
        Run(1f);
        Assert.True(first == null && second != null);
    }

    // A scene change unloads the hold, its material and texture; the cleanup about every 60 s drops the repaint.
    [Fact]
    public void RepaintOfUnloadedTextureIsDestroyedAtCleanup()
    {
        Material m = Piton("Piton");
        Texture source = m.GetTexture(MainTexId);
        Load();
        Run(1.5f);
        Texture green = m.GetTexture(MainTexId);
        Assert.NotSame(source, green);
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)[0].gameObject);
        UnityEngine.Object.Destroy(m);
        UnityEngine.Object.Destroy(source);
        // 120 frames of 0.5 s cover 60 s, one cleanup period, in few frames.
        for (int i = 0; i < 120; i++) Engine.Frame(0.5f);
        Assert.True(green == null);
    }

    [Fact]
    public void GoneTextureSourceFailsWithoutStoppingOthers()
    {
        Texture gone = Piton("Piton_A").GetTexture(MainTexId);
        Material b = Piton("Piton_B");
        Load();
        Run(1.5f);
        // Piton_A's source is destroyed before the repaint to blue starts, and Piton_B must still
        // reach (40,40,200).
        UnityEngine.Object.Destroy(gone);
        PressKey();
        Click(WheelBlue);
        Run(0.6f);
        Assert.Equal(new Color32(40, 40, 200, 255), Pixel(b, MainTexId, 0));
    }

    [Fact]
    public void RenderersThatLeaveTheSceneDropOut()
    {
        Material m = Paint("Shared (Instance)", Red);
        Renderer hold = Place("Handhold", null, m);
        Place("Rock", null, m);
        Load();
        Run(1.2f);
        UnityEngine.Object.Destroy(hold.gameObject);
        // The rock shares the material but is not a hold, so once the hold is gone nothing should
        // tint the material again.
        m.SetColor(ColorId, Red);
        Run(1f);
        Assert.Equal(Red, m.GetColor(ColorId));
    }
}
