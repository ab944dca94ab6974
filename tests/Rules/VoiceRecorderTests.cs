/*
 * Tests that VoiceRecorder starts a capture only on talking after RequestCapture, and ends it
 * after half a second of silence or six seconds in all. It also checks that 16-bit PCM is turned
 * into floats averaged across channels, and that Clear drops the pending request and finished
 * captures but not one in progress. Each test feeds frames through PushFrame(talking, pcm,
 * sampleRate, channels) and reads results with TryTakeCapture.
 */
using System.Linq;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

// At 100 Hz a capture ends after 50 silent frames or 600 frames in all.
public class VoiceRecorderTests
{
    static short[] Pcm(int frames, short value) => Enumerable.Repeat(value, frames).ToArray();

    [Fact]
    public void StartsOnTalkingAfterRequestAndEndsAfterHalfSecondOfSilence()
    {
        var r = new VoiceRecorder(_ => { });
        // Talking before any request is ignored.
        r.PushFrame(true, Pcm(10, 1000), 100, 1);
        r.RequestCapture();
        // These silent frames come after the request but before any talking, so they are not kept:
        // a capture begins with talking.
        r.PushFrame(false, Pcm(10, 0), 100, 1);
        r.PushFrame(true, Pcm(20, 16384), 100, 1);
        r.PushFrame(false, Pcm(40, 0), 100, 1);
        r.PushFrame(true, Pcm(10, 16384), 100, 1);
        // Captured so far: 20 + 40 + 10 + 49 = 119 frames. The 40-frame gap did not end the
        // capture because the silence run restarts on talking, and 49 is one short of 50.
        r.PushFrame(false, Pcm(49, 0), 100, 1);
        Assert.False(r.TryTakeCapture(out _));
        r.PushFrame(false, Pcm(1, 0), 100, 1);
        Assert.True(r.TryTakeCapture(out var capture));
        Assert.Equal(120, capture.Sample.Samples.Length);
        Assert.Equal(50, capture.TrailingSilenceLength);
        // 16384 / 32768 gives 0.5.
        Assert.Equal(0.5f, capture.Sample.Samples[0]);
        Assert.Equal(100, capture.Sample.SampleRate);
        // Taking the capture used up the request, so this talking starts nothing.
        r.PushFrame(true, Pcm(10, 1000), 100, 1);
        r.PushFrame(false, Pcm(50, 0), 100, 1);
        Assert.False(r.TryTakeCapture(out _));
    }

    [Fact]
    public void CapsAtSixSecondsAveragesChannelsAndKeepsARequestMadeMidCapture()
    {
        var r = new VoiceRecorder(_ => { });
        var stereo = new short[800];
        // Left channel 16384 and right 0, so each frame averages to 8192, which reads as 0.25.
        for (int i = 0; i < 400; i++) stereo[2 * i] = 16384;
        r.RequestCapture();
        r.PushFrame(true, stereo, 100, 2);
        r.RequestCapture();
        r.PushFrame(true, stereo, 100, 2);
        // 400 + 200 frames reach the 600-frame cap at 100 Hz, while the request made during the
        // capture stays pending.
        Assert.True(r.TryTakeCapture(out var capture));
        Assert.Equal(600, capture.Sample.Samples.Length);
        Assert.All(capture.Sample.Samples, s => Assert.Equal(0.25f, s));
        Assert.Equal(0, capture.TrailingSilenceLength);
        r.PushFrame(true, Pcm(400, 1000), 50, 1);
        Assert.True(r.TryTakeCapture(out var second));
        // The kept request starts a new capture at once, and at 50 Hz the six-second cap is 300
        // frames.
        Assert.Equal(300, second.Sample.Samples.Length);
    }

    [Fact]
    public void ClearDropsRequestAndQueueButNotACaptureInProgress()
    {
        var r = new VoiceRecorder(_ => { });
        r.RequestCapture();
        r.PushFrame(true, Pcm(10, 1000), 100, 1);
        r.RequestCapture();
        r.PushFrame(false, Pcm(50, 0), 100, 1);
        // The first capture has finished and a second request is pending; Clear discards both.
        r.Clear();
        Assert.False(r.TryTakeCapture(out _));
        r.PushFrame(true, Pcm(10, 1000), 100, 1);
        r.PushFrame(false, Pcm(50, 0), 100, 1);
        Assert.False(r.TryTakeCapture(out _));
        r.RequestCapture();
        r.PushFrame(true, Pcm(10, 1000), 100, 1);
        r.Clear();
        r.PushFrame(false, Pcm(50, 0), 100, 1);
        // Clear came after this capture had started, so the silence still completes it.
        Assert.True(r.TryTakeCapture(out _));
    }
}
