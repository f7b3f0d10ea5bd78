namespace CinemaGuard.Core.Media;

/// <summary>Whether a side channel carries the centre's speech, as a film mix spreads dialogue into the fronts.</summary>
public static class DialogueLeak
{
    /// <summary>
    /// True when the channel is loud enough to be heard (no more than 30 dB under the centre) and
    /// its loudness rises and falls with the centre's, 20 ms at a time (correlation of at least 0.6).
    /// Music or effects in the channel do not follow the centre's speech, so they do not count.
    /// </summary>
    public static bool CarriesSpeech(float[] centre, float[] channel, int sampleRate)
    {
        var frame = Math.Max(1, sampleRate / 50);
        var frames = Math.Min(centre.Length, channel.Length) / frame;
        // Under 100 ms there is too little to compare.
        if (frames < 5) return false;
        var a = Envelope(centre, frame, frames);
        var b = Envelope(channel, frame, frames);
        double meanA = a.Average(), meanB = b.Average(), cross = 0, varA = 0, varB = 0;
        // 0.0316 is 30 dB down in amplitude.
        if (meanA <= 0 || meanB < meanA * 0.0316) return false;
        for (var i = 0; i < frames; i++)
        {
            cross += (a[i] - meanA) * (b[i] - meanB);
            varA += (a[i] - meanA) * (a[i] - meanA);
            varB += (b[i] - meanB) * (b[i] - meanB);
        }
        return varA > 0 && varB > 0 && cross / Math.Sqrt(varA * varB) >= 0.6;
    }

    /// <summary>The RMS of each frame.</summary>
    private static double[] Envelope(float[] samples, int frame, int frames)
    {
        var envelope = new double[frames];
        for (var i = 0; i < frames; i++)
        {
            double sum = 0;
            for (var j = i * frame; j < (i + 1) * frame; j++) sum += samples[j] * samples[j];
            envelope[i] = Math.Sqrt(sum / frame);
        }
        return envelope;
    }
}
