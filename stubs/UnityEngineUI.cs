/*
 * Stand-in for Unity's UI module (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events):
 * the canvas scaler and raycaster, images and buttons whose onClick listeners run when the host
 * invokes the event. Nothing is drawn and no pointer exists, so a click is the host calling
 * onClick.Invoke.
 */
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseRaycaster : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public Graphic targetGraphic;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : EventSystems.BaseRaycaster
    {
    }
}
