/// <summary>
/// Converts a logMAR acuity value into other units: 10^logMAR arcminutes, its reciprocal as decimal
/// acuity, degrees, then a physical size at a viewing distance and a pixel size, each later step
/// calling the earlier one.
/// </summary>
public static class Conversions
{
    public static float LogMarToMinutes(float logMar)
    {
        return UnityEngine.Mathf.Pow(10, logMar);
    }

    public static float LogMarToDecimals(float logMar)
    {
        return 1 / LogMarToMinutes(logMar);
    }

    public static float DecimalsToLogMar(float decimals)
    {
        return UnityEngine.Mathf.Log10(1 / decimals);
    }

    public static float LogMarToDegrees(float logMar)
    {
        return LogMarToMinutes(logMar) / 60.0f;
    }

    public static float LogMarToMillimeters(
        float logMar,
        float distanceToScreen,
        float monoyerCoefficient = 5
    )
    {
        float logMarInMinutes = LogMarToMinutes(logMar);
        // Arcminutes become radians by multiplying by π/(60·180); for logMAR 0 at 5000 mm, tan(1′)
        // ≈ 0.000291, so 5 · 0.000291 · 5000 ≈ 7.3 mm.
        return monoyerCoefficient * UnityEngine.Mathf.Tan(logMarInMinutes * UnityEngine.Mathf.PI / (60 * 180))
            * distanceToScreen;
    }

    public static float LogMarToPixels(
        float logMar,
        float distanceToScreen,
        float baseOptptypePixelsSize,
        float baseOptptypeRealSize,
        float monoyerCoefficient = 5
    )
    {
        float logMarInMillimeters = LogMarToMillimeters(logMar, distanceToScreen, monoyerCoefficient);
        return baseOptptypePixelsSize * logMarInMillimeters / baseOptptypeRealSize;
    }
}
