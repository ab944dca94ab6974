/*
 * The voice-activity detection a Capture goes through before it is saved, kept behind a delegate so
 * that CaptureValidation stays pure and works without a detector at all.
 */
namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Whether the mono samples hold speech, with a short explanation for the log.
    /// </summary>
    public delegate (bool ContainsSpeech, string Explanation) SpeechCheck(float[] samples, int sampleRate);
}
