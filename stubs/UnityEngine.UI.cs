// Stand-in for Unity's UI library (UnityEngine.UI, UnityEngine.EventSystems), which can't be had here.
// Only the members RunCard calls. Image and RawImage paint themselves when a camera stand-in renders
// their canvas; there is no event system, so buttons fire only when their onClick is invoked.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, IPaint
    {
        public Sprite sprite;
        public bool preserveAspect;

        void IPaint.Paint(RenderTexture target)
        {
            Rect at = ((RectTransform)transform).PixelRect();
            if (sprite == null || sprite.texture == null) { Raster.Fill(target, at, null, default(Rect), color); return; }
            Rect r = sprite.rect;
            if (preserveAspect && r.width > 0f && r.height > 0f)
            {
                // The sprite's shape, as large as fits, centred in the rect.
                float s = Mathf.Min(at.width / r.width, at.height / r.height);
                at = new Rect(at.x + (at.width - r.width * s) / 2f, at.y + (at.height - r.height * s) / 2f, r.width * s, r.height * s);
            }
            Texture2D t = sprite.texture;
            Raster.Fill(target, at, t, new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height), color);
        }
    }

    public class RawImage : MaskableGraphic, IPaint
    {
        public Texture texture;

        void IPaint.Paint(RenderTexture target)
        {
            Raster.Fill(target, ((RectTransform)transform).PixelRect(), texture, new Rect(0f, 0f, 1f, 1f), color);
        }
    }

    public class Selectable : EventSystems.UIBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour { }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public bool ignoreLayout;
    }

    public class GraphicRaycaster : EventSystems.BaseRaycaster { }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;

        // Scaling with the screen blends the width and height ratios in log space, by matchWidthOrHeight.
        internal float ScaleFor(Vector2 pixels)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Mathf.Log(pixels.x / referenceResolution.x, 2f), h = Mathf.Log(pixels.y / referenceResolution.y, 2f);
            return Mathf.Pow(2f, w + (h - w) * matchWidthOrHeight);
        }
    }
}
