/*
 * After Item.RPC_SetThrownData runs, this patch reads the private lastThrownCharacter field by
 * reflection. For items that carry a CloudFungus, it then gives that thrower to a ground preview
 * follower on the same object.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CloudFungusPrediction;

[HarmonyPatch(typeof(Item), "RPC_SetThrownData")]
public static class ItemThrownPatch
{
    /// <summary>
    /// Looked up once per type; if the field is absent this is null and the ?. below makes every
    /// call return early.
    /// </summary>
    private static readonly FieldInfo _lastThrownCharacterField =
        typeof(Item).GetField("lastThrownCharacter", BindingFlags.NonPublic | BindingFlags.Instance);

    public static void Postfix(Item __instance)
    {
        if (__instance == null)
            return;

        var thrower = _lastThrownCharacterField?.GetValue(__instance) as Character;
        if (thrower == null)
            return;

        if (__instance.GetComponent<CloudFungus>() == null)
            return;

        var follower = __instance.GetComponent<CloudFungusGroundPreviewFollower>();
        // Reuses an existing follower so repeated throws never stack duplicate components.
        if (follower == null)
            follower = __instance.gameObject.AddComponent<CloudFungusGroundPreviewFollower>();

        follower.SetThrower(thrower);
    }
}
