/*
 * Each test builds a fresh scene with Mod.Scene, which first sets back any settings the previous
 * test changed. The test then alters one setting, item field or scene object and drives input by
 * charging, pressing keys, throwing and running frames. It asserts on which preview objects are
 * active under the preview root, or on what the console log holds. Theories repeat the same steps
 * across settings, items or branches.
 */
using BepInEx.Configuration;
using CloudFungusPrediction;
using Peak;
using UnityEngine;
using Xunit;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Each row gives a static bool field on Plugin by name, the held item, the pitch, whether
    /// Mouse1 is held, whether the item is thrown, and the preview that must stay hidden. Only the
    /// ground row pitches down to -60 and throws, then waits two seconds before checking.
    /// </summary>
    [Theory]
    [InlineData("EnablePrediction", "cloud", 30f, false, false, "CloudFungusPrediction")]
    [InlineData("EnableInstantPrediction", "cloud", 30f, false, false, "CloudFungusPrediction")]
    [InlineData("EnablePhysicsGhost", "cloud", 30f, true, false, "CloudFungusPhysicsGhost")]
    [InlineData("EnableWarpFungusPreview", "warp", 30f, false, false, "WarpFungusPreviewLine")]
    [InlineData("EnableBounceFungusPreview", "bounce", 30f, false, false, "BounceFungusPreview")]
    [InlineData("EnableGroundPreview", "cloud", -60f, false, true, "CloudFungusPrediction")]
    public void ASettingSwitchedOffStopsItsPreview(string setting, string item, float pitch, bool key, bool thrown, string preview)
    {
        using var host = Mod.Scene(item, pitch);
        // A name that matches no field makes GetField return null and GetValue throw, so every row
        // must name an existing Plugin field.
        Mod.Set((ConfigEntry<bool>)typeof(Plugin).GetField(setting).GetValue(null), false);
        Mod.Charge(host, 0.5f);
        host.Key(KeyCode.Mouse1, key);
        host.Run(0.5f);
        if (thrown)
        {
            Mod.Throw(host);
            host.Run(2f);
        }
        Assert.Empty(Mod.Shown(preview));
    }

    [Fact]
    public void AThrowThatFallsFarBelowTheThrowPointGivesNoInstantPreview()
    {
        using var host = Mod.Scene("cloud", -90f);
        // With the ground gone, a straight-down throw has no surface beneath it.
        Object.DestroyImmediate(host.Ground);
        host.Item.GetComponent<CloudFungus>().timeAliveNeeded = 1000f;
        host.Character.input.dropIsPressed = true;
        // The engine is stepped directly, twenty frames of 0.05 s, while drop stays held, so the
        // item is charged for one second and never thrown.
        for (int frame = 0; frame < 20; frame++) Engine.Step(0.05f);
        Assert.Empty(Mod.Shown("CloudFungusPrediction"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AWarpHitOffTheTerrainOrOutsideTheTimeWindowMarksNoWarpPoint(bool defaultLayer)
    {
        using var host = Mod.Scene("warp");
        // The true row moves the wall off the terrain layer, and the false row shortens maxTime to
        // 0.5 s; either way the line still shows but no marker does.
        if (defaultLayer) host.Wall.layer = LayerMask.NameToLayer("Default");
        else host.Item.GetComponent<WarpOnThrow>().maxTime = 0.5f;
        Mod.Charge(host, 1f);
        Mod.One("WarpFungusPreviewLine");
        Assert.Empty(Mod.Shown("WarpFungusPreviewMarker"));
    }

    [Fact]
    public void BounceHitsSlowerThanMinBreakVelocityDoNotCount()
    {
        using var host = Mod.Scene("bounce");
        // A second floor far below, which the throw would reach fast enough if it went through the ground.
        GameObject below = Object.Instantiate(host.Ground);
        below.transform.position = new Vector3(0f, -30.5f, 0f);
        host.Item.GetComponent<ShelfShroom>().minBreakVelocity = 15f;
        Mod.Charge(host, 0.5f);
        var shown = Mod.Shown("BounceFungusPreview");
        // The extra floor is destroyed before the assertion, so it is removed even when the
        // assertion fails.
        Object.DestroyImmediate(below);
        Assert.Empty(shown);
    }

    [Fact]
    public void RemoveGhostDelayKeepsTheGhostAndRestoreInstantDelayKeepsTheInstantPreviewHidden()
    {
        using var host = Mod.Scene("cloud");
        // Timeline after release: at 0.3 s the ghost stays and the instant preview is still
        // hidden; at 0.7 s the 0.5 s restore delay has passed, so both show; at 1.1 s the 1 s
        // remove delay has passed and the ghost is gone.
        Mod.Set(Plugin.RemoveGhostDelay, 1f);
        Mod.Set(Plugin.RestoreInstantDelay, 0.5f);
        Mod.Charge(host, 0.5f);
        host.Key(KeyCode.Mouse1, true);
        host.Run(1f);
        host.Key(KeyCode.Mouse1, false);
        host.Run(0.3f);
        Mod.One("CloudFungusPhysicsGhost");
        Assert.Empty(Mod.Shown("CloudFungusPrediction"));
        host.Run(0.4f);
        Mod.One("CloudFungusPhysicsGhost");
        Mod.One("CloudFungusPrediction");
        host.Run(0.4f);
        Assert.Empty(Mod.Shown("CloudFungusPhysicsGhost"));
    }

    [Theory]
    [InlineData(true, "[CFGhost] 按下预览键，但手中的 Stone(Clone) 不是可预览的蘑菇")]
    [InlineData(false, "[CFGhost] 按下预览键，但手上没有可预览的蘑菇")]
    public void ThePreviewKeyStartsNoGhostWithoutAMushroomInHand(bool holding, string logged)
    {
        using var host = Mod.Scene("stone");
        if (!holding)
        {
            // Clearing both links leaves nothing in hand, which takes the second logged branch.
            host.Character.data.currentItem = null;
            host.Item.holderCharacter = null;
        }
        host.Key(KeyCode.Mouse1, true);
        host.Run(0.5f);
        Assert.Contains(logged, Mod.Log.ToString());
        Assert.Empty(Mod.Shown("CloudFungusPhysicsGhost"));
        Assert.Empty(Mod.Shown("WarpFungusPhysicsGhost"));
    }

    [Fact]
    public void APreviewKeyWithAModifierNeedsTheModifierHeldToo()
    {
        using var host = Mod.Scene("cloud");
        // Holding F alone for 0.1 s starts no ghost, and adding LeftShift starts one.
        Mod.Set(Plugin.PreviewKey, new KeyboardShortcut(KeyCode.F, KeyCode.LeftShift));
        Mod.Charge(host, 0.5f);
        host.Key(KeyCode.F, true);
        host.Run(0.1f);
        Assert.Empty(Mod.Shown("CloudFungusPhysicsGhost"));
        host.Key(KeyCode.LeftShift, true);
        host.Run(0.1f);
        Mod.One("CloudFungusPhysicsGhost");
    }

    [Fact]
    public void AGhostWhosePrefabIsMissingStaysOffUntilThePluginUnloads()
    {
        using var host = Mod.Scene("cloud");
        // An unknown item name makes the ghost unavailable. After the name is set back and the key
        // pressed again, it still stays off, and only Mod.Reload brings it back.
        host.Item.name = "Unknown(Clone)";
        Mod.Charge(host, 0.5f);
        host.Key(KeyCode.Mouse1, true);
        host.Run(0.1f);
        Assert.Contains("[CFGhost] 物理幽灵不可用", Mod.Log.ToString());
        host.Item.name = "CloudFungus(Clone)";
        host.Key(KeyCode.Mouse1, false);
        host.Run(0.1f);
        host.Key(KeyCode.Mouse1, true);
        host.Run(0.1f);
        Assert.Empty(Mod.Shown("CloudFungusPhysicsGhost"));
        Mod.Reload();
        host.Run(0.1f);
        Mod.One("CloudFungusPhysicsGhost");
    }
}
