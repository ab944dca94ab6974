using System;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Which <see cref="Capture"/>s are worth saving as Voice Samples. Pure.
/// </summary>
public static class CaptureValidation
{
    private const float MinSpeechSeconds = 0.1f;

    /// <summary>
    /// A capture is worth saving if it is at least as long as
    /// <paramref name="minDurationSeconds"/> and contains speech. Without Voice
    /// Activity Detection the duration is all the filter there is.
    /// </summary>
    public static (bool Accepted, string Reason) Validate(
        Capture capture, float minDurationSeconds, SpeechCheck? speechCheck)
    {
        if (capture.DurationSeconds < minDurationSeconds)
        {
            return (false, $"too short ({capture.DurationSeconds:F2} s < {minDurationSeconds:F2} s)");
        }

        if (speechCheck is null)
        {
            return (true, "no VAD");
        }

        try
        {
            var (containsSpeech, explanation) = speechCheck(
                SpeechPart(capture), capture.Sample.SampleRate);
            return (containsSpeech, $"VAD {explanation}");
        }
        catch (Exception exception)
        {
            // A failure in the detection library must not throw away what the
            // player said: the capture is accepted, VAD just did not weigh in.
            return (true, $"VAD threw, accepted: {exception.Message}");
        }
    }

    /// The part of the capture that the player actually spoke: the trailing
    /// silence padding is cut. What is left keeps at least
    /// <see cref="MinSpeechSeconds"/> seconds, so a capture that is padding end
    /// to end is checked as a whole rather than disappearing.
    private static float[] SpeechPart(Capture capture)
    {
        var samples = capture.Sample.Samples;
        var speechLength = samples.Length - capture.TrailingSilenceLength;
        if (capture.TrailingSilenceLength == 0
            || speechLength < MinSpeechSeconds * capture.Sample.SampleRate)
        {
            return samples;
        }

        var speech = new float[speechLength];
        Array.Copy(samples, speech, speechLength);
        return speech;
    }
}
}
