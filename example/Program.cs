// The host's part, played as the game and BepInEx would: a small scene of holds, the plug-in
// loaded with AddComponent, then frames and input through the engine stand-in's frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

static class Program
{
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    static readonly Shader shader = new Shader("Climbing/Hold",
        ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color), ("_ShimmerColor", ShaderPropertyType.Color),
        ("_Emission", ShaderPropertyType.Float), ("_MainTex", ShaderPropertyType.Texture), ("_EmissionMap", ShaderPropertyType.Texture),
        ("_BumpMap", ShaderPropertyType.Texture));
    static readonly List<Renderer> renderers = new List<Renderer>();
    // The menu's layout in DrawMenu: window origin 40,40 and pixel scale 2 on a 1080 px screen.
    const float Ox = 40f, Oy = 40f, Ps = 2f;

    static void Main(string[] args)
    {
        Material shared = Paint("HoldRed", null, null);
        Add("Handhold_07", new GameObject("Route_3").transform, shared);
        Add("Rock_12", null, shared);
        Add("Piton_02", null, Paint("Piton (Instance)", RedTexture("PitonRock"), RedTexture("PitonGlow")));
        Transform rungs = new GameObject("Rungs").transform;
        rungs.parent = new GameObject("Ladder").transform;
        Add("Rung_4", rungs, Paint("Metal (Instance)", RedTexture("RungMetal"), null));
        Add("Handhold_21", null, Paint("Grate_Red (Instance)", RedTexture("Grate"), null));
        Add("Handhold_Spare", new GameObject("Inventory").transform, Paint("Spare (Instance)", null, null));
        Renderer block = Add("Handhold_Block", null, Paint("Plain (Instance)", null, null));
        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        mpb.SetColor(ColorId, new Color(0.8f, 0.16f, 0.16f, 1f));
        mpb.SetColor(EmissionId, new Color(0.5f, 0.05f, 0.05f, 1f));
        block.SetPropertyBlock(mpb);
        Add("Rebar_Hidden", null, Paint("Rebar (Instance)", null, null)).isVisible = false;

        Print("Before:");
        new GameObject("BepInEx_Manager").AddComponent<GreenHolds>();
        Run(2f);
        Print("After two seconds:");

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), Setting("ToggleKey"));
        // The menu frees the cursor from the next frame on.
        Run(2f / 60f, new Event { type = EventType.KeyDown, keyCode = key });
        Console.WriteLine("Menu open (" + key + "): cursor " + Cursor.lockState + ", visible " + Cursor.visible);
        // The wheel is 88 units wide at 12,41; blue is hue 2/3, at full saturation near the rim.
        float angle = 2f / 3f * 2f * Mathf.PI;
        Click(U(56f + Mathf.Cos(angle) * 43f, 85f - Mathf.Sin(angle) * 43f));
        // The brightness slider spans 110..224 at y 74..87; its thumb travel is inset by half a
        // thumb, 5.5 units. Dragged from 1 to 0.75.
        Run(1f / 60f, Mouse(EventType.MouseDown, U(218.5f, 80f)));
        Run(1f / 60f, Mouse(EventType.MouseDrag, U(115.5f + 0.75f * 103f, 80f)));
        Run(1f / 60f, Mouse(EventType.MouseUp, U(115.5f + 0.75f * 103f, 80f)));
        Run(0.5f);
        Print("After picking blue at brightness 0.75:");
        Console.WriteLine("Saved: Hue = " + Setting("Hue") + ", Saturation = " + Setting("Saturation") + ", Brightness = " + Setting("Brightness") +
                          ", ShaderStrength = " + Setting("ShaderStrength"));
        string image = args.Length > 0 ? args[0] : "menu.ppm";
        WriteScreen(image);
        Console.WriteLine("Menu drawn to " + image);

        // SAVE AND CLOSE is 110x18 units at 114,199.
        Click(U(169f, 208f));
        Run(1f / 60f);
        Console.WriteLine("Menu closed: cursor " + Cursor.lockState + ", visible " + Cursor.visible);
    }

    static Material Paint(string name, Texture2D main, Texture2D glow)
    {
        Material m = new Material(shader) { name = name };
        m.SetColor(ColorId, new Color(0.8f, 0.16f, 0.16f, 1f));
        m.SetColor(EmissionId, new Color(0.5f, 0.05f, 0.05f, 1f));
        m.SetTexture(Shader.PropertyToID("_MainTex"), main);
        m.SetTexture(Shader.PropertyToID("_EmissionMap"), glow);
        return m;
    }

    // 4x4: the bottom two rows red, then a gray row and a near-black row.
    static Texture2D RedTexture(string name)
    {
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        Color32[] px = new Color32[16];
        for (int i = 0; i < 16; i++)
            px[i] = i < 8 ? new Color32(200, 40, 40, 255) : i < 12 ? new Color32(128, 128, 128, 255) : new Color32(8, 4, 4, 255);
        t.SetPixels32(px);
        t.Apply(false, false);
        return t;
    }

    static Renderer Add(string name, Transform parent, Material material)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent;
        Renderer r = go.AddComponent<Renderer>();
        r.sharedMaterials = new[] { material };
        renderers.Add(r);
        return r;
    }

    // Frames at 60 per second, each with a moment for the texture jobs' threads; the input goes
    // to the first.
    static void Run(float seconds, params Event[] input)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++)
        {
            Engine.Frame(1f / 60f, i == 0 ? input : new Event[0]);
            Thread.Sleep(1);
        }
    }

    static Vector2 U(float x, float y) { return new Vector2(Ox + x * Ps, Oy + y * Ps); }
    static Event Mouse(EventType type, Vector2 at) { return new Event { type = type, mousePosition = at }; }
    static void Click(Vector2 at) { Run(1f / 60f, Mouse(EventType.MouseDown, at), Mouse(EventType.MouseUp, at)); }

    static void Print(string title)
    {
        Console.WriteLine(title);
        foreach (Renderer r in renderers)
        {
            string path = r.name;
            for (Transform t = r.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            Material m = r.sharedMaterials[0];
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            Color32 color = b.isEmpty ? m.GetColor(ColorId) : b.GetColor(ColorId);
            Color32 glow = b.isEmpty ? m.GetColor(EmissionId) : b.GetColor(EmissionId);
            Texture2D main = m.GetTexture(Shader.PropertyToID("_MainTex")) as Texture2D;
            Console.WriteLine("  " + path.PadRight(24) + (b.isEmpty ? " material " : " block    ") + m.name.PadRight(21) +
                              " _Color " + color + "  _EmissionColor " + glow + (main == null ? "" : "  _MainTex[0] " + main.GetPixels32()[0]));
        }
    }

    static string Setting(string key)
    {
        string path = Path.Combine(Paths.ConfigPath, "you.greenholds.cfg");
        string line = File.ReadAllLines(path).First(l => l.StartsWith(key + " ="));
        return line.Substring(key.Length + 2).Trim();
    }

    // Binary PPM, top row first like the screen buffer.
    static void WriteScreen(string path)
    {
        using (FileStream f = File.Create(path))
        {
            byte[] header = System.Text.Encoding.ASCII.GetBytes("P6\n" + Screen.width + " " + Screen.height + "\n255\n");
            f.Write(header, 0, header.Length);
            foreach (Color32 c in Engine.screen) { f.WriteByte(c.r); f.WriteByte(c.g); f.WriteByte(c.b); }
        }
    }
}
