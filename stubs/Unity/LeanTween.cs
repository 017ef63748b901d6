// Stand-in for the LeanTween asset (global namespace): tweens move a value from where it is to its target
// over the given time with the given ease, advanced by the frame loop; a zero time applies at once.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Only these two eases exist in this stub, where LeanTween's own LeanTweenType offers many more,
/// such as easeOutQuad and easeInOutSine.
/// </summary>
public enum LeanTweenType
{
    linear, easeInOutQuart,
}

public class LTDescr
{
    public int uniqueId { get; internal set; }

    internal UnityEngine.Object target;
    internal float time;
    internal double passed;
    internal LeanTweenType ease = LeanTweenType.linear;
    internal Action<float> apply;

    public LTDescr setEase(LeanTweenType easeType)
    {
        ease = easeType;
        return this;
    }

    /// <summary>Eased progress in [0, 1] for the raw share of time passed.</summary>
    internal float Eased(float t)
    {
        if (t >= 1f)
            return 1f;
        if (ease == LeanTweenType.linear)
            return t;
        return t < 0.5f ? 8f * (float)Math.Pow(t, 4) : 1f - 8f * (float)Math.Pow(1f - t, 4);
    }
}

public static class LeanTween
{
    static readonly List<LTDescr> tweens = new List<LTDescr>();
    static int lastId;

    public static void cancel(int uniqueId)
    {
        tweens.RemoveAll(t => t.uniqueId == uniqueId);
    }

    public static LTDescr alphaCanvas(CanvasGroup canvasGroup, float to, float time)
    {
        float from = canvasGroup.alpha;
        return Push(canvasGroup, time, t => canvasGroup.alpha = Lerp(from, to, t));
    }

    /// <summary>Colour of the Graphic (Image, RawImage, Text) on the RectTransform's object, if it has one.</summary>
    public static LTDescr color(RectTransform rectTrans, Color to, float time)
    {
        Graphic graphic = rectTrans.GetComponent<Graphic>();
        Color from = graphic == null ? to : graphic.color;
        return Push(rectTrans, time, t =>
        {
            if (graphic != null)
                graphic.color = Lerp(from, to, t);
        });
    }

    /// <summary>Moves anchoredPosition.</summary>
    public static LTDescr move(RectTransform rectTrans, Vector3 to, float time)
    {
        // The z of the target is ignored and only the 2D anchoredPosition moves in this stub,
        // whereas LeanTween moves anchoredPosition3D for a RectTransform.
        Vector2 from = rectTrans.anchoredPosition;
        return Push(rectTrans, time, t => rectTrans.anchoredPosition = new Vector2(Lerp(from.x, to.x, t), Lerp(from.y, to.y, t)));
    }

    public static LTDescr scale(RectTransform rectTrans, Vector3 to, float time)
    {
        Vector3 from = rectTrans.localScale;
        return Push(rectTrans, time, t => rectTrans.localScale = new Vector3(Lerp(from.x, to.x, t), Lerp(from.y, to.y, t), Lerp(from.z, to.z, t)));
    }

    /// <summary>Tweens sizeDelta.</summary>
    public static LTDescr size(RectTransform rectTrans, Vector2 to, float time)
    {
        Vector2 from = rectTrans.sizeDelta;
        return Push(rectTrans, time, t => rectTrans.sizeDelta = new Vector2(Lerp(from.x, to.x, t), Lerp(from.y, to.y, t)));
    }

    internal static float Lerp(float from, float to, float t) { return t >= 1f ? to : from + (to - from) * t; }

    internal static Color Lerp(Color from, Color to, float t)
    {
        return new Color(Lerp(from.r, to.r, t), Lerp(from.g, to.g, t), Lerp(from.b, to.b, t), Lerp(from.a, to.a, t));
    }

    internal static LTDescr Push(UnityEngine.Object target, float time, Action<float> apply)
    {
        LTDescr tween = new LTDescr { uniqueId = ++lastId, target = target, time = time, apply = apply };
        if (time <= 0f)
            apply(1f);
        else
            tweens.Add(tween);
        return tween;
    }

    /// <summary>Called by the frame loop once a frame.</summary>
    internal static void Advance(float deltaTime)
    {
        foreach (LTDescr tween in tweens.ToArray())
        {
            if (!tweens.Contains(tween))
                continue;
            if (tween.target == null)
            {
                tweens.Remove(tween);
                continue;
            }
            tween.passed += deltaTime;
            bool finished = tween.passed >= tween.time - 1e-5;
            if (finished)
                tweens.Remove(tween);
            tween.apply(tween.Eased(finished ? 1f : (float)(tween.passed / tween.time)));
        }
    }

    internal static void Clear() { tweens.Clear(); }
}
