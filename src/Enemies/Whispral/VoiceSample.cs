namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Mono audio as float samples between -1 and 1, at a given sample rate.
/// </summary>
public sealed class VoiceSample
{
    public VoiceSample(float[] samples, int sampleRate)
    {
        Samples = samples;
        SampleRate = sampleRate;
    }

    public float[] Samples { get; }

    public int SampleRate { get; }
}
}
