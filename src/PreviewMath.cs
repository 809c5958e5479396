/*
 * Shared preview helpers: a layer mask for the Terrain, Map and Default layers, built on first use
 * and cached, and a conversion from look angles to a unit direction.
 */
using UnityEngine;

namespace CloudFungusPrediction;

internal static class PreviewMath
{
    private static bool _predictionMaskResolved;
    private static LayerMask _predictionMask;

    internal static LayerMask PredictionMask
    {
        get
        {
            if (!_predictionMaskResolved)
            {
                _predictionMask = LayerMask.GetMask("Terrain", "Map", "Default");
                _predictionMaskResolved = true;
            }

            return _predictionMask;
        }
    }

    internal static Vector3 LookDirection(Vector2 lookValues)
    {
        // x is yaw and y is pitch, negated so a positive y looks upward; (0, 0) gives
        // Vector3.forward.
        var dir = Quaternion.Euler(-lookValues.y, lookValues.x, 0f) * Vector3.forward;
        // Falls back to forward rather than normalizing a near-zero vector.
        if (dir.sqrMagnitude < 1e-6f)
            return Vector3.forward;

        dir.Normalize();
        return dir;
    }
}
