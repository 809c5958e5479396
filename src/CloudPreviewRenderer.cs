/*
 * Spawns see-through copies of what a breaking mushroom would leave behind, cloned from a prefab's
 * instantiateOnBreak under CloudPreviewRoot.Root. Each clone loses its Photon helper, colliders,
 * audio and free physics, then is faded by lowering material alpha. Ground previews are kept one
 * per CloudFungus in a dictionary. The prediction, ghost and bounce previews are single shared
 * objects: each is created on first show, only moved on later shows, and destroyed by its Clear
 * method. Dispose tears all of them down.
 */
using System.Collections.Generic;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CloudFungusPrediction;

public static class CloudPreviewRenderer
{
    /// <summary>
    /// An entry whose object was destroyed elsewhere compares equal to null and is rebuilt on the
    /// next show instead of being removed.
    /// </summary>
    private static readonly Dictionary<CloudFungus, GameObject> _groundPreviews = new();

    public static void ShowOrUpdateGroundPreview(CloudFungus fungus, Vector3 position)
    {
        if (fungus == null || fungus.instantiateOnBreak == null) return;
        // Builds only on first show or after the stored object died; otherwise the preview is just
        // moved, so transparency is applied once per object.
        if (!_groundPreviews.TryGetValue(fungus, out var preview) || preview == null)
        {
            preview = CreateCloudPreview(fungus.instantiateOnBreak);
            if (preview == null) return;
            _groundPreviews[fungus] = preview;
            ApplyTransparency(preview);
        }
        preview.transform.SetPositionAndRotation(position, Quaternion.identity);
    }

    /// <summary>
    /// A ground preview that the caller keeps, moves and destroys itself; null when the fungus or its
    /// prefab is missing.
    /// </summary>
    public static GameObject CreateGroundPreview(CloudFungus fungus)
    {
        if (fungus == null) return null;
        var preview = CreateCloudPreview(fungus.instantiateOnBreak);
        if (preview != null) ApplyTransparency(preview);
        return preview;
    }

    public static void ClearGroundPreview(CloudFungus fungus)
    {
        if (fungus == null) return;
        if (_groundPreviews.TryGetValue(fungus, out var preview))
        {
            if (preview != null) Object.Destroy(preview);
            // The entry is removed even when its object is already gone, so the next show starts
            // fresh.
            _groundPreviews.Remove(fungus);
        }
    }

    public static void ShowPrediction(Vector3 position, CloudFungus fungus)
    {
        if (fungus == null || fungus.instantiateOnBreak == null) return;
        // The model comes from whichever fungus first created the preview; later calls with
        // another fungus only move it until ClearPrediction runs.
        if (_predictionPreview == null)
        {
            _predictionPreview = CreateCloudPreview(fungus.instantiateOnBreak);
            if (_predictionPreview == null) return;
            ApplyTransparency(_predictionPreview);
        }
        _predictionPreview.transform.SetPositionAndRotation(position, Quaternion.identity);
    }

    public static void ClearPrediction()
    {
        if (_predictionPreview != null)
        {
            Object.Destroy(_predictionPreview);
            _predictionPreview = null;
        }
    }

    public static void ShowGhostPrediction(Vector3 position, CloudFungus fungus)
    {
        if (fungus == null) return;
        ShowGhostPrediction(position, fungus.instantiateOnBreak);
    }

    /// <summary>
    /// Takes the prefab directly and keeps its own object, named apart from the other previews and
    /// faded with the ghost alpha.
    /// </summary>
    public static void ShowGhostPrediction(Vector3 position, GameObject breakPrefab)
    {
        if (breakPrefab == null) return;
        if (_ghostPredictionPreview == null)
        {
            _ghostPredictionPreview = CreateCloudPreview(breakPrefab);
            if (_ghostPredictionPreview == null) return;
            _ghostPredictionPreview.name = "CloudFungusGhostPrediction";
            ApplyTransparency(_ghostPredictionPreview, GhostTransparency);
        }
        _ghostPredictionPreview.transform.SetPositionAndRotation(position, Quaternion.identity);
    }

    public static void ClearGhostPrediction()
    {
        if (_ghostPredictionPreview != null)
        {
            Object.Destroy(_ghostPredictionPreview);
            _ghostPredictionPreview = null;
        }
    }

    /// <summary>
    /// Uses 0.85 when the plugin instance or its config entry is null.
    /// </summary>
    private static float GhostTransparency =>
        Plugin.Instance != null && Plugin.GhostTransparency != null ? Plugin.GhostTransparency.Value : 0.85f;

