using System.Runtime.InteropServices;
using TorveTra.Audio;
using TorveTra.Model;
using SharpGen.Runtime;

namespace TorveTra.Media.Audio;

/// <summary>The sounds an effect plays with.</summary>
/// <param name="Click">The click sound.</param>
/// <param name="Typing">The typing sound.</param>
/// <param name="CustomClick">An uploaded click sound.</param>
/// <param name="CustomTyping">An uploaded typing sound.</param>
/// <remarks>
/// Each is a sprite, or a file.
/// </remarks>
public sealed record SoundChoice(ClickSound Click = ClickSound.Soft,
	TypingSound Typing = TypingSound.Click,
	string? CustomClick = null, string? CustomTyping = null)
{
	/// <summary>The uploaded sound for a group, if there is one.</summary>
	/// <param name="group">Which sprite to replace.</param>
	/// <returns>The file, or <c>null</c> while the built-in one sounds.</returns>
	public string? Custom(SoundGroup group) =>
		(group == SoundGroup.Click ? CustomClick : CustomTyping)
		is { } path && File.Exists(path) ? path : null;
}

/// <summary>The sounds an export plays, mixed into the export's own clock.</summary>
/// <remarks>
/// One mixer for the whole export, not a sound file per clip.  The sounds are
/// laid out once, on the edited timeline, and each clip of the video seeks its
/// part of that timeline as it restarts -- exactly as the picture does.  So
/// the audio that reaches the clip's beginning is the audio the timeline puts
/// there: the music playing and every speaking part well on by then.  A clip
/// is not faded in to fix that.
/// </remarks>
public sealed class AudioMixer : IDisposable
{
	/// <summary>The sample rate, and the encoder's audio.</summary>
	private const int Rate = 48_000;

	private EditMap _edits;
	private SoundMix _mix;
	private readonly List<Track> _tracks = [];

	// Where the video starts on the output, and where the video ends.
	private long _videoStart, _duration;

	// Where the next chunk begins.  -1 forces the first to choose.
	private long _next = -1;

	// One track at one speed passing through, and the buffer it is handled in.
	private float[] _buffer = [];

	// The effect's own audio, and where its sounds start.
	private List<Hit> _hits = [];

	// How far back a sound still playing can have started: the longest of them.
	private long _spill;

	private float _effectsVolume;
	private Source? _music;
	private long _musicLength;

	// The music's volume on the edited timeline, between its keyframes.
	private List<(double Time, double Volume)> _musicVolume = [];

	/// <summary>Mixes a set of files in at their own timings.</summary>
	/// <param name="edits">The timeline being exported.</param>
	/// <param name="sources">
	/// The files and their volumes, from 0 to 1.  Files that cannot be
	/// read, and missing ones, are skipped without a word: a track that is not
	/// there is a track that does not play.
	/// </param>
	public AudioMixer(EditMap edits, IEnumerable<(string Path, double Volume)> sources)
		: this(edits, SoundMix.FromFiles(sources)) { }

	/// <summary>Mixes a sound design in.</summary>
	/// <param name="edits">The timeline being exported.</param>
	/// <param name="mix">The design to put on it.</param>
	/// <remarks>
	/// Files that cannot be read are skipped, without a word: a track that is
	/// not there is a track that does not play.
	/// </remarks>
	public AudioMixer(EditMap edits, SoundMix mix)
	{
		_edits = edits;
		// An empty design, so the Update below finds the effects and music changed and plans both.
		_mix = new([]);
		// This has to come before Update: PlanHits drops sounds at or past _duration, which is set
		// here.
		PlanParts();
		Update(mix);
	}

	/// <summary>Whether there is any audio at all.</summary>
	public bool HasSound => _tracks.Count > 0 || _hits.Count > 0 || _music is not null;

	/// <summary>Lays the edit's cuts and speed ranges onto the tracks again.</summary>
	/// <param name="edits">The timeline being exported.</param>
	public void Update(EditMap edits)
	{
		_edits = edits;
		PlanParts();
		PlanHits();
		PlanMusic();
	}

