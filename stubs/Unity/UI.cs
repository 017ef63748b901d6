// Stand-in for Unity's UnityEngine.UI (uGUI components) and UnityEngine.Events (UnityEvent).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        /// <summary>
        /// Only listeners added in code exist here; Unity's UnityEvent also keeps persistent
        /// listeners set in the Inspector and has RemoveListener, which this stub lacks.
        /// </summary>
        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
                call();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : MonoBehaviour
    {
        int crossFadeTween;

        public virtual Color color { get; set; } = Color.white;

        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }

        /// <summary>
        /// Tweens the canvas renderer's colour multiplier (not color) to targetColor over duration; a zero
        /// duration applies at once. Without useAlpha the alpha stays as it is.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            // ignoreTimeScale is never read in this stub, whereas Unity uses it to run the fade on
            // unscaled time.
            CanvasRenderer renderer = canvasRenderer;
            Color from = renderer.GetColor();
            if (!useAlpha)
                targetColor.a = from.a;
            LeanTween.cancel(crossFadeTween);
            crossFadeTween = LeanTween.Push(this, duration, t => renderer.SetColor(LeanTween.Lerp(from, targetColor, t))).uniqueId;
        }
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public class Toggle : MonoBehaviour
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        bool isOnValue;

        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>Setting a different value raises onValueChanged.</summary>
        public bool isOn
        {
            get { return isOnValue; }
            set
            {
                if (value == isOnValue)
                    return;
                isOnValue = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class InputField : MonoBehaviour
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
    }
}
