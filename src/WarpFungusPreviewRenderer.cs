/*
 * Keeps one line and one sphere marker in the world to show a predicted throw path, shared by the
 * charge-time patch and the ghost preview. Show copies the points into the line and places the
 * marker only when canWarp is true. Clear hides both but keeps them for reuse, and Dispose
 * destroys the line, the marker and their shared material. The objects are built lazily under
 * CloudPreviewRoot.Root, and both use one material from the first shader that Shader.Find returns,
 * tinted from the plugin's color and transparency settings.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using BepInEx.Configuration;

namespace CloudFungusPrediction
{
    public static class WarpFungusPreviewRenderer
    {
        /// <summary>
        /// Built on the first Show that has at least two points, then reused; Dispose nulls it so
        /// the next Show builds a new one.
        /// </summary>
        private static LineRenderer _line;
        private static GameObject _marker;
        /// <summary>
        /// The line and the marker share this material, so destroying it affects both.
        /// </summary>
        private static Material _material;

        public static void Show(List<Vector3> points, Vector3 warpPoint, bool canWarp)
        {
            // A line needs two positions; fewer hides the previous preview rather than leaving it
            // shown.
            if (points == null || points.Count < 2)
            {
                Clear();
                return;
            }

            EnsureLine();
            if (_line != null)
            {
                _line.gameObject.SetActive(true);
                // The count is set before the loop so every index is valid and no earlier points
                // remain.
                _line.positionCount = points.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    _line.SetPosition(i, points[i]);
                }
            }

            // The marker is created only once a warp is predicted; otherwise an existing marker is
            // hidden.
            if (canWarp)
            {
                EnsureMarker();
                if (_marker != null)
                {
                    _marker.SetActive(true);
                    _marker.transform.position = warpPoint;
                }
            }
            else if (_marker != null)
            {
                _marker.SetActive(false);
            }
        }

        public static void Clear()
        {
            if (_line != null)
            {
                _line.gameObject.SetActive(false);
                _line.positionCount = 0;
            }
            if (_marker != null)
            {
                _marker.SetActive(false);
            }
        }

        public static void Dispose()
        {
            // Hides first, then destroys each object and nulls its field so later calls rebuild
            // from scratch.
            Clear();
            if (_line != null)
            {
                UnityEngine.Object.Destroy(_line.gameObject);
                _line = null;
            }
            if (_marker != null)
            {
                UnityEngine.Object.Destroy(_marker);
                _marker = null;
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }
        }

        /// <summary>
        /// Read only when the material and line are first built, so a changed setting shows after
        /// Dispose.
        /// </summary>
        private static Color PreviewColor
        {
            get
            {
                // A missing plugin instance or setting falls back to the built-in color; alpha is
                // clamped to 0.2..1, e.g. 0.1 becomes 0.2 and the default 0.6 stays.
                Color color = Plugin.Instance != null && Plugin.WarpPreviewColor != null ?
                    Plugin.WarpPreviewColor.Value :
                    new Color(0.62f, 0.38f, 1f);
                color.a = Mathf.Clamp(Plugin.Instance != null && Plugin.PreviewTransparency != null ?
                    Plugin.PreviewTransparency.Value : 0.6f, 0.2f, 1f);
                return color;
            }
        }

        private static Material PreviewMaterial
        {
            get
            {
                if (_material != null)
                {
                    return _material;
                }

                // Tried in order and the first shader found is used; the color is set only if that
                // shader has a _Color property.
                string[] shaderNames = new string[]
                {
                    "Sprites/Default",
                    "UI/Default",
                    "Unlit/Color",
                    "Legacy Shaders/Particles/Alpha Blended Premultiply"
                };

                for (int i = 0; i < shaderNames.Length; i++)
                {
                    Shader shader = Shader.Find(shaderNames[i]);
                    if (shader == null)
                    {
                        continue;
                    }
                    _material = new Material(shader);
                    if (_material.HasProperty("_Color"))
                    {
                        _material.color = PreviewColor;
                    }
                    break;
                }

                // If no shader is found, the material stays null, so every later access searches
                // again and logs the warning again.
                if (_material == null)
                {
                    Plugin.Log.LogWarning("[WFDiag] 找不到曲迁菇预览可用的着色器");
                }

                return _material;
            }
        }

        private static void EnsureLine()
        {
            if (_line != null)
            {
                return;
            }

            // Parented without keeping world position; with useWorldSpace on, the points are world
            // coordinates whatever the parent.
            GameObject go = new GameObject("WarpFungusPreviewLine");
            go.transform.SetParent(CloudPreviewRoot.Root, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 0;
            line.startWidth = 0.08f;
            line.endWidth = 0.08f;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = PreviewColor;
            line.endColor = PreviewColor;
            // View alignment turns the 0.08-wide strip toward the camera so it stays visible from
            // any angle.
            line.alignment = LineAlignment.View;

            Material mat = PreviewMaterial;
            if (mat != null)
            {
                line.material = mat;
            }

            // Built inactive; Show activates it after the points are set.
            go.SetActive(false);
            _line = line;
        }

        private static void EnsureMarker()
        {
            if (_marker != null)
            {
                return;
            }

            // The sphere primitive comes with a collider, removed below so the marker takes no
            // part in physics.
            _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _marker.name = "WarpFungusPreviewMarker";
            _marker.transform.SetParent(CloudPreviewRoot.Root, false);
            // The primitive is one unit across, so this gives a sphere half a unit wide.
            _marker.transform.localScale = Vector3.one * 0.5f;

            Collider col = _marker.GetComponent<Collider>();
            if (col != null)
            {
                UnityEngine.Object.Destroy(col);
            }

            Renderer renderer = _marker.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                // If no shader was found, the sphere keeps its default material.
                Material mat = PreviewMaterial;
                if (mat != null)
                {
                    renderer.material = mat;
                }
            }

            _marker.SetActive(false);
        }
    }
}
