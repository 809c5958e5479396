using System.IO;
using System.Linq;
using CloudFungusPrediction;
using HarmonyLib;
using UnityEngine;
using Xunit;

// One test a job of the mod, played through the host's scene.
public class JobTests
{
    [Fact]
    public void LoadingBindsTheSettingsWritesTheConfigPatchesTheGameAndStartsTheKeyListener()
    {
        Mod.Scene("stone").Dispose();
        Assert.Equal(new[]
        {
            "Enable Prediction = true", "Enable Instant Prediction = true", "Enable Ground Preview = true",
            "Enable Physics Ghost = true", "Preview Key = Mouse1", "Enable Bounce Fungus Preview = true",
            "Preview Transparency = 0.6", "Ghost Transparency = 0.85", "Hide Instant While Previewing = true",
            "Restore Instant Delay = 0", "Remove Ghost Delay = 0", "Enable Warp Fungus Preview = true",
            "Warp Preview Color = 9E61FFFF",
        }, File.ReadAllLines(Path.Combine("BepInEx", "config", "CloudFungusPrediction.cfg")).Where(l => l.Contains(" = ")));
        Assert.Equal(new[] { "CharacterItems.DoDropping", "CharacterItems.Update", "CloudFungus.Break", "CloudFungus.Update", "Item.RPC_SetThrownData" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, System.StringComparer.Ordinal));
        Assert.NotNull(GameObject.Find("[CloudFungusPrediction]GhostBinder"));
    }

    [Fact]
    public void ChargingACloudFungusShowsWhereItWillBurst()
    {
        using var host = Mod.Scene("cloud");
        Mod.Charge(host, 0.5f);
        GameObject preview = Mod.One("CloudFungusPrediction");
        Assert.Equal(0.6f, preview.GetComponent<Renderer>().sharedMaterial.color.a, 3);
        Vector3 predicted = preview.transform.position;
        Mod.Throw(host);
        Assert.True(preview == null);
        Mod.Near(predicted, Mod.Burst(host), 0.25f);
    }

    [Fact]
    public void ThePreviewKeyFliesAGhostThatLandsNearTheInstantPreviewWhileHidingIt()
    {
        using var host = Mod.Scene("cloud");
        Mod.Charge(host, 0.5f);
        Vector3 instant = Mod.One("CloudFungusPrediction").transform.position;
        host.Key(KeyCode.Mouse1, true);
        host.Run(1f);
        Mod.Near(instant, Mod.One("CloudFungusGhostPrediction").transform.position, 0.25f);
        Assert.Equal(0.85f, Mod.One("CloudFungusPhysicsGhost").GetComponent<Renderer>().sharedMaterial.color.a, 3);
        Assert.Empty(Mod.Shown("CloudFungusPrediction"));
        host.Key(KeyCode.Mouse1, false);
        host.Run(Host.FrameTime);
        Assert.Empty(Mod.Shown("CloudFungusPhysicsGhost"));
        Assert.Empty(Mod.Shown("CloudFungusGhostPrediction"));
    }

    [Fact]
    public void ChargingAWarpFungusAtTheWallDrawsItsArcToTheWarpPoint()
    {
        using var host = Mod.Scene("warp");
        Mod.Charge(host, 1f);
        var line = Mod.One("WarpFungusPreviewLine").GetComponent<LineRenderer>();
        Vector3 marker = Mod.One("WarpFungusPreviewMarker").transform.position;
        Assert.Equal(15f - 0.5f, marker.z, 3);
        Assert.InRange(marker.y, 0f, 6f);
        Assert.Equal(marker, line.GetPosition(line.positionCount - 1));
    }

    [Fact]
    public void AWarpGhostStopsAtTheWallWithTheMarkerAtItsWarpPoint()
    {
        using var host = Mod.Scene("warp");
        Mod.Charge(host, 1f);
        host.Key(KeyCode.Mouse1, true);
        host.Run(2f);
        Vector3 ghost = Mod.One("WarpFungusPhysicsGhost").transform.position;
        Assert.Equal(15f - 0.15f, ghost.z, 2);
        Mod.Near(new Vector3(ghost.x, ghost.y, 15f - 0.5f), Mod.One("WarpFungusPreviewMarker").transform.position, 0.01f);
    }

    [Fact]
    public void ChargingABounceFungusStandsItsPadOnTheGroundWhereItLands()
    {
        using var host = Mod.Scene("bounce");
        Mod.Charge(host, 0.5f);
        Transform pad = Mod.One("BounceFungusPreview").transform;
        Assert.Equal(0f, pad.position.y, 3);
        Mod.Near(Vector3.up, pad.rotation * Vector3.up, 1e-3f);
        Mod.Throw(host);
        for (int frames = 0; frames < 120 && host.Item.transform.position.y > 0.2f; frames++) host.Run(Host.FrameTime);
        Vector3 landed = host.Item.transform.position;
        Mod.Near(pad.position, new Vector3(landed.x, 0f, landed.z), 0.4f);
    }

    [Fact]
    public void ACloudFungusLyingOnTheGroundShowsItsCloudFromBothHooksUntilPickedUp()
    {
        using var host = Mod.Scene("cloud", -60f);
        Mod.Charge(host, 0.5f);
        Mod.Throw(host);
        host.Run(2f);
        Assert.Equal(ItemState.Ground, host.Item.itemState);
        var shown = Mod.Shown("CloudFungusPrediction");
        Assert.Equal(2, shown.Length);
        foreach (var preview in shown) Mod.Near(host.Item.transform.position, preview.transform.position, 1e-3f);
        host.Item.itemState = ItemState.Held;
        host.Run(Host.FrameTime);
        Assert.Empty(Mod.Shown("CloudFungusPrediction"));
        host.Item.itemState = ItemState.Ground;
        host.Run(Host.FrameTime);
        Assert.Equal(2, Mod.Shown("CloudFungusPrediction").Length);
    }

    [Fact]
    public void ABurstIsLoggedWithItsRealPositionAndLeavesNoPreview()
    {
        using var host = Mod.Scene("cloud");
        Mod.Charge(host, 0.5f);
        Mod.Throw(host);
        Vector3 burst = Mod.Burst(host);
        Assert.Contains($"[CFDebug] 实际破裂: pos={burst:F3}", Mod.Log.ToString());
        Assert.Empty(Mod.Shown("CloudFungusPrediction"));
    }

    [Fact]
    public void UnloadingThePluginLeavesNoPreviewGhostOrTrail()
    {
        using var host = Mod.Scene("cloud");
        Mod.Charge(host, 0.5f);
        host.Key(KeyCode.Mouse1, true);
        host.Run(1f);
        GameObject[] left =
        {
            CloudPreviewRoot.Root.gameObject, Mod.One("CloudFungusPhysicsGhost"), Mod.One("CloudFungusGhostPrediction"),
            Mod.One("CloudFungusGhostTrail"),
        };
        Object.DestroyImmediate(Plugin.Instance.gameObject);
        Assert.All(left, go => Assert.True(go == null, go?.name));
        Mod.Reload();
    }
}
