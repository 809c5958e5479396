/*
 * Keeps a ground preview attached to a thrown cloud fungus while it lies on the ground. Each
 * frame, Update removes the preview if the plugin toggle is off, the item is not on the ground, or
 * the thrower is missing or not local. Otherwise it creates the preview on first need and moves it
 * to the item. SetThrower must be called first, which ItemThrownPatch does.
 */
using UnityEngine;

namespace CloudFungusPrediction;

public class CloudFungusGroundPreviewFollower : MonoBehaviour
{
    private Item _item;
    private CloudFungus _fungus;
    private GameObject _preview;
    private Character _thrower;

    private void Awake()
    {
        _item = GetComponent<Item>();
        _fungus = GetComponent<CloudFungus>();
    }

    internal void SetThrower(Character thrower)
    {
        _thrower = thrower;
    }

    private void Update()
    {
        if (_item == null || _fungus == null || Plugin.EnableGroundPreview == null ||
            !Plugin.EnableGroundPreview.Value)
        {
            Clear();
            return;
        }

        if (_item.itemState != ItemState.Ground || _thrower == null || !_thrower.IsLocal)
        {
            Clear();
            return;
        }

        if (_preview == null)
        {
            _preview = CloudPreviewRenderer.CreateGroundPreview(_fungus);
            // If creation fails, nothing is stored, so Update tries again on the next frame.
            if (_preview == null)
                return;
        }

        // The preview follows only the item's position; identity rotation keeps it upright however
        // the item tumbles.
        _preview.transform.SetPositionAndRotation(transform.position, Quaternion.identity);
    }

    private void Clear()
    {
        if (_preview != null)
        {
            Destroy(_preview);
            _preview = null;
        }
    }

    private void OnDestroy()
    {
        // Destroys the preview when this component goes away.
        Clear();
    }
}