	/// <summary>Replaces the files being mixed.</summary>
	/// <param name="mix">The design to put down instead.</param>
	/// <remarks>
	/// When the new design is the same files in the same positions,
	/// nothing is reopened: a track's volume is read afresh at every sample,
	/// so dragging one of those moves the balance without an audible pop.
	/// Anything else -- a file added, a track removed, a track moved -- reads
	/// files from disk again.
	/// </remarks>
	public void Update(SoundMix mix)
	{
		// Only files that exist count, compared in order and ignoring case. A missing file
		// therefore doesn't force a reload while the rest stay the same.
		bool same = _tracks.Select(t => t.Sound.Path).SequenceEqual(
			mix.Tracks.Where(t => File.Exists(t.Path)).Select(t => t.Path),
			StringComparer.OrdinalIgnoreCase);
		if (!same)
		{
			foreach (var track in _tracks) track.Dispose();
			_tracks.Clear();
			foreach (var sound in mix.Tracks)
			{
				if (!File.Exists(sound.Path)) continue;
				try { _tracks.Add(new(sound)); }
				catch (Exception ex) when (ex is SharpGenException or COMException) { }
			}
		}
		else foreach (var (track, sound) in _tracks.Zip(mix.Tracks.Where(t => File.Exists(t.Path))))
		{
			// The voice processor is rebuilt only when its settings differ, so its filter state
			// carries on through a volume change.
			if (!Equals(track.Sound.Voice, sound.Voice))
				track.Voice = sound.Voice is { IsActive: true } v
					? new VoiceProcessor(v, Rate) : null;
			track.Sound = sound;
		}

		// The music is one file, and it is reopened only when a different
		// file is chosen.
		var music = mix.Music;
		string? wanted = music is not null && File.Exists(music.Path) ? music.Path : null;
		if (!string.Equals(_music?.Path, wanted, StringComparison.OrdinalIgnoreCase))
		{
			_music?.Dispose();
			_music = null;
			if (wanted is not null) try
			{
				_music = new(wanted);
				var seconds = _music.Reader.Duration;
				// A 30 s file gives 1,440,000 frames. A file with no known length is never
				// wrapped. The Max keeps the modulo in MixMusic from dividing by zero.
				_musicLength = seconds > 0
					? Math.Max((long)Math.Round(seconds * Rate), 1) : long.MaxValue;
			}
			catch (Exception ex) when (ex is SharpGenException or COMException) { _music = null; }
		}

		// Only what changed is planned again.
		var previous = _mix;
		// PlanHits and PlanMusic read _mix, so it has to be replaced before they run.
		_mix = mix;
		// The records are compared by value, so only a real change in the effects or music replans
		// them.
		if (!Equals(previous.Effects, mix.Effects)) PlanHits();
		if (!Equals(previous.Music, mix.Music)) PlanMusic();
	}

	/// <summary>Puts new volumes on the tracks, without reopening anything.</summary>
	/// <param name="volumes">The volumes, one per track, in 0..1.</param>
	public void SetVolumes(IReadOnlyList<double> volumes)
	{
		// Only the shorter of the two lists is applied. Extra volumes are ignored, and tracks past
		// the list keep their volume.
		for (int k = 0; k < _tracks.Count && k < volumes.Count; k++)
			_tracks[k].Sound = _tracks[k].Sound with { Volume = volumes[k] };
	}

	// The output to the source, one edit range at a time.  The video clips and
	// the audio are the same pieces, so they line up the way the picture does.
	private readonly record struct Piece(long OutputStart, long OutputEnd,
		long SourceStart, double Speed, bool Quiet);

	// One effect sound, where it starts on the output.
	private readonly record struct Hit(long Frame, float[] Samples);

	// The runs, in output order.
	private List<Piece> _pieces = [];

	private void PlanParts()
	{
		_pieces = _edits.Ranges.Select(r =>
		{
			long start = Frames(r.OutputStart);
			// The Max keeps a negative length from giving a piece that ends before it starts.
			return new Piece(start, Math.Max(Frames(r.OutputStart + r.OutputLength), start),
				Frames(r.Start), r.Speed, r.IsFast);
		}).ToList();
		// Both are rounded to frames, so they line up with the pieces to the sample.
		_videoStart = Frames(_edits.VideoStart);
		_duration = Frames(_edits.Duration);
	}

	// Everything the effect was going to play, laid onto the edited timeline.
	private void PlanHits()
	{
		_hits = [];
		var fx = _mix.Effects;
		if (fx is { } && (fx.Clicks || fx.Typing))
		{
			foreach (var e in SoundPlanner.Playing(SoundPlanner.Events(fx.Log, _edits, fx.Clicks, fx.Typing)))
			{
				long frame = Frames(e.Time);
				// A sound at or past the end never plays, so it isn't stored.
				if (frame >= _duration) continue;
				float[] take = SoundFiles.Variation(fx.Choice, e.Kind, e.Variant);
				if (take.Length > 0) _hits.Add(new(frame, take));
			}
			_effectsVolume = (float)fx.Volume;
		}
		_spill = _hits.Count > 0 ? _hits.Max(h => h.Samples.Length) : 0;
	}

	// The music as the video hears it: its own keyframes, ducked on the edited
	// timeline where the song is switched on too.
	private void PlanMusic()
	{
		var track = _mix.Music;
		_musicVolume = track is null ? [] : MusicMixer.Keyframes(
			_edits.Duration, track.Volume,
			track.Ducks ? MusicMixer.Heard(track.Heard, _edits) : []);
	}

