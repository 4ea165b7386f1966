/*
 * Resampler.Linear changes the rate by interpolating between neighbouring samples: 6 samples at
 * ratio 3 give 2 outputs, read from positions 0 and 3.
 */
namespace ValneRo.Audio;

// 线性插值重采样。
public static class Resampler
{
    public static double[] Linear(double[] input, int srcRate, int dstRate)
    {
        // Returns the same array instance, not a copy, when the rates match or the input is empty.
        if (srcRate == dstRate || input.Length == 0) return input;
        double ratio = (double)srcRate / dstRate;
        int outLen = (int)(input.Length / ratio);
        if (outLen <= 0) return input;
        var output = new double[outLen];
        for (int i = 0; i < outLen; i++)
        {
            double srcPos = i * ratio;
            int idx = (int)srcPos;
            double frac = srcPos - idx;
            int next = idx + 1;
            // Clamped at the end, so the last output repeats the final input sample when
            // upsampling.
            if (next >= input.Length) next = input.Length - 1;
            output[i] = input[idx] * (1 - frac) + input[next] * frac;
        }
        return output;
    }
}