    public static void ShowBounceFungus(ShelfShroom shelfShroom, Vector3 position, Vector3 normal)
    {
        if (shelfShroom == null || shelfShroom.instantiateOnBreak == null) return;
        if (_bounceFungusPreview == null)
        {
            // The yaw is drawn once per preview, so a preview that does not stick to normals keeps
            // one random facing across frames.
            _randomYRotation = (float)(_rng.NextDouble() * 360.0);
            _bounceFungusPreview = CreateBounceFungusPreview(shelfShroom);
            if (_bounceFungusPreview == null) return;
            ApplyTransparency(_bounceFungusPreview);
        }

        Quaternion rotation;
        // stickToNormal turns the model's up axis onto the surface normal, e.g. normal (1,0,0)
        // tips it 90 degrees onto a wall; otherwise it stays upright with the stored yaw.
        if (shelfShroom.stickToNormal)
            rotation = Quaternion.FromToRotation(Vector3.up, normal);
        else
            rotation = Quaternion.Euler(0f, _randomYRotation, 0f);

        _bounceFungusPreview.transform.SetPositionAndRotation(position, rotation);
    }

    public static void ClearBounceFungus()
    {
        if (_bounceFungusPreview != null)
        {
            Object.Destroy(_bounceFungusPreview);
            _bounceFungusPreview = null;
        }
    }

    /// <summary>
    /// The shared root itself is left in place; CloudPreviewRoot.Dispose removes it.
    /// </summary>
    public static void Dispose()
    {
        foreach (var kvp in _groundPreviews)
            if (kvp.Value != null) Object.Destroy(kvp.Value);
        _groundPreviews.Clear();
        ClearPrediction();
        ClearGhostPrediction();
        ClearBounceFungus();
    }

    private static GameObject CreateCloudPreview(GameObject breakPrefab)
    {
        if (breakPrefab == null) return null;
        var preview = Object.Instantiate(breakPrefab, CloudPreviewRoot.Root);
        preview.name = "CloudFungusPrediction";
        Cleanup(preview);
        return preview;
    }

    private static GameObject CreateBounceFungusPreview(ShelfShroom shelfShroom)
    {
        if (shelfShroom.instantiateOnBreak == null) return null;
        var preview = Object.Instantiate(shelfShroom.instantiateOnBreak, CloudPreviewRoot.Root);
        preview.name = "BounceFungusPreview";
        Cleanup(preview);
        return preview;
    }

    /// <summary>
    /// The Photon helper is removed only from the root object. Colliders in all children are
    /// destroyed, audio components matched by type name are disabled, and rigidbodies become
    /// kinematic so the clone stays where it is placed.
    /// </summary>
    private static void Cleanup(GameObject preview)
    {
        var helper = preview.GetComponent<PhotonCleanupHelper>();
        if (helper != null)
            Object.Destroy(helper);

        foreach (var collider in preview.GetComponentsInChildren<Collider>())
            Object.Destroy(collider);

        foreach (var audio in preview.GetComponentsInChildren<Component>())
            if (audio.GetType().Name == "AudioSource")
                if (audio is Behaviour behaviour)
                    behaviour.enabled = false;

        foreach (var body in preview.GetComponentsInChildren<Rigidbody>())
            body.isKinematic = true;
    }

    internal static void ApplyTransparency(GameObject preview)
    {
        // Uses 0.6 when the plugin instance or its config entry is null.
        float alpha = Plugin.Instance != null && Plugin.PreviewTransparency != null
            ? Plugin.PreviewTransparency.Value
            : 0.6f;
        ApplyTransparency(preview, alpha);
    }

    internal static void ApplyTransparency(GameObject preview, float transparency)
    {
        // Values of 0.99 and above leave every material as the prefab has it.
        if (transparency >= 0.99f) return;
        var renderers = preview.GetComponentsInChildren<Renderer>();
        foreach (var renderer in renderers)
        {
            // renderer.material gives each renderer its own material instance, so the prefab's
            // shared materials keep their alpha. Only materials with _Color change, e.g.
            // transparency 0.6 sets alpha to 0.6 and keeps RGB.
            var mat = renderer.material;
            if (mat.HasProperty("_Color"))
            {
                var color = mat.color;
                color.a = transparency;
                mat.color = color;
            }
        }
    }

    private static GameObject _predictionPreview;

    private static GameObject _ghostPredictionPreview;

    private static GameObject _bounceFungusPreview;

    private static readonly System.Random _rng = new System.Random();

    private static float _randomYRotation;
}
