// Stand-in for Unity's UI as data (UnityEngine, UnityEngine.UI), its event system (UnityEngine.EventSystems)
// and TextMeshPro (TMPro). Nothing is drawn; texts measure themselves from their characters.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1 }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        float scale = 1f;
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public AdditionalCanvasShaderChannels additionalShaderChannels;

        // A root canvas is scaled by its factor; a nested one follows its root.
        public float scaleFactor
        {
            get => scale;
            set { scale = value; if (transform.parent == null) transform.localScale = new Vector3(value, value, 1f); }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }

    public class Material : Object { }
    public class Texture : Object { public int width, height; }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Vector4 border;

        /// <summary>
        /// The rect and pivot are ignored and border stays zero. Unity's Sprite.Create uses the
        /// rect as the sprite's area of the texture and the pivot as its origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG header; the pixels are never drawn here.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG is recognised. Unity's LoadImage also decodes JPEG and replaces the
            // texture's pixels, so JPEG data gives false here.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay: world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => new Vector2(world.x, world.y);

        /// <summary>
        /// The camera is ignored and this always returns true. Unity projects through the camera
        /// and returns false when the screen point's ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector2 local)
        {
            local = rect.InverseTransformPoint(screen);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        static readonly Material defaultGraphicMaterial = new Material { name = "Default UI Material" };
        Material custom;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Material defaultMaterial => defaultGraphicMaterial;
        public Material material { get => custom ? custom : defaultMaterial; set => custom = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : Graphic { public Texture texture; }
    public class Mask : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public struct RaycastResult { public GameObject gameObject; }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button;
        public Vector2 position;
        public RaycastResult pointerCurrentRaycast;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This only records the object. Unity's EventSystem also sends a deselect event to the
        /// previous object and a select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    // Hands an event to every enabled handler on the target object.
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);

        /// <summary>
        /// Exceptions from a handler propagate and stop the remaining handlers, whereas Unity's
        /// Execute catches and logs each one and goes on. Components that are not Behaviours are
        /// skipped here, while Unity sends to them.
        /// </summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target || !target.activeInHierarchy) return false;
            bool handled = false;
            foreach (T handler in target.GetComponents<T>())
                if (handler is Behaviour b && b.enabled) { functor(handler, eventData); handled = true; }
            return handled;
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097 }

    public class TMP_FontAsset : Object { }

    public class TMP_Style
    {
        public string name, styleOpeningDefinition;
    }

    public class TMP_StyleSheet : Object
    {
        public readonly List<TMP_Style> styles = new List<TMP_Style>();
        public TMP_Style GetStyle(string name) => styles.Find(s => s.name == name);
    }

    public static class TMP_Settings
    {
        public static TMP_StyleSheet defaultStyleSheet;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool richText = true, enableWordWrapping = true;

        // The text without its tags, as it would read on screen; what stands in <noparse> is shown as written.
        public static string Visible(string text)
        {
            string[] parts = Regex.Split(text ?? string.Empty, "<noparse>|</noparse>");
            for (int i = 0; i < parts.Length; i += 2) parts[i] = Regex.Replace(parts[i], "<[^>]*>", string.Empty);
            return string.Concat(parts);
        }

        // Half the font size a character and 1.2 of it a line, which is near enough for layout.
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = Visible(text).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
