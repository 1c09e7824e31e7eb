using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.ContentTools {
/// <summary>
/// The recording position reached at each clock time, integrated from the speed curve
/// (or from a fixed speed when there is no curve).
/// </summary>
internal sealed class RampProfile
{
    // clock length covered by the profile
    public float Length;
    // the source position per index i in 0..Steps, each index = i/Steps of the clock length;
    // each step integrates the curve rate over its own clock width, so every index is an
    // absolute source position
    public float[] Source;

    public const int Steps = 1200;

    /// <summary>Integrate the curve rate over the clock, from 0 to length, into its source positions.</summary>
    public static RampProfile Build(SpeedRamp ramp, float ts, float length)
    {
        var prof = new RampProfile { Length = Mathf.Max(0.01f, length), Source = new float[Steps + 1] };
        float dt = prof.Length / Steps;
        float acc = 0f;
        prof.Source[0] = 0f;
        for (int i = 1; i <= Steps; i++)
        {
            // Midpoint rule. A negative rate moves backwards, so Source can fall. Example: no
            // curve, ts 2, length 6 gives dt 0.005 and Source[1200] = 12.
            float mid = (i - 0.5f) * dt;
            float rate = ramp != null && ramp.Any ? ramp.Speed(mid) : ts;
            acc += Mathf.Clamp(rate, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed) * dt;
            prof.Source[i] = acc;
        }
        return prof;
    }

    /// <summary>Source position wanted at curve clock time x in [0, Length].</summary>
    public float At(float x)
    {
        float f = Mathf.Clamp01(x / Length) * Steps;
        // Capped at Steps - 1, so x = Length reads Source[Steps] with i + 1 still in range.
        int i = Mathf.Min(Steps - 1, (int)f);
        return Mathf.Lerp(Source[i], Source[i + 1], f - i);
    }
}
}
