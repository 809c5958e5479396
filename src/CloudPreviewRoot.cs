/*
 * Lazily creates one parent object that survives scene loads and holds every preview clone;
 * Dispose destroys it and its children at once, and the next Root access recreates it.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace CloudFungusPrediction;

public static class CloudPreviewRoot
{
    private static GameObject _root;

    public static Transform Root
    {
        get
        {
            if (_root == null)
            {
                _root = new GameObject("CloudFungusPrediction.PreviewRoot");
                Object.DontDestroyOnLoad(_root);
            }

            return _root.transform;
        }
    }

    public static void Dispose()
    {
        if (_root != null)
        {
            Object.DestroyImmediate(_root);
            _root = null;
        }
    }
}