	private static long Frames(double seconds) => (long)Math.Round(seconds * Rate);

	/// <summary>Writes the mix for a chunk of the timeline.</summary>
	/// <param name="output">The output time where the chunk begins.</param>
	/// <param name="target">Interleaved stereo to write to.</param>
	public void Read(double output, Span<float> target)
	{
		target.Clear();
		int n = target.Length / 2;
		if (n == 0) return;

		// A read that does not follow on from the last one starts the voice
		// filters afresh.
		long start = Frames(output);
		// _next starts at -1, so the first read always resets the filters. A seek resets them so
		// no tail from elsewhere leaks in.
		if (start != _next)
			foreach (var track in _tracks) track.Voice?.Reset();
		_next = start + n;

		if (_tracks.Count > 0) MixTracks(start, target);
		if (_hits.Count > 0) MixHits(start, target);
		if (_music is not null) MixMusic(start, target);
	}

	// The tracks, each read through the edit's runs at their own speeds.
	private void MixTracks(long start, Span<float> target)
	{
		int frames = target.Length / 2;
		if (_buffer.Length < target.Length) _buffer = new float[target.Length];

		// A chunk is prepared one part at a time: each part is one run, or the
		// rest of the chunk, whichever of the two comes first.  Two runs never
		// meet inside one, so each of them is prepared alone.
		int f = 0;
		while (f < frames)
		{
			long at = start + f;
			Piece? current = null;
			long next;
			// Before the video starts there is silence, and the part runs up to where the video
			// begins.
			if (at < _videoStart) next = _videoStart;
			else
			{
				next = long.MaxValue;
				// The pieces are taken in output order. The first one not yet ended either holds
				// this frame, or begins later and leaves a silent gap up to its start.
				foreach (var p in _pieces)
					if (at < p.OutputEnd)
					{
						if (at >= p.OutputStart) current = p;
						next = current is null ? p.OutputStart : p.OutputEnd;
						break;
					}
			}

			// The part is at least one frame, so the loop always moves on. It is at most what is
			// left of the chunk.
			int take = (int)Math.Clamp(next - at, 1, frames - f);
			foreach (var track in _tracks)
			{
				var piece = _buffer.AsSpan(0, take * 2);
				// Gaps, quiet pieces, and frames past the last piece are silent.
				if (current is not {Quiet: false}) piece.Clear();
				else if (Math.Abs(current.Value.Speed - 1) < 1e-9)
					track.Source.Read(current.Value.SourceStart + (at - current.Value.OutputStart), piece);
				else
					track.Stretcher.Render(current.Value.SourceStart, current.Value.Speed,
						at - current.Value.OutputStart, piece);
				// The voice effect also runs over silence, so its filters keep their time and
				// tails fade out naturally.
				track.Voice?.Process(piece, 2);
				float volume = (float)track.Sound.Volume;
				var part = target.Slice(f * 2, take * 2);
				for (int c = 0; c < part.Length; c++) part[c] += piece[c]*volume;
			}

			f += take;
		}
	}

	// Every sound that crosses the chunk, at its own place in it: two overlap
	// as often as not, and each is blended in wherever it falls.
	private void MixHits(long start, Span<float> target)
	{
		long end = start + target.Length / 2;

		// A sound that began before the chunk can still be sounding in it, so
		// the search starts as early as the longest sound lasts.
		// A binary search, which relies on _hits being in frame order, finds the first sound that
		// starts no earlier than the spill.
		int lo = 0, hi = _hits.Count;
		while (lo < hi)
		{
			int mid = (lo + hi) / 2;
			if (_hits[mid].Frame < start - _spill) lo = mid + 1; else hi = mid;
		}
		for (int h = lo; h < _hits.Count && _hits[h].Frame < end; h++)
		{
			var (frame, samples) = _hits[h];
			// A sound stops at the chunk's end, at its own end, and at the export's end.
			long first = Math.Max(start, frame), last = Math.Min(Math.Min(end, frame + samples.Length), _duration);
			for (long f = first; f < last; f++)
			{
				// Each effect is mono, so the same sample goes to both channels.
				float s = samples[f - frame] * _effectsVolume;
				int index = (int)(f - start) * 2;
				target[index] += s;
				target[index + 1] += s;
			}
		}
	}

