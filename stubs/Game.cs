// Plain stand-in for the game's classes that the mod patches and reads (global namespace, and Peak),
// written for this repository from what src/ calls; the game itself cannot be had here. The throw,
// the cloud fungus's burst and the list of live items behave; the rest is data that the host sets.
// The patched methods are kept from inlining so that their patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum ItemState { Ground, Held }

public class Item : MonoBehaviour
{
    [System.Flags]
    public enum ItemTags { None = 0, NonAngular = 1 }

    public static List<Item> ALL_ITEMS = new List<Item>();

    public ItemState itemState;
    public Character holderCharacter;
    public Rigidbody rig;
    public float mass = 1f;
    public float throwForceMultiplier = 1f;
    public Collider[] colliders;
    public PhotonView photonView;
    public ItemTags itemTags;
    private Character lastThrownCharacter;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        colliders = GetComponentsInChildren<Collider>();
        photonView = GetComponent<PhotonView>();
        ALL_ITEMS.Add(this);
    }

    private void OnDestroy() => ALL_ITEMS.Remove(this);

    // The thrown-data call: names the character that threw the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetThrownData(Character thrower)
    {
        lastThrownCharacter = thrower;
    }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();

    public bool IsLocal => this == localCharacter;
}

public class CharacterData
{
    public Item currentItem;
    // x the yaw and y the pitch in degrees, positive up.
    public Vector2 lookValues;
}

public class CharacterInput
{
    public bool dropIsPressed;
}

public class Player : MonoBehaviour
{
    public static Player localPlayer;

    public Character character;
}

public class CharacterItems : MonoBehaviour
{
    private Character character;

    public float throwChargeLevel;
    public float minThrowForce;
    public float maxThrowForce;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => DoDropping();

    // The charge rises while drop is held, full after one second; letting go throws the held item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoDropping()
    {
        if (character.input.dropIsPressed)
        {
            throwChargeLevel = Mathf.Min(1f, throwChargeLevel + Time.deltaTime);
            return;
        }
        Item item = character.data.currentItem;
        if (item != null && throwChargeLevel > 0f)
        {
            float force = minThrowForce + (maxThrowForce - minThrowForce) * throwChargeLevel;
            character.data.currentItem = null;
            item.itemState = ItemState.Ground;
            item.holderCharacter = null;
            item.rig.isKinematic = false;
            item.rig.linearVelocity = HelperFunctions.LookToDirection(character.data.lookValues, Vector3.forward)
                * force * 0.5f * item.throwForceMultiplier;
            item.RPC_SetThrownData(character);
        }
        throwChargeLevel = 0f;
    }
}

public class CloudFungus : MonoBehaviour
{
    public GameObject instantiateOnBreak;
    public float timeAliveNeeded = 0.5f;
    public float yVelocityNeeded = -1f;
    private Item item;
    private float timeAlive;

    private void Awake() => item = GetComponent<Item>();

    // Out of the hand it counts its time, and bursts once that is long enough while it falls fast enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (item.itemState != ItemState.Ground) return;
        timeAlive += Time.deltaTime;
        if (timeAlive > timeAliveNeeded && item.rig.linearVelocity.y < yVelocityNeeded) Break();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Break()
    {
        Instantiate(instantiateOnBreak).transform.position = transform.position;
        Destroy(gameObject);
    }
}

public class ShelfShroom : MonoBehaviour
{
    public bool breakOnCollision;
    public GameObject instantiateOnBreak;
    public float minBreakVelocity;
    public bool stickToNormal;
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");

    // dir turned by the pitch (up positive) and then the yaw of look.
    public static Vector3 LookToDirection(Vector3 look, Vector3 dir) => Quaternion.Euler(-look.y, look.x, 0f) * dir;
}

namespace Peak
{
    public class WarpOnThrow : MonoBehaviour
    {
        public float minVelocity;
        public float minTime;
        public float maxTime;
        public float moveAwayFromWallDistance;
    }

    public class PhotonCleanupHelper : MonoBehaviour
    {
    }
}
