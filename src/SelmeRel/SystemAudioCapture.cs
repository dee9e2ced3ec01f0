using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SelmeRel
{
/// <summary>
/// Mixes system playback (loopback) and the default mic into one stream paced at real time,
/// rebuilds a side when its default device changes or fails, and delivers copies through
/// FrameAvailable.
/// </summary>
public sealed class SystemAudioCapture : IDisposable, IMMNotificationClient
{
	private const int CommonRate = 48000;
	private const int CommonChannels = 1;
	private const int BitsPerByte = 8;
	private const int MillisecondsPerSecond = 1000;
	private const int CaptureBufferSeconds = 3;
	private const int PullBlockMilliseconds = 100;
	private const int MaxPullSleepMilliseconds = 50;
	private const int IdlePullSleepMilliseconds = 5;
	private const int StopJoinTimeoutMilliseconds = 2000;
	private const int RebindDebounceMilliseconds = 300;
	private const int RebindMaxAttempts = 5;
	private const int RebindBackoffStepMilliseconds = 200;
	public const float DefaultLoopbackGain = 0.7f;
	public const float DefaultMicGain = 1.5f;
	public const float MinGain = 0f;
	public const float MaxGain = 8f;
	public const string FormatS16le = "s16le";
	public const string FormatF32le = "f32le";
	private const int BitsPerSampleS16 = 16;
	private const int BitsPerSampleF32 = 32;
private float _loopbackGainValue = DefaultLoopbackGain;
private float _micGainValue = DefaultMicGain;
public float LoopbackGain {
get => _loopbackGainValue;
// The field is read once into a local because a rebind may replace the volume provider
// concurrently.
set { _loopbackGainValue = value; VolumeSampleProvider lp = _loopbackVolume; if (lp != null) lp.Volume = value; } }
public float MicGain {
get => _micGainValue;
set { _micGainValue = value; VolumeSampleProvider mp = _micVolume; if (mp != null) mp.Volume = value; } }
	private readonly object _swapLock = new object();
	private readonly object _rebindLock = new object();
	private WasapiLoopbackCapture _loopback;
	private WasapiCapture _mic;
	private BufferedWaveProvider _loopbackBuf;
	private BufferedWaveProvider _micBuf;
	private VolumeSampleProvider _loopbackVolume;
	private VolumeSampleProvider _micVolume;
	private MixingSampleProvider _mixer;
	private IWaveProvider _output;
	private int _outputBytesPerSample;
	private int _outputBlockBytes;
	private Thread _pullThread;
	private volatile bool _running;
	private bool _disposed;
	public int OutputSampleRate { get; private set; }
	public int OutputChannels { get; private set; }
	public int OutputBitsPerSample { get; private set; }
	public long BytesDelivered { get; private set; }
	public bool IsActive => _running;
	public event Action<Frame> FrameAvailable;
	public event Action<Exception> Stopped;

	public void Start(int targetSampleRate, int targetChannels, string targetFormat)
	{
		if (targetSampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(targetSampleRate), "must be > 0");
		if (targetChannels != 1 && targetChannels != 2) throw new ArgumentOutOfRangeException(nameof(targetChannels), "must be 1 or 2");
		if (targetFormat != FormatS16le && targetFormat != FormatF32le) throw new ArgumentException("must be 's16le' or 'f32le'", nameof(targetFormat));
		lock (_swapLock)
		{
			if (_disposed) throw new ObjectDisposedException(nameof(SystemAudioCapture));
			if (_running) throw new InvalidOperationException("Capture already started");
			OutputSampleRate = targetSampleRate;
			OutputChannels = targetChannels;
			OutputBitsPerSample = targetFormat == FormatF32le ? BitsPerSampleF32 : BitsPerSampleS16;
			BytesDelivered = 0;
			var commonFormat = WaveFormat.CreateIeeeFloatWaveFormat(CommonRate, CommonChannels);
			ISampleProvider mix;
			if (targetChannels == 2)
			{
				// Per-channel capture: the loopback sound system plays on LEFT, the mic on RIGHT.
				_mixer = null;
				// The getters read the current volume under the lock on every Read, so a rebind's
				// swap takes effect without rebuilding the chain.
				mix = new LrCombineSampleProvider(commonFormat, () => { lock (_swapLock) return _loopbackVolume; }, () => { lock (_swapLock) return _micVolume; });
			}
			else
			{
				// ReadFully makes Read return the full count, silence included, even with no
				// inputs, so a missing side never stalls the pull loop.
				_mixer = new MixingSampleProvider(commonFormat) { ReadFully = true };
				mix = _mixer;
			}
			if (targetSampleRate != CommonRate) mix = new WdlResamplingSampleProvider(mix, targetSampleRate);
			_output = targetFormat == FormatF32le ? (IWaveProvider) new SampleToWaveProvider(mix) : new SampleToWaveProvider16(mix);
			_outputBytesPerSample = OutputBitsPerSample / BitsPerByte;
			_outputBlockBytes = _outputBytesPerSample * targetChannels;
		}
		// Set before the sides are built because SetupSide only swaps a capture in while running;
		// if either side fails, Stop disposes what was started.
		_running = true;
		try
		{
			SetupLoopback();
			SetupMic();
		}
		catch
		{
			Stop();
			throw;
		}
		_pullThread = new Thread(PullLoop) { IsBackground = true, Name = "SystemAudioPull" };
		_pullThread.Start();
		_notificationEnum = new NAudio.CoreAudioApi.MMDeviceEnumerator();
		_notificationEnum.RegisterEndpointNotificationCallback(this);
	}

	private void SetupLoopback() => SetupSide(isMic: false);
	private void SetupMic() => SetupSide(isMic: true);

	// Builds and starts a fresh capture for one side, swaps it into the running mix, and stops
	// the side it replaced. Used for the initial setup and for device-default rebinds.
	private void SetupSide(bool isMic)
	{
		var capture = isMic ? (NAudio.Wave.IWaveIn) new WasapiCapture() : new WasapiLoopbackCapture();
		// When the three seconds are full, new samples are discarded instead of AddSamples
		// throwing.
		var newBuf = new BufferedWaveProvider(capture.WaveFormat)
		{
			BufferDuration = TimeSpan.FromSeconds(CaptureBufferSeconds),
			DiscardOnBufferOverflow = true,
		};
		// The handler captures newBuf, so a replaced capture can only write into its own detached
		// buffer.
		capture.DataAvailable += (s, e) => newBuf.AddSamples(e.Buffer, 0, e.BytesRecorded);
		// Gain comes from the stored field, so a rebuilt side keeps the current setting.
		var newVolume = new VolumeSampleProvider(ToCommon(capture.WaveFormat, newBuf)) { Volume = isMic ? _micGainValue : _loopbackGainValue };

		StartCaptureOrThrow(capture);

		NAudio.Wave.IWaveIn old = null;
		VolumeSampleProvider oldVolume = null;
		var swapped = false;
		lock (_swapLock)
		{
			// If Stop ran while we built this capture, discard it instead of inserting it
			// into the mixer after the mixer has been detached from the pull thread.
			if (_running && !_disposed)
			{
				if (isMic) { old = _mic; oldVolume = _micVolume; _mic = (WasapiCapture) capture; _micBuf = newBuf; _micVolume = newVolume; }
				else { old = _loopback; oldVolume = _loopbackVolume; _loopback = (WasapiLoopbackCapture) capture; _loopbackBuf = newBuf; _loopbackVolume = newVolume; }
				// The new input is added before the old one is removed, so the mix never lacks
				// this side; in stereo mode _mixer is null and the field swap alone takes effect.
				_mixer?.AddMixerInput(newVolume);
				if (oldVolume != null) _mixer?.RemoveMixerInput(oldVolume);
				swapped = true;
			}
		}
		if (!swapped) { StopAndDispose(capture); return; }
		StopAndDispose(old);
	}

	private void StartCaptureOrThrow(NAudio.Wave.IWaveIn capture)
	{
		capture.RecordingStopped += OnRecordingStopped;
		try
		{
			capture.StartRecording();
		}
		catch
		{
			StopAndDispose(capture);
			throw;
		}
	}

	private void StopAndDispose(NAudio.Wave.IWaveIn capture)
	{
		if (capture == null) return;
		// Unsubscribed first so stopping a replaced or failed capture does not queue another
		// rebind.
		try { capture.RecordingStopped -= OnRecordingStopped; } catch { }
		try { capture.StopRecording(); } catch { }
		try { capture.Dispose(); } catch { }
	}

	private static ISampleProvider ToCommon(WaveFormat fmt, IWaveProvider src)
	{
		ISampleProvider sp;
		if (fmt.Encoding == WaveFormatEncoding.IeeeFloat)
			sp = new WaveToSampleProvider(src);
		else if (fmt.Encoding == WaveFormatEncoding.Pcm)
		{
			switch (fmt.BitsPerSample)
			{
				case BitsPerSampleS16: sp = new Pcm16BitToSampleProvider(src); break;
				case 24: sp = new Pcm24BitToSampleProvider(src); break;
				case 32: sp = new Pcm32BitToSampleProvider(src); break;
				default: throw new NotSupportedException($"Unsupported PCM bit depth: {fmt.BitsPerSample}");
			}
		}
		else throw new NotSupportedException($"Unsupported audio encoding: {fmt.Encoding}");

		// Every side ends as mono float at 48000 Hz: stereo is downmixed, other rates resampled,
		// more than two channels rejected.
		if (fmt.Channels == 2) sp = new StereoToMonoSampleProvider(sp);
		else if (fmt.Channels != CommonChannels) throw new NotSupportedException($"{fmt.Channels}-channel audio is not supported (mono and stereo only)");
		if (fmt.SampleRate != CommonRate) sp = new WdlResamplingSampleProvider(sp, CommonRate);
		return sp;
	}

	private void PullLoop()
	{
		// At 48000 Hz stereo s16, a block is 4800 frames of 4 bytes = 19200 bytes, and
		// bytesPerSecond is 192000.
		var blockBytes = OutputSampleRate * PullBlockMilliseconds / MillisecondsPerSecond * _outputBlockBytes;
		var buf = new byte[blockBytes];
		var bytesPerSecond = (long)OutputSampleRate * _outputBlockBytes;
		long totalDelivered = 0;
		var sw = System.Diagnostics.Stopwatch.StartNew();
		while (_running)
		{
			// Sleep until wall-clock time catches up with the audio we have delivered.
			var dueMs = totalDelivered * MillisecondsPerSecond / bytesPerSecond;
			var elapsedMs = sw.ElapsedMilliseconds;
			if (elapsedMs < dueMs)
			{
				// Both mixers pad with silence and never run dry, so this pacing alone keeps
				// delivery at real time; the 50 ms cap lets a Stop be noticed promptly.
				var sleepMs = (int) Math.Min(MaxPullSleepMilliseconds, dueMs - elapsedMs);
				if (sleepMs > 0) Thread.Sleep(sleepMs);
				continue;
			}
			int read;
			try { read = _output.Read(buf, 0, buf.Length); }
			catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"SystemAudioCapture pull failed: {ex.Message}"); return; }
			if (read == 0) { Thread.Sleep(IdlePullSleepMilliseconds); continue; }
			totalDelivered += read;
			BytesDelivered += read;
			var handler = FrameAvailable;
			if (handler == null) continue;
			// buf is reused on the next pass, so each handler gets its own copy that it may keep.
			var copy = new byte[read];
			Buffer.BlockCopy(buf, 0, copy, 0, read);
			// Runs on the pull thread; handler exceptions are traced and do not stop delivery.
			try { handler(new Frame(copy, read, OutputSampleRate, OutputChannels, OutputBitsPerSample)); }
			catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"SystemAudioCapture frame delivery failed: {ex.Message}"); }
		}
	}

	private void OnRecordingStopped(object sender, StoppedEventArgs e)
	{
		// Clean stops carry no exception and are ignored; errors still reach Stopped even while a
		// rebind is queued.
		if (e?.Exception == null) return;
		if (_running)
		{
			// A capture that stopped with an error is rebuilt on the rebind worker,
			// which disposes the old capture and starts a new one.
			bool loopback, mic;
			// A sender that is no longer the current capture of either side matches neither and
			// queues nothing.
			lock (_swapLock) { loopback = sender == _loopback; mic = sender == _mic; }
			EnqueueRebind(loopback, mic);
		}
		Stopped?.Invoke(e.Exception);
	}

	public void Stop()
	{
		if (!_running) return;
		// Cleared first so the pull loop, the rebind worker and any SetupSide in flight all see
		// it; a capture built meanwhile is discarded.
		_running = false;
		if (_notificationEnum != null)
		{
			try { _notificationEnum.UnregisterEndpointNotificationCallback(this); } catch { }
			try { _notificationEnum.Dispose(); } catch { }
			_notificationEnum = null;
		}
		WasapiLoopbackCapture lb;
		WasapiCapture m;
		lock (_swapLock) { lb = _loopback; m = _mic; _loopback = null; _mic = null; }
		try { lb?.StopRecording(); } catch { }
		try { m?.StopRecording(); } catch { }
		// Waits at most two seconds for the pull thread; the captures are disposed only after that
		// wait.
		try { _pullThread?.Join(StopJoinTimeoutMilliseconds); } catch { }
		try { lb?.Dispose(); } catch { }
		try { m?.Dispose(); } catch { }
	}

	public void Dispose()
	{
		// Set under the swap lock so a SetupSide in flight discards its capture and a later Start
		// throws.
		lock (_swapLock) { _disposed = true; }
		Stop();
	}

	public void OnDefaultDeviceChanged(NAudio.CoreAudioApi.DataFlow flow, NAudio.CoreAudioApi.Role role, string defaultDeviceId)
	{
		// The callback arrives once per role; acting only on Console rebinds once per change.
		// Render maps to loopback, Capture to mic.
		if (role != NAudio.CoreAudioApi.Role.Console) return;
		if (!_running) return;
		EnqueueRebind(loopback: flow == NAudio.CoreAudioApi.DataFlow.Render, mic: flow == NAudio.CoreAudioApi.DataFlow.Capture);
	}
	// A device appeared (e.g. headset plugged in): retry any side that previously failed to start.
	public void OnDeviceAdded(string pwstrDeviceId) => RetryUnhealthySides();
	public void OnDeviceRemoved(string deviceId) { }
	public void OnDeviceStateChanged(string deviceId, NAudio.CoreAudioApi.DeviceState newState)
	{
		if (newState == NAudio.CoreAudioApi.DeviceState.Active) RetryUnhealthySides();
	}
	public void OnPropertyValueChanged(string pwstrDeviceId, NAudio.CoreAudioApi.PropertyKey key) { }

	// Retry a side if its capture is not running.
	private void RetryUnhealthySides()
	{
		if (!_running) return;
		bool loopback, mic;
		lock (_swapLock)
		{
			// A side is unhealthy when it has no capture or its capture has stopped.
			loopback = _loopback == null || _loopback.CaptureState == NAudio.CoreAudioApi.CaptureState.Stopped;
			mic = _mic == null || _mic.CaptureState == NAudio.CoreAudioApi.CaptureState.Stopped;
		}
		EnqueueRebind(loopback, mic);
	}

	private void EnqueueRebind(bool loopback, bool mic)
	{
		if (!loopback && !mic) return;
		lock (_rebindLock)
		{
			// Requests coalesce into flags; at most one worker runs, and flags set while it runs
			// are picked up on its next pass.
			if (loopback) { _rebindLoopbackPending = true; }
			if (mic) { _rebindMicPending = true; }
			if (_rebindWorkerRunning) return;
			_rebindWorkerRunning = true;
		}
		var t = new Thread(RebindWorker) { IsBackground = true, Name = "SystemAudioRebind" };
		t.Start();
	}

	private void RebindWorker()
	{
		while (true)
		{
			bool loopback, mic;
			lock (_rebindLock)
			{
				loopback = _rebindLoopbackPending; mic = _rebindMicPending;
				_rebindLoopbackPending = false; _rebindMicPending = false;
				// The worker flag is cleared under the same lock EnqueueRebind checks, so a
				// request is never left without a worker.
				if (!loopback && !mic || !_running) { _rebindWorkerRunning = false; break; }
			}
			// Lets the device change settle; requests that arrive meanwhile run on the next pass.
			Thread.Sleep(RebindDebounceMilliseconds);
			if (!_running) continue; // loop exits on next iteration
			if (loopback) { System.Diagnostics.Trace.WriteLine("Default playback device changed; rebinding loopback."); RebindWithRetry(SetupLoopback, "loopback"); }
			if (mic) { System.Diagnostics.Trace.WriteLine("Default capture device changed; rebinding mic."); RebindWithRetry(SetupMic, "mic"); }
		}
	}

	private void RebindWithRetry(Action setup, string what)
	{
		for (var attempt = 1; attempt <= RebindMaxAttempts && _running; attempt++)
		{
			try
			{
				setup();
				System.Diagnostics.Trace.WriteLine($"SystemAudioCapture rebind {what} succeeded on attempt {attempt}.");
				return;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine($"SystemAudioCapture rebind {what} attempt {attempt}/{RebindMaxAttempts} failed: {ex.Message}");
				// Linear backoff: 200, 400, 600 and 800 ms between the five attempts.
				if (attempt < RebindMaxAttempts && _running) Thread.Sleep(RebindBackoffStepMilliseconds * attempt);
			}
		}
		// SetupSide swaps only after a successful start, so giving up leaves the old capture in
		// the mix.
		if (_running) System.Diagnostics.Trace.WriteLine($"SystemAudioCapture rebind {what} gave up after {RebindMaxAttempts} attempts; keeping previous capture.");
	}
	private bool _rebindLoopbackPending;
	private bool _rebindMicPending;
	private bool _rebindWorkerRunning;

	private NAudio.CoreAudioApi.MMDeviceEnumerator _notificationEnum;

	/// <summary>Two-sample interleaved-stereo output: LEFT = loopback (speaker) audio, RIGHT = mic.</summary>
	private sealed class LrCombineSampleProvider : ISampleProvider
	{
		private readonly Func<ISampleProvider> _getLeft, _getRight;
		private float[] _scratch = Array.Empty<float>();
		public WaveFormat WaveFormat { get; }

		internal LrCombineSampleProvider(WaveFormat monoFormat, Func<ISampleProvider> getLeft, Func<ISampleProvider> getRight)
		{
			if (monoFormat.Channels != CommonChannels) throw new ArgumentException("Source format must be mono", nameof(monoFormat));
			if (monoFormat.Encoding != WaveFormatEncoding.IeeeFloat) throw new ArgumentException("Source format must be IEEE float", nameof(monoFormat));
			_getLeft = getLeft; _getRight = getRight;
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(monoFormat.SampleRate, 2);
		}

		/// <summary>
		/// Always returns the full count; a missing side or short read becomes silence. Both sides
		/// share _scratch, so left is copied out before right is read.
		/// </summary>
		public int Read(float[] buffer, int offset, int count)
		{
			var frames = count / 2;
			if (_scratch.Length < frames) _scratch = new float[frames];


			var read = _getLeft()?.Read(_scratch, 0, frames) ?? 0;
			for (var i = 0; i < read; i++) buffer[offset + i * 2] = _scratch[i];
			for (var i = read; i < frames; i++) buffer[offset + i * 2] = 0f;


			read = _getRight()?.Read(_scratch, 0, frames) ?? 0;
			for (var i = 0; i < read; i++) buffer[offset + i * 2 + 1] = _scratch[i];
			for (var i = read; i < frames; i++) buffer[offset + i * 2 + 1] = 0f;
			return frames * 2;
		}
	}

	public sealed class Frame
	{
		public Frame(byte[] data, int length, int sampleRate, int channels, int bitsPerSample) { Data = data; Length = length; SampleRate = sampleRate; Channels = channels; BitsPerSample = bitsPerSample; }
		public byte[] Data { get; }
		public int Length { get; }
		public int SampleRate { get; }
		public int Channels { get; }
		public int BitsPerSample { get; }
	}
}
}
