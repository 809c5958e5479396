// The host's part, in place of the game and the BepInEx loader: loads the plug-in as the loader does,
// builds the README's scene with the item prefabs, plays the local player through the engine
// stand-in's frames and prints what the mod shows. It holds no logic of the mod's.
using System;
using System.Collections.Generic;
using CloudFungusPrediction;
using Peak;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host : IDisposable
{
    public const float FrameTime = 1f / 60f;

    public static readonly Dictionary<string, string> ItemNames = new Dictionary<string, string>
    {
        ["cloud"] = "CloudFungus", ["warp"] = "WarpFungus", ["bounce"] = "BounceFungus", ["stone"] = "Stone",
    };

    public readonly GameObject Ground, Wall, Body;
    public readonly Character Character;
    public readonly CharacterItems Hands;
    public readonly Item Item;
    private readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();

    public static void LoadPlugin()
    {
        if (Plugin.Instance == null) new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // The scene: ground with its top at y = 0, a wall across +z, and the local player at the origin
    // looking along +z, PITCH degrees up, holding the item at (0, 1.5, 0).
    public Host(string item, float pitch)
    {
        if (Resources.Load<GameObject>("0_Items/Stone") == null) AddPrefabs();
        Ground = Block("Ground", "Terrain", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        Wall = Block("Wall", "Map", new Vector3(0f, 3f, 15.5f), new Vector3(20f, 6f, 1f));
        Body = new GameObject("Player");
        Character = Body.AddComponent<Character>();
        Hands = Body.AddComponent<CharacterItems>();
        Hands.minThrowForce = 10f;
        Hands.maxThrowForce = 30f;
        Player.localPlayer = Body.AddComponent<Player>();
        Player.localPlayer.character = Character;
        Character.localCharacter = Character;
        Character.data.lookValues = new Vector2(0f, pitch);
        Item = Object.Instantiate(Resources.Load<GameObject>("0_Items/" + ItemNames[item])).GetComponent<Item>();
        Item.transform.position = new Vector3(0f, 1.5f, 0f);
        Item.itemState = ItemState.Held;
        Item.holderCharacter = Character;
        Item.rig.isKinematic = true;
        Character.data.currentItem = Item;
    }

    private static GameObject Block(string name, string layer, Vector3 center, Vector3 size)
    {
        var block = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        block.transform.position = center;
        block.AddComponent<BoxCollider>().size = size;
        return block;
    }

    private static void AddPrefabs()
    {
        var cloud = Resources.AddPrefab("Cloud");
        cloud.AddComponent<Renderer>();
        cloud.AddComponent<SphereCollider>().radius = 2f;
        var pad = Resources.AddPrefab("BouncePad");
        pad.AddComponent<Renderer>();
        pad.AddComponent<BoxCollider>().size = new Vector3(1f, 0.2f, 1f);

        var fungus = ItemPrefab("CloudFungus").AddComponent<CloudFungus>();
        fungus.instantiateOnBreak = cloud;
        fungus.timeAliveNeeded = 0.5f;
        fungus.yVelocityNeeded = -1f;
        var warp = ItemPrefab("WarpFungus").AddComponent<WarpOnThrow>();
        warp.minVelocity = 2f;
        warp.minTime = 0.1f;
        warp.maxTime = 3f;
        warp.moveAwayFromWallDistance = 0.5f;
        var shelf = ItemPrefab("BounceFungus").AddComponent<ShelfShroom>();
        shelf.breakOnCollision = true;
        shelf.instantiateOnBreak = pad;
        shelf.minBreakVelocity = 3f;
        shelf.stickToNormal = true;
        ItemPrefab("Stone");
    }

    // Items lie on a layer of their own, which their bodies pass through.
    private static GameObject ItemPrefab(string name)
    {
        var prefab = Resources.AddPrefab("0_Items/" + name);
        prefab.layer = LayerMask.NameToLayer("Item");
        var body = prefab.AddComponent<Rigidbody>();
        body.mass = 0.3f;
        body.linearDamping = 0.1f;
        body.excludeLayers = LayerMask.GetMask("Item");
        prefab.AddComponent<SphereCollider>().radius = 0.15f;
        prefab.AddComponent<Renderer>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<PhotonCleanupHelper>();
        prefab.AddComponent<Item>().mass = 0.3f;
        return prefab;
    }

    public void Key(KeyCode key, bool held)
    {
        Input.SetKey(key, held);
        if (held) _held.Add(key);
    }

    public void Run(float seconds)
    {
        for (int frames = (int)Math.Round(seconds / FrameTime); frames > 0; frames--) Engine.Step(FrameTime);
    }

    // A line per object under the mod's preview root, then where the item is or where it burst. The
    // root is looked up by its name, as CloudPreviewRoot.Root would make it again.
    public void Print(string when)
    {
        Console.WriteLine($"--- {when}");
        GameObject root = GameObject.Find("CloudFungusPrediction.PreviewRoot");
        if (root == null) Console.WriteLine("preview root: none");
        for (int i = 0; root != null && i < root.transform.childCount; i++)
        {
            GameObject shown = root.transform.GetChild(i).gameObject;
            var renderers = shown.GetComponentsInChildren<Renderer>(true);
            string alpha = renderers.Length > 0 ? renderers[0].sharedMaterial.color.a.ToString("F2") : "-";
            string line = $"{shown.name} active={shown.activeSelf} pos={shown.transform.position:F2} alpha={alpha}";
            if (renderers.Length > 0 && renderers[0] is LineRenderer trail && trail.positionCount > 0)
                line += $" points={trail.positionCount} last={trail.GetPosition(trail.positionCount - 1):F2}";
            Console.WriteLine(line);
        }
        GameObject burst = GameObject.Find("Cloud(Clone)");
        Console.WriteLine(Item != null ? $"item: {Item.itemState} at {Item.transform.position:F2}"
            : burst != null ? $"item: burst at {burst.transform.position:F2}" : "item: gone");
    }

    // Lets go of the keys, picks the item up and lets one frame run, so the mod clears its previews,
    // then clears the scene.
    public void Dispose()
    {
        foreach (var key in _held) Input.SetKey(key, false);
        Character.input.dropIsPressed = false;
        Character.data.currentItem = null;
        if (Item != null) Item.itemState = ItemState.Held;
        Run(FrameTime);
        foreach (var go in new[] { Ground, Wall, Body, Item != null ? Item.gameObject : null }) Object.DestroyImmediate(go);
        for (GameObject cloud; (cloud = GameObject.Find("Cloud(Clone)")) != null;) Object.DestroyImmediate(cloud);
    }
}
