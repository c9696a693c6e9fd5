using System.Numerics;
using System.Runtime.InteropServices;

namespace Curator.Server.Llm;

/// <summary>The embedding math: vectors live as raw little-endian float32 in a blob; similarity is the dot product of unit vectors.</summary>
public static class Vectors
{
    /// <summary>
    /// Uses the machine's byte order, so the blob is little-endian only on little-endian hosts;
    /// FromBytes must run on the same layout.
    /// </summary>
    public static byte[] ToBytes(float[] vector) => MemoryMarshal.AsBytes(vector.AsSpan()).ToArray();

    /// <summary>
    /// A blob whose length is not a multiple of 4 loses its trailing bytes, since Cast yields only
    /// whole floats.
    /// </summary>
    public static float[] FromBytes(byte[] bytes) => MemoryMarshal.Cast<byte, float>(bytes).ToArray();

    /// <summary>Unit-normalized copy (a zero vector is returned unchanged).</summary>
    public static float[] Normalize(float[] vector)
    {
        // Length is taken in double to limit rounding before dividing each component.
        var length = Math.Sqrt(Dot(vector, vector));
        if (length == 0)
        {
            // Cloned so the caller can mutate the result without touching the input, matching the
            // non-zero path.
            return (float[])vector.Clone();
        }

        var result = new float[vector.Length];
        for (var i = 0; i < vector.Length; i++)
        {
            result[i] = (float)(vector[i] / length);
        }

        return result;
    }

    /// <summary>Cosine similarity; 0 when either vector is empty or zero.</summary>
    public static double Cosine(float[] a, float[] b)
    {
        // Mismatched lengths return 0 rather than throwing, so a vector from another embedding
        // size never matches anything.
        if (a is null || b is null || a.Length != b.Length || a.Length == 0)
        {
            return 0;
        }

        var denominator = Math.Sqrt(Dot(a, a)) * Math.Sqrt(Dot(b, b));
        return denominator == 0 ? 0 : Dot(a, b) / denominator;
    }

    public static double Dot(float[] a, float[] b)
    {
        // SIMD over full lanes first, then a scalar tail; e.g. with 8 lanes and length 20, 16
        // elements go through vectors and 4 through the loop.
        var lanes = Vector<float>.Count;
        var sum = Vector<float>.Zero;
        var i = 0;
        // Reads b at the same offsets, so b must be at least as long as a; Cosine guarantees equal
        // lengths.
        for (; i <= a.Length - lanes; i += lanes)
        {
            sum += new Vector<float>(a, i) * new Vector<float>(b, i);
        }

        // Dot with all ones sums the lanes of the accumulated products into one scalar.
        double result = Vector.Dot(sum, Vector<float>.One);
        for (; i < a.Length; i++)
        {
            result += a[i] * b[i];
        }

        return result;
    }

    /// <summary>Element-wise sum (used for the running sum behind the running mean). A null or differently-sized sum restarts from the vector.</summary>
    public static float[] Add(float[] sum, float[] vector)
    {
        // The restart discards the old sum, so a change of embedding size silently resets the
        // running mean.
        if (sum is null || sum.Length != vector.Length)
        {
            return (float[])vector.Clone();
        }

        var result = new float[sum.Length];
        for (var i = 0; i < sum.Length; i++)
        {
            result[i] = sum[i] + vector[i];
        }

        return result;
    }

    /// <summary>
    /// Assumes vector is at least as long as sum; unlike Add there is no length check.
    /// </summary>
    public static float[] Subtract(float[] sum, float[] vector)
    {
        var result = new float[sum.Length];
        for (var i = 0; i < sum.Length; i++)
        {
            result[i] = sum[i] - vector[i];
        }

        return result;
    }
}