	// The music, from its own beginning and looping like a video does, its
	// volume taken from the keyframes it is laid out with -- and ducked where
	// the narration plays.
	private void MixMusic(long start, Span<float> target)
	{
		var music = _music!;
		int frames = target.Length / 2;
		if (_buffer.Length < target.Length) _buffer = new float[target.Length];

		// The key search restarts with every chunk, so an earlier seek can't leave it past the
		// right key.
		int key = 0;
		int f = 0;
		while (f < frames)
		{
			long at = start + f;
			// Past the export's end the music stops.
			if (at >= _duration) break;
			// With a 1,440,000-frame song, output frame 1,500,000 plays song frame 60,000.
			long m = _musicLength == long.MaxValue ? at : at % _musicLength;
			// A part stops at the song's end, so the next part wraps to its beginning and the read
			// never crosses the loop.
			int take = (int)Math.Min(Math.Min(frames - f, _musicLength - m), _duration - at);
			var buffer = _buffer.AsSpan(0, take * 2);
			music.Read(m, buffer);
			for (int k = 0; k < take; k++)
			{
				// The volume is worked out per frame, so a duck ramps smoothly within a chunk.
				float v = (float)VolumeAt((at + k) / (double)Rate, ref key);
				target[(f + k) * 2] += buffer[2 * k] * v;
				target[(f + k) * 2 + 1] += buffer[2 * k + 1] * v;
			}

			f += take;
		}
	}

	// The keys are few, the scan is forward only, and a key reset to 0
	// restarts it.
	private double VolumeAt(double time, ref int key)
	{
		var keys = _musicVolume;
		if (keys.Count == 0) return 0;
		// Before the first key the volume holds at the first key's value.
		if (time <= keys[0].Time) return keys[0].Volume;
		while (key + 1 < keys.Count && keys[key + 1].Time < time) key++;
		// After the last key the volume holds at the last key's value.
		if (key + 1 >= keys.Count) return keys[^1].Volume;
		var (a, b) = (keys[key], keys[key + 1]);
		// Straight-line interpolation. The Max stops two keys at the same time from dividing by
		// zero.
		return a.Volume + (b.Volume - a.Volume) *
			(time - a.Time) / Math.Max(b.Time - a.Time, 1e-9);
	}

	public void Dispose()
	{
		foreach (var track in _tracks) track.Dispose();
		_tracks.Clear();
		_music?.Dispose();
		_music = null;
	}

	// One file once, and the sequential reads that go with it: reads that
	// follow on from one another are not sought again.
	private sealed class Source(string path) : IDisposable
	{
		/// <summary>The file, for telling one from another.</summary>
		public string Path { get; } = path;

		/// <summary>The file, open.</summary>
		public AudioFileReader Reader { get; } = new(path);

		/// <summary>
		/// -1 means no position is known yet, so the first read always seeks.
		/// </summary>
		private long _position = -1;
		private float[] _skip = [];

		/// <summary>Reads a span of the file, from a frame of it.</summary>
		/// <param name="frame">Where the read begins, in frames from the beginning.</param>
		/// <param name="destination">Where what is read goes.</param>
		public void Read(long frame, Span<float> destination)
		{
			int frames = destination.Length / 2;
			// A negative frame comes from a track that starts later than the output.
			if (frame < 0)
			{
				// Before the beginning is silence.
				int silence = (int)Math.Min(-frame, frames);
				destination[..(silence * 2)].Clear();
				destination = destination[(silence * 2)..];
				frame += silence;
				frames -= silence;
				if (frames == 0) return;
			}

			if (_position != frame)
			{
				// A small forward step is read through, which is cheaper than
				// finding the position in a compressed file; anything else is sought.
				if (_position >= 0 && frame > _position && frame - _position <= Rate)
				{
					int through = (int)(frame - _position);
					if (_skip.Length < through * 2) _skip = new float[through * 2];
					Reader.Read(_skip.AsSpan(0, through * 2));
				}
				else Reader.Seek(frame / (double)Rate);
				// After a seek or a read-through, the reader sits at exactly this frame.
				_position = frame;
			}

			int read = Reader.Read(destination) / 2;

			// What the file does not hold is silence, not a guess: past its end
			// the track stops playing.
			destination[(read * 2)..].Clear();
			// The position moves on by the full request even when the file came up short, so a
			// later read past the end compares the same way.
			_position += frames;
		}

		public void Dispose() => Reader.Dispose();
	}

	// One track: its source, and its own run of time stretches.
	private sealed class Track : IDisposable
	{
		public Track(SoundTrack sound)
		{
			Sound = sound;
			Source = new(sound.Path);
			// The stretcher pulls its input through this track's own Source, so the two share one
			// read position.
			Stretcher = new(Source.Read);
			Voice = sound.Voice is { IsActive: true } v
				? new VoiceProcessor(v, Rate) : null;
		}

		/// <summary>The track's settings, replaced whole.</summary>
		public SoundTrack Sound { get; set; }

		/// <summary>The file, open.</summary>
		public Source Source { get; }

		/// <summary>Its runs, in time stretches.</summary>
		public TimeStretcher Stretcher { get; }

		/// <summary>The voice effect on the track, if there is one.</summary>
		public VoiceProcessor? Voice { get; set; }

		public void Dispose() => Source.Dispose();
	}
}
