/*
 * Watches the configured shortcut and, on the frame it becomes held, starts a simulated throw
 * ghost for the local character's held mushroom: a warp ghost for items with WarpOnThrow, a
 * physics ghost for CloudFungus items. Throw direction and force come from
 * CloudFungusPredictionPatch's current values. Turning the physics ghost setting off, or
 * destroying the component, stops both ghosts.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CloudFungusPrediction;

// Drives the ghost preview with the mod's configured preview key, read through
// BepInEx's input wrapper (BepInEx.UnityInput.Current).
// Pressing the key starts a physics or warp ghost for the held mushroom, and the
// ghost is ticked with the key state every frame.
public class GhostPreviewBinder : MonoBehaviour
{
    /// <summary>
    /// Key state from the previous frame; comparing against it makes StartGhost fire once per
    /// press, not on every held frame.
    /// </summary>
    private bool _wasDown;

    private void Update()
    {
        if (Plugin.Instance == null || Plugin.EnablePhysicsGhost == null || !Plugin.EnablePhysicsGhost.Value)
        {
            if (PhysicsGhostPreview.IsActive) PhysicsGhostPreview.StopGhost("物理幽灵功能已关闭");
            if (WarpGhostPreview.IsActive) WarpGhostPreview.StopGhost("物理幽灵功能已关闭");
            // Reset so a key still held when the feature is re-enabled counts as a fresh press.
            _wasDown = false;
            return;
        }

        bool isDown = IsPreviewKeyHeld();
        if (isDown && !_wasDown) StartGhost();
        _wasDown = isDown;
        // Both ghosts are ticked on every enabled frame, including frames with the key up.
        PhysicsGhostPreview.Tick(isDown);
        WarpGhostPreview.Tick(isDown);
    }

    /// <summary>
    /// Every modifier and the main key must be held at once, e.g. Ctrl+G needs both keys; a main
    /// key of None disables the shortcut.
    /// </summary>
    private static bool IsPreviewKeyHeld()
    {
        if (Plugin.PreviewKey == null) return false;
        var shortcut = Plugin.PreviewKey.Value;
        if (shortcut.MainKey == KeyCode.None) return false;

        var modifiers = shortcut.Modifiers;
        if (modifiers != null)
        {
            foreach (KeyCode modifier in modifiers)
            {
                if (!IsKeyHeld(modifier)) return false;
            }
        }
        return IsKeyHeld(shortcut.MainKey);
    }

    /// <summary>
    /// Any exception from the input wrapper counts as not held, so it cannot escape Update.
    /// </summary>
    private static bool IsKeyHeld(KeyCode key)
    {
        if (key == KeyCode.None) return false;
        try
        {
            var input = UnityInput.Current;
            return input != null && input.GetKey(key);
        }
        catch
        {
            return false;
        }
    }

    private static void StartGhost()
    {
        Character character = LocalCharacter();
        if (character == null || character.data == null)
        {
            Plugin.Log.LogInfo("[CFGhost] 按下预览键，但取不到本地角色");
            return;
        }

        Item held = HeldItem(character);
        if (held == null)
        {
            Plugin.Log.LogInfo("[CFGhost] 按下预览键，但手上没有可预览的蘑菇");
            LogHoldState();
            return;
        }

        // WarpOnThrow is checked first, so an item carrying both components gets the warp ghost;
        // starting either ghost stops the other, so one runs at a time.
        var warpFungus = held.GetComponent<Peak.WarpOnThrow>();
        if (warpFungus != null)
        {
            if (Plugin.EnableWarpFungusPreview == null || !Plugin.EnableWarpFungusPreview.Value)
            {
                Plugin.Log.LogInfo("[WFGhost] 按下预览键，但曲迁菇预览已在配置中关闭");
                return;
            }
            Plugin.Log.LogInfo($"[WFGhost] 按下预览键，开始模拟（物品={held.name} 状态={held.itemState}）");
            PhysicsGhostPreview.StopGhost("切换到曲迁菇");
            WarpGhostPreview.StartGhost(held, warpFungus,
                CloudFungusPredictionPatch.CurrentLookDir, CloudFungusPredictionPatch.CurrentChargeForce);
            return;
        }

        var fungus = held.GetComponent<CloudFungus>();
        if (fungus != null)
        {
            Plugin.Log.LogInfo($"[CFGhost] 按下预览键，开始模拟（物品={held.name} 状态={held.itemState}）");
            WarpGhostPreview.StopGhost("切换到云雾菇");
            PhysicsGhostPreview.StartGhost(held, fungus,
                CloudFungusPredictionPatch.CurrentLookDir, CloudFungusPredictionPatch.CurrentChargeForce);
        }
        else
        {
            Plugin.Log.LogInfo($"[CFGhost] 按下预览键，但手中的 {held.name} 不是可预览的蘑菇");
        }
    }

    // Prefers Character.localCharacter and falls back to Player.localPlayer's character.
    private static Character LocalCharacter()
    {
        Character character = Character.localCharacter;
        if (character != null) return character;
        Player player = Player.localPlayer;
        return player != null ? player.character : null;
    }

    /// <summary>
    /// Uses currentItem when set; otherwise returns the first item in Item.ALL_ITEMS whose holder
    /// is this character and whose state is Held, or null.
    /// </summary>
    private static Item HeldItem(Character character)
    {
        if (character == null || character.data == null) return null;

        Item item = character.data.currentItem;
        if (item != null) return item;

        // Fallback: look for an item held by this character among all items.
        List<Item> all = Item.ALL_ITEMS;
        if (all == null) return null;
        for (int i = 0; i < all.Count; i++)
        {
            Item candidate = all[i];
            if (candidate == null) continue;
            if (candidate.holderCharacter != character) continue;
            if (candidate.itemState != ItemState.Held) continue;
            return candidate;
        }
        return null;
    }

    // Logs what both lookup paths report as held, and how many items name the
    // local character as their holder.
    private static void LogHoldState()
    {
        Character character = Character.localCharacter;
        Player player = Player.localPlayer;
        Character pCharacter = player != null ? player.character : null;

        Item charItem = (character != null && character.data != null) ? character.data.currentItem : null;
        Item pItem = (pCharacter != null && pCharacter.data != null) ? pCharacter.data.currentItem : null;

        // Counts holder matches in any item state, unlike HeldItem, which also requires Held.
        int holderMatches = 0;
        List<Item> all = Item.ALL_ITEMS;
        if (all != null && character != null)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].holderCharacter == character) holderMatches++;
            }
        }

        Plugin.Log.LogInfo(
            $"[CFGhost] 状态: Character.localCharacter={NameOf(character)} currentItem={NameOf(charItem)}"
            + $" | Player.localPlayer={NameOf(player)} player.character={NameOf(pCharacter)} currentItem={NameOf(pItem)}"
            + $" | 同角色持有者物品数={holderMatches}");
    }

    /// <summary>
    /// Unity's null check also catches destroyed objects, so they print as null.
    /// </summary>
    private static string NameOf(UnityEngine.Object obj) => obj != null ? obj.name : "null";

    /// <summary>
    /// Stops both ghosts so none outlives the component that ticks it.
    /// </summary>
    private void OnDestroy()
    {
        PhysicsGhostPreview.StopGhost("组件销毁");
        WarpGhostPreview.StopGhost("组件销毁");
    }
}
