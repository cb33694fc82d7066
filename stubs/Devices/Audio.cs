// Stand-in for NAudio's Windows audio output (WaveOut, from NAudio.WinMM) and NAudio.CoreAudioApi
// (the default speaker's volume): only the members that UNOSvc calls. WaveOut plays by reading its
// provider at the pace of its wave format, with no sound card, and raises PlaybackStopped at the end;
// the one default render endpoint keeps the Mute and MasterVolumeLevel that are set on it.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOut : IWavePlayer
    {
        private IWaveProvider _provider;
        private Thread _thread;

        public int DeviceNumber { get; set; }
        public int DesiredLatency { get; set; } = 300;
        public float Volume { get; set; } = 1.0f;
        public PlaybackState PlaybackState { get; private set; }

        public WaveFormat OutputWaveFormat
        {
            get { return _provider.WaveFormat; }
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            _provider = waveProvider;
        }

        public void Play()
        {
            if (PlaybackState == PlaybackState.Playing)
                return;
            var resume = PlaybackState == PlaybackState.Paused;
            PlaybackState = PlaybackState.Playing;
            if (!resume)
            {
                _thread = new Thread(PlaybackThread) { IsBackground = true };
                _thread.Start();
            }
        }

        public void Pause()
        {
            if (PlaybackState == PlaybackState.Playing)
                PlaybackState = PlaybackState.Paused;
        }

        public void Stop()
        {
            PlaybackState = PlaybackState.Stopped;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void PlaybackThread()
        {
            var format = _provider.WaveFormat;
            var buffer = new byte[Math.Max(format.AverageBytesPerSecond * DesiredLatency / 1000, format.BlockAlign)];
            Exception error = null;
            try
            {
                while (PlaybackState != PlaybackState.Stopped)
                {
                    if (PlaybackState == PlaybackState.Paused)
                    {
                        Thread.Sleep(DesiredLatency);
                        continue;
                    }
                    var read = _provider.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                        break;
                    Thread.Sleep((int)(read * 1000L / format.AverageBytesPerSecond));
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            PlaybackState = PlaybackState.Stopped;
            var handler = PlaybackStopped;
            if (handler != null)
                handler(this, new StoppedEventArgs(error));
        }
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public class AudioEndpointVolume
    {
        public bool Mute { get; set; }
        /// <summary>音量（dB）。0 が最大。</summary>
        public float MasterVolumeLevel { get; set; }
    }

    public class MMDevice
    {
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
    }

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice DefaultRender = new MMDevice();

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return dataFlow == DataFlow.Render;
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow != DataFlow.Render)
                throw new InvalidOperationException("No default endpoint for " + dataFlow);
            return DefaultRender;
        }
    }
}
