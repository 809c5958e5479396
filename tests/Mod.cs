using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CloudFungusPrediction;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine stand-in is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The mod as its host runs it: the plug-in loaded once, a scene a test, the console's log.
static class Mod
{
    public static readonly StringWriter Log = new StringWriter();
    private static readonly List<Action> Restore = new List<Action>();

    static Mod()
    {
        string config = Path.Combine("BepInEx", "config", "CloudFungusPrediction.cfg");
        if (File.Exists(config)) File.Delete(config);
        Console.SetOut(Log);
    }

    // Settings changed by the test before are set back first.
    public static Host Scene(string item, float pitch = 30f)
    {
        foreach (var restore in Enumerable.Reverse(Restore)) restore();
        Restore.Clear();
        Log.GetStringBuilder().Clear();
        Host.LoadPlugin();
        return new Host(item, pitch);
    }

    // Unloads the plug-in if it is loaded and loads it anew, taking its patches and key listener away
    // first as a loader that reloads a plug-in would.
    public static void Reload()
    {
        if (Plugin.Instance != null) UnityEngine.Object.DestroyImmediate(Plugin.Instance.gameObject);
        new Harmony("CloudFungusPrediction").UnpatchAll("CloudFungusPrediction");
        UnityEngine.Object.DestroyImmediate(GameObject.Find("[CloudFungusPrediction]GhostBinder"));
        Host.LoadPlugin();
    }

    public static void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        Restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    public static void Charge(Host host, float seconds)
    {
        host.Character.input.dropIsPressed = true;
        host.Run(seconds);
    }

    public static void Throw(Host host)
    {
        host.Character.input.dropIsPressed = false;
        host.Run(Host.FrameTime);
    }

    // The active objects of that name under the mod's preview root.
    public static GameObject[] Shown(string name)
    {
        Transform root = CloudPreviewRoot.Root;
        return Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).gameObject)
            .Where(go => go.activeSelf && go.name == name).ToArray();
    }

    public static GameObject One(string name) => Assert.Single(Shown(name));

    public static void Near(Vector3 expected, Vector3 actual, float within) =>
        Assert.True((expected - actual).magnitude < within, $"expected {expected:F3}, got {actual:F3}");

    public static Vector3 Burst(Host host)
    {
        for (int frames = 0; host.Item != null && frames < 300; frames++) host.Run(Host.FrameTime);
        return GameObject.Find("Cloud(Clone)").transform.position;
    }
}
