/*
 * Keeps one screen-space canvas that lives across scene loads and floats popups above the game's
 * UI. Callers pass a popup and any transform on the HUD canvas it belongs to; the overlay copies
 * that canvas's scale factor and layer, reparents the popup and sets the layer on the popup's
 * whole hierarchy. ToLocal maps world positions on the source canvas through screen space into
 * overlay coordinates. Shader channels requested at any time are kept and applied to the canvas
 * when it exists.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Brateria.Shared;
using Log = Brateria.Shared.Log;

namespace JustDropItems
{
    // Popups are drawn on a separate screen-space overlay canvas on top of the HUD.
    internal static class Overlay
    {
        static Canvas canvas;
        /// <summary>
        /// Channels asked for before the canvas exists are kept here and added when it is created.
        /// </summary>
        static AdditionalCanvasShaderChannels channels;

        // The overlay canvas is created once and follows the source canvas's scale and layer.
        internal static RectTransform For(Transform source)
        {
            // Created on first use; DontDestroyOnLoad keeps it, so later calls only refresh the
            // scale and layer.
            if (!canvas)
            {
                GameObject go = new GameObject("JustDropItemsOverlay", typeof(RectTransform), typeof(Canvas));
                Object.DontDestroyOnLoad(go);

                canvas = go.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32000;
                // TexCoord1 is always enabled, along with every channel requested so far.
                canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | channels;
            }

            Canvas sourceCanvas = RootCanvas(source);
            // With no canvas above source, the previous scale and layer are kept.
            if (sourceCanvas)
            {
                canvas.scaleFactor = sourceCanvas.scaleFactor;
                SetLayer(canvas.transform, sourceCanvas.gameObject.layer);
            }

            return (RectTransform)canvas.transform;
        }

        static void SetLayer(Transform t, int layer)
        {
            if (t.gameObject.layer != layer) t.gameObject.layer = layer;
            // Recurses through every child so that the whole hierarchy ends up on the same layer.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        internal static void Attach(Transform child, Transform source)
        {
            RectTransform parent = For(source);
            child.SetParent(parent, false);
            // Reparenting keeps each object's own layer, so the child hierarchy is moved to the
            // overlay's layer.
            SetLayer(child, parent.gameObject.layer);
        }

        internal static void AddShaderChannels(AdditionalCanvasShaderChannels extra)
        {
            channels |= extra;
            // Flags are only ever added, never removed.
            if (canvas) canvas.additionalShaderChannels |= extra;
            if (Log.Verbose) Log.Info("Overlay shader channels: " + (channels | AdditionalCanvasShaderChannels.TexCoord1));
        }

        // The overlay draws in screen space: no camera.
        internal static Camera Camera => null;

        static Canvas RootCanvas(Transform source)
        {
            Canvas c = source ? source.GetComponentInParent<Canvas>() : null;
            return c ? c.rootCanvas : null;
        }

        // A point on the source canvas, mapped through the screen into the overlay's coordinates.
        internal static Vector2 ToLocal(RectTransform overlay, Transform source, Vector3 world)
        {
            Canvas root = RootCanvas(source);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null, world);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, screen, null, out local);
            return local;
        }
    }
}
