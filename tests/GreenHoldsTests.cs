using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The engine stand-in is one static world, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GreenHoldsTests : IDisposable
{
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly Color Red = new Color(0.8f, 0.1f, 0.1f, 1f);
    readonly string configDir = Path.Combine(Path.GetTempPath(), "greenholds-tests-" + Guid.NewGuid());
    readonly Shader shader;

    public GreenHoldsTests()
    {
        Engine.Reset();
        Paths.ConfigPath = configDir;
        shader = new Shader("Holds", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
    }

    public void Dispose()
    {
        if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
    }

    // Loaded as BepInEx loads it.
    static GreenHolds Load()
    {
        return new GameObject("BepInEx_Manager").AddComponent<GreenHolds>();
    }

    Material Paint(string name, Color color)
    {
        Material m = new Material(shader) { name = name };
        m.SetColor(ColorId, color);
        return m;
    }

    static Renderer Place(string name, Transform parent, params Material[] materials)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent;
        Renderer r = go.AddComponent<Renderer>();
        r.sharedMaterials = materials;
        return r;
    }

    // Frames at 60 per second; the input goes to the first.
    static void Run(float seconds, params Event[] input)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++)
            Engine.Frame(1f / 60f, i == 0 ? input : new Event[0]);
    }

    [Fact]
    public void FirstScanTurnsRedHoldGreen()
    {
        Material m = Paint("Hold (Instance)", Red);
        Place("Handhold_01", null, m);
        Load();
        Run(0.9f);
        Assert.Equal(Red, m.GetColor(ColorId));
        Run(0.2f);
        Assert.Equal(new Color32(26, 204, 26, 255), (Color32)m.GetColor(ColorId));
    }
}
