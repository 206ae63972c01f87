using TorveTra.Guides;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Guides;

/// <summary>Owns one guide while the editor is open.</summary>
public sealed class GuideEditorModel
{
	/// <summary>The number of edits the undo history keeps.</summary>
	private const int UndoLimit = 200;

	/// <summary>Two edits closer together than this count as one action.</summary>
	public static readonly TimeSpan CoalescingInterval = TimeSpan.FromSeconds(0.8);

	/// <summary>How long after an edit the guide is written to disk.</summary>
	public static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(0.6);

	private readonly SynchronizationContext? _context;
	private readonly List<string> _undo = [];
	private readonly List<string> _redo = [];
	private readonly Dictionary<Guid, string> _suggestions = [];
	private readonly HashSet<Guid> _suggesting = [];
	private string? _lastCoalesce;
	private DateTime _lastChange = DateTime.MinValue;
	private GuideTool _tool;
	private Guid? _selectedAnnotation;
	private Timer? _saveTimer;
	private bool _closed;
	private bool _dirty;
	/// <summary>Bumped each time a new thumbnail is wanted.</summary>
	private int _thumbnailVersion;
	/// <summary>The version whose thumbnail has been written, so a plain save does not repeat it.</summary>
	private int _writtenVersion;
	private Guide? _thumbnailGuide;
	private string? _thumbnailKey;
	private readonly object _thumbnailLock = new();

	/// <summary>The current guide.</summary>
	public Guide Guide { get; private set; }

	/// <summary>Where the guide lives.</summary>
	public string Folder { get; }

	/// <summary>True when this guide is part of a video project rather than its own.</summary>
	public bool IsPartOfVideo { get; }

	/// <summary>The step in the editor, if there is one.</summary>
	public Guid? SelectedStepId { get; private set; }

	/// <summary>The error from the most recent save, or null.</summary>
	public string? SaveError { get; private set; }

	/// <summary>Something changed.</summary>
	public event Action<Changes>? Changed;

	public GuideEditorModel(string folder, Guide guide, bool isPartOfVideo = false)
	{
		Folder = Path.GetFullPath(folder);
		Guide = guide;
		IsPartOfVideo = isPartOfVideo;
		_context = SynchronizationContext.Current;
		SelectedStepId = guide.Steps.FirstOrDefault()?.Id;
		// A preview on disk already shows the loaded guide.
		if (!isPartOfVideo && File.Exists(GuideStore.ThumbnailPath(Folder))) _thumbnailKey = ThumbnailKey(guide);
	}

	/// <summary>Loads the guide in <paramref name="folder"/>.</summary>
	public static GuideEditorModel Open(string folder)
	{
		folder = Path.GetFullPath(folder);
		Guide guide;
		try
		{
			guide = GuideStore.Load(folder);
		}
		catch (System.Text.Json.JsonException error)
		{
			// Bad JSON comes out as an IOException, so callers handle one kind of load failure.
			throw new IOException(error.Message, error);
		}
		return new GuideEditorModel(folder, guide, IsInProject(folder));
	}

	/// <summary>True when <paramref name="folder"/> is the Guide folder inside a video project.</summary>
	public static bool IsInProject(string folder)
	{
		// The trailing separator is trimmed, otherwise GetFileName of "…/Guide/" would be empty.
		folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
		return string.Equals(Path.GetFileName(folder), "Guide", StringComparison.OrdinalIgnoreCase)
			&& Path.GetDirectoryName(folder) is { } parent
			&& ProjectStore.IsProject(parent);
	}

	/// <summary>The step in the editor, if there is one.</summary>
	public GuideStep? SelectedStep
	{
		get
		{
			if (SelectedStepId is not { } id) return null;
			return Guide.Steps.FirstOrDefault(step => step.Id == id);
		}
	}

	/// <summary>The index of the step in the editor.</summary>
	public int? SelectedStepIndex
	{
		get
		{
			if (SelectedStepId is not { } id) return null;
			int index = Guide.Steps.FindIndex(step => step.Id == id);
			return index < 0 ? null : index;
		}
	}

	/// <summary>The number a step shows for itself.</summary>
	public int Number(GuideStep step) => Guide.Steps.FindIndex(other => other.Id == step.Id) + 1;

	/// <summary>Selects a step, or nothing.</summary>
	public void Select(Guid? id)
	{
		// An id that names no step is treated as clearing the selection.
		if (id is { } wanted) id = Guide.Steps.Any(step => step.Id == wanted) ? id : null;
		if (SelectedStepId == id) return;
		SelectedStepId = id;
		_selectedAnnotation = null;
		Raise(Changes.Selection | Changes.Annotation);
		// The video preview moves only for a step whose moment lies inside the video.
		if (SelectedStep is { VideoTime: { } time } step && VideoLink(step) is GuideVideoLink.InVideo) Video?.PreviewInVideo(time);
	}

	/// <summary>The tool the canvas is using.</summary>
	public GuideTool Tool
	{
		get => _tool;
		set
		{
			if (_tool == value) return;
			_tool = value;
			Raise(Changes.Tool);
		}
	}

	/// <summary>The annotation the next text entry goes to.</summary>
	public Guid? SelectedAnnotationId
	{
		get => _selectedAnnotation;
		set
		{
			if (_selectedAnnotation == value) return;
			_selectedAnnotation = value;
			Raise(Changes.Annotation);
		}
	}

	/// <summary>Something changed.</summary>
	[Flags]
	public enum Changes
	{
		None = 0,
		/// <summary>The document.</summary>
		Guide = 1 << 0,
		/// <summary>The selected step.</summary>
		Selection = 1 << 1,
		/// <summary>The tool.</summary>
		Tool = 1 << 2,
		/// <summary>The selected annotation.</summary>
		Annotation = 1 << 3,
		/// <summary>A proofread suggestion.</summary>
		Suggestions = 1 << 4,
		/// <summary>The save state.</summary>
		Saved = 1 << 5,
		/// <summary>The video link.</summary>
		Video = 1 << 6
	}

	/// <summary>Changes one step. Edits to the same field coalesce into one undo step.</summary>
	public void UpdateStep(Guid id, Action<GuideStep> change, string? coalesce = null)
	{
		Change(guide =>
		{
			if (guide.Steps.FirstOrDefault(step => step.Id == id) is { } step) change(step);
		}, coalesce);
	}

	/// <summary>Changes the guide as a whole.</summary>
	public void UpdateGuide(Action<Guide> change, string? coalesce = null) => Change(change, coalesce);

	/// <summary>Deletes a step.</summary>
	public void DeleteStep(Guid id)
	{
		int index = Guide.Steps.FindIndex(step => step.Id == id);
		if (index < 0) return;
		bool wasSelected = SelectedStepId == id;
		// The index is found before the change, and the snapshot inside Change has the same order,
		// so RemoveAt hits the same step.
		Change(guide => guide.Steps.RemoveAt(index));
		if (wasSelected)
		{
			// The step that moved into the deleted slot is selected, or the new last step when the
			// deleted one was last.
			GuideStep? next = index < Guide.Steps.Count ? Guide.Steps[index] : Guide.Steps.LastOrDefault();
			Select(next?.Id);
		}
	}

	/// <summary>Copies a step after itself.</summary>
	public void DuplicateStep(Guid id)
	{
		Guid? copy = null;
		Change(guide => copy = GuideSteps.Duplicating(guide.Steps, id));
		if (copy is { } duplicate) Select(duplicate);
	}

	/// <summary>Moves steps to an index.</summary>
	public void MoveSteps(IEnumerable<int> offsets, int destination)
	{
		List<int> moving = [.. offsets];
		Change(guide => guide.Steps = GuideSteps.Moving(guide.Steps, moving, destination));
	}

	/// <summary>Moves one step.</summary>
	public void MoveStep(Guid id, int offset) => Change(guide => guide.Steps = GuideSteps.Moving(guide.Steps, id, offset));

	/// <summary>The video used when capturing.</summary>
	public IGuideVideo? Video { get; set; }

	/// <summary>Adds a step from an image.</summary>
	public Guid AddStep(SKBitmap image, StepOrigin origin, double? videoTime = null)
	{
		string name = GuidePictures.AddImage(image, Folder);
		return AddPictureStep(name, image.Width, image.Height, origin, videoTime);
	}

	/// <summary>Adds a step for a picture that is already saved under <see cref="Folder"/> and the click on it.</summary>
	public Guid AddPictureStep(string name, int width, int height, StepOrigin origin, double? videoTime = null, GuidePoint? click = null)
	{
		GuideStep step = GuideCapture.NewStep(name, width, height, click, videoTime, origin);
		// After the selection, or at the end.
		int index = SelectedStepIndex is { } i ? i + 1 : Guide.Steps.Count;
		// Clamped because the count inside the copy can be lower than the index if the selection
		// is stale.
		Change(guide => guide.Steps.Insert(Math.Min(index, guide.Steps.Count), step));
		Select(step.Id);
		return step.Id;
	}

	/// <summary>Adds a step for each image that can be opened and returns the rest.</summary>
	public async Task<List<string>> ImportImagesAsync(IEnumerable<string> paths)
	{
		List<string> failed = [];
		string folder = Folder;
		foreach (string path in paths)
		{
			(string Name, int Width, int Height)? imported = await Task.Run<(string Name, int Width, int Height)?>(() =>
			{
				try
				{
					return GuidePictures.ImportImage(path, folder, GuidePictures.ImportMaximumSide);
				}
				catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException or OutOfMemoryException)
				{
					// A picture that cannot be read does not stop the rest.
					return null;
				}
			});
			// The editor may close while a picture is imported on the pool thread; later files are
			// then not added and are not reported as failed.
			if (_closed) break;
			if (imported is { } picture) AddPictureStep(picture.Name, picture.Width, picture.Height, StepOrigin.Imported);
			else failed.Add(Path.GetFileName(path));
		}
		return failed;
	}

	/// <summary>Replaces a step's picture, keeping its caption and its place in the video.</summary>
	public void ReplaceImage(Guid id, string path)
	{
		var (name, width, height) = GuidePictures.ImportImage(path, Folder, GuidePictures.ImportMaximumSide);
		ReplaceImage(id, name, width, height);
	}

	/// <summary>Replaces a step's picture where the file has already been saved under <see cref="Folder"/>.</summary>
	public void ReplaceImage(Guid id, string name, int width, int height) => UpdateStep(id, step =>
	{
		step.Image = name;
		step.PixelWidth = width;
		step.PixelHeight = height;
		// The markup, crop and click were placed over the old picture.
		step.Annotations = [];
		step.Crop = null;
		step.Click = null;
		step.Origin = StepOrigin.Imported;
	});

	// MARK: - Annotations

	/// <summary>True when the step names a picture that is not on disk.</summary>
	public bool IsImageMissing(GuideStep step)
	{
		return step.Image is { } image && !GuideStore.ImageExists(image, Folder);
	}

	/// <summary>Adds an annotation to a step.</summary>
	public void AddAnnotation(GuideAnnotation annotation, Guid stepId)
	{
		UpdateStep(stepId, step => step.Annotations.Add(annotation));
		SelectedAnnotationId = annotation.Id;
	}

	/// <summary>Replaces an annotation.</summary>
	public void UpdateAnnotation(GuideAnnotation annotation, Guid stepId)
	{
		UpdateStep(stepId, step =>
		{
			int index = step.Annotations.FindIndex(a => a.Id == annotation.Id);
			if (index >= 0) step.Annotations[index] = annotation;
		});
	}

	/// <summary>Deletes an annotation.</summary>
	public void DeleteAnnotation(Guid id, Guid stepId)
	{
		UpdateStep(stepId, step => step.Annotations.RemoveAll(a => a.Id == id));
		if (SelectedAnnotationId == id) SelectedAnnotationId = null;
	}

	/// <summary>Deletes the selected annotation.</summary>
	public bool DeleteSelectedAnnotation()
	{
		if (SelectedAnnotationId is not { } id || SelectedStep is not { } step || !step.Annotations.Any(a => a.Id == id)) return false;
		DeleteAnnotation(id, step.Id);
		return true;
	}

	/// <summary>Crops a step. A crop that changes nothing is none.</summary>
	public void SetCrop(GuideRect? crop, Guid stepId) => UpdateStep(stepId, step =>
		step.Crop = crop is { } value && !value.IsWhole && value.Width >= 0.02 && value.Height >= 0.02 ? value : null);

	// MARK: - The video

	/// <summary>How a step reads alongside the video.</summary>
	public GuideVideoLink VideoLink(GuideStep step) => Video is { } video
		? GuideVideoLink.Link(step.VideoTime, video.Edits, video.Duration, video.Intro)
		: new GuideVideoLink.NoMoment();

	/// <summary>Shows a step's moment in the video, or does nothing.</summary>
	public bool ShowInVideo(GuideStep step)
	{
		if (Video is { } video && step.VideoTime is { } time && VideoLink(step) is GuideVideoLink.InVideo)
		{
			video.ShowInVideo(time);
			return true;
		}
		return false;
	}

	/// <summary>Adds a step for each captured click, in capture order.</summary>
	public void AddClickSteps(IEnumerable<GuideClickFrame> frames)
	{
		List<GuideStep> made = [.. frames.OrderBy(frame => frame.Time).Select(frame => GuideCapture.NewStep(
			frame.Image, frame.Width, frame.Height, frame.Click, frame.Time, StepOrigin.Clicked))];
		if (made.Count == 0) return;
		// In time order, so one capture adds the steps in the order the clicks happened and a second one
		// lands after the first.
		Change(guide =>
		{
			foreach (GuideStep step in made)
			{
				// Steps without a video time sort as -1, so a new clicked step goes before the
				// first step with a later time and after all untimed ones; with none later it goes
				// at the end.
				int at = guide.Steps.FindIndex(existing => (existing.VideoTime ?? -1) > step.VideoTime);
				guide.Steps.Insert(at < 0 ? guide.Steps.Count : at, step);
			}
		});
		if (SelectedStep is null) Select(Guide.Steps.FirstOrDefault()?.Id);
	}

	/// <summary>Adds a step from the picture of the video at the playhead.</summary>
	public async Task<Guid?> AddStepFromVideoAsync()
	{
		if (Video is not { } video || _closed) return null;
		double time = video.Playhead;
		using SKBitmap frame = await video.FrameAsync(time) ?? throw new GuideException(Strings.GuideEditor_FrameUnreadable);
		string folder = Folder;
		string name = await Task.Run(() => GuidePictures.AddImage(frame, folder));
		// Checked again after the await, because Close can run while the picture is written.
		if (_closed) return null;
		return AddPictureStep(name, frame.Width, frame.Height, StepOrigin.FromVideo, time);
	}

	/// <summary>Refreshes the timeline and anything that shows it.</summary>
	public void VideoChanged() => Raise(Changes.Video);

	// MARK: - Branding

	/// <summary>Sets the logo from a file on disk.</summary>
	public void SetLogo(string path)
	{
		string name = GuidePictures.SetLogo(path, Folder);
		Change(guide => guide.Branding = guide.Branding with { Logo = name });
	}

	/// <summary>Removes the logo.</summary>
	public void RemoveLogo() => Change(guide => guide.Branding = guide.Branding with { Logo = null });

	/// <summary>Sets the accent colour, or leaves it to the headers.</summary>
	public void SetAccent(Rgba? accent) => Change(guide => guide.Branding = guide.Branding with { Accent = accent });

	/// <summary>What the proofreader suggests for a step.</summary>
	public IReadOnlyDictionary<Guid, string> Suggestions => _suggestions;

	/// <summary>Asks for a suggestion for a step with a click and a picture. Nothing is kept once the editor has closed.</summary>
	public async Task LoadSuggestionAsync(GuideStep step)
	{
		// _suggesting.Add guards against a second request for the same step while one is still
		// running.
		if (step.Click is null || step.Image is not { } name || _suggestions.ContainsKey(step.Id) || !_suggesting.Add(step.Id)) return;
		string folder = Folder;
		string? suggestion = null;
		try
		{
			suggestion = await Task.Run(async () =>
			{
				using SKBitmap? image = GuidePictures.Image(name, folder);
				// ConfigureAwait(false) is used because this runs on the pool and has no context
				// to return to.
				return image is null ? null : await StepSuggester.SuggestionAsync(step, image).ConfigureAwait(false);
			});
		}
		catch (Exception error) when (error is IOException or OutOfMemoryException or InvalidOperationException)
		{
			// Whatever cannot be read, there is nothing to suggest.
		}
		// Removed before the closed check so a failed or late request can be retried.
		_suggesting.Remove(step.Id);
		if (suggestion is null || _closed) return;
		_suggestions[step.Id] = suggestion;
		Raise(Changes.Suggestions);
	}

	/// <summary>Accepts the step's suggestion.</summary>
	public void UseSuggestion(GuideStep step)
	{
		if (!_suggestions.TryGetValue(step.Id, out string? suggestion)) return;
		UpdateStep(step.Id, s => s.Text = suggestion);
	}

	// MARK: - Undo

	/// <summary>True when there is something to undo.</summary>
	public bool CanUndo => _undo.Count > 0;

	/// <summary>True when there is something to redo.</summary>
	public bool CanRedo => _redo.Count > 0;

	/// <summary>Marks edits made after this as a new undo step.</summary>
	public void MarkUndoBoundary() => _lastCoalesce = null;

	/// <summary>Undoes the last edit.</summary>
	public void Undo() => Restore(from: _undo, to: _redo);

	/// <summary>Redoes the last undone edit.</summary>
	public void Redo() => Restore(from: _redo, to: _undo);

	private void Restore(List<string> from, List<string> to)
	{
		if (from.Count == 0) return;
		Guide before = Guide;
		// The current state goes onto the opposite list before the swap, so undo followed by redo
		// returns exactly to it.
		to.Add(GuideJson.Write(before));
		Guide = GuideJson.Read(from[^1]);
		from.RemoveAt(from.Count - 1);
		// A restored state never coalesces with the next edit, so that edit gets its own undo
		// entry.
		_lastCoalesce = null;
		HashSet<Guid> known = before.Steps.Select(step => step.Id).ToHashSet();
		var added = Guide.Steps.Where(step => !known.Contains(step.Id)).ToList();
		var changes = Changes.Guide;
		// When the restore brings back exactly one step, as undoing a delete does, that step
		// becomes selected.
		if (added.Count == 1 && SelectedStepId != added[0].Id)
		{
			SelectedStepId = added[0].Id;
			_selectedAnnotation = null;
			changes |= Changes.Selection | Changes.Annotation;
		}
		else if (SelectedStepId is { } id && !Guide.Steps.Any(step => step.Id == id))
		{
			// A selected step that vanished is replaced by the step now at its old index, or by
			// the last step; with no steps left the selection is null.
			int previous = Math.Max(before.Steps.FindIndex(step => step.Id == id), 0);
			SelectedStepId = Guide.Steps.Count == 0 ? null : Guide.Steps[Math.Min(previous, Guide.Steps.Count - 1)].Id;
			_selectedAnnotation = null;
			changes |= Changes.Selection | Changes.Annotation;
		}
		// The selected annotation is dropped when it no longer belongs to the selected step,
		// whichever branch ran above.
		if (_selectedAnnotation is { } annotation && (SelectedStep is not { } step || !step.Annotations.Any(a => a.Id == annotation)))
		{
			_selectedAnnotation = null;
			changes |= Changes.Annotation;
		}
		Raise(changes);
		ScheduleSave();
	}

	private void Change(Action<Guide> change, string? coalesce = null)
	{
		if (_closed) return;
		string before = GuideJson.Write(Guide);
		// Each edit works on a copy made by a JSON round trip, so a change that throws or changes
		// nothing leaves Guide untouched and the undo history clean.
		Guide next = GuideJson.Read(before);
		change(next);
		// Comparing serialised text drops edits that change nothing, such as an update to a step
		// id that is not there, so they add no undo step and no save.
		if (GuideJson.Write(next) == before) return;
		DateTime now = Clock();
		// An edit joins the one before only when both carry the same non-null key and come less
		// than CoalescingInterval apart; typing "abc" at 0.3 s gaps under one key leaves a single
		// undo entry holding the text before "a".
		if (coalesce is null || coalesce != _lastCoalesce || now - _lastChange >= CoalescingInterval)
		{
			_undo.Add(before);
			// Dropping the oldest entry keeps at most UndoLimit snapshots; the 201st edit discards
			// the first.
			if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
		}
		_lastCoalesce = coalesce;
		_lastChange = now;
		// Any new edit ends the redo branch, even one that coalesces.
		_redo.Clear();
		Guide = next;
		var changes = Changes.Guide;
		// The change may have removed the selected step; the selection is cleared here and callers
		// such as DeleteStep pick a neighbour afterwards.
		if (SelectedStepId is { } id && !next.Steps.Any(step => step.Id == id))
		{
			SelectedStepId = null;
			changes |= Changes.Selection;
		}
		Raise(changes);
		ScheduleSave();
	}

	// MARK: - Saving

	/// <summary>The clock used to coalesce edits; settable for tests.</summary>
	public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

	/// <summary>Writes any pending changes now.</summary>
	public void SaveNow() => Save(waitForThumbnail: false);

	private void ScheduleSave()
	{
		_dirty = true;
		// Without a context (in a test) there is nothing to wait for.
		if (_context is null) { SaveNow(); return; }
		// Each edit restarts the delay, so a burst of edits is written once, SaveDelay after the
		// last one.
		_saveTimer?.Dispose();
		// The timer fires on a pool thread; posting to the captured context runs the save on the
		// thread that owns the model.
		_saveTimer = new Timer(_ => _context.Post(_ => SaveNow(), null));
		_saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
	}

	private void Save(bool waitForThumbnail)
	{
		// A direct save cancels any pending timed save, so the same state is not written twice.
		_saveTimer?.Dispose();
		_saveTimer = null;
		// When the previous save succeeded and nothing changed since, nothing is written and Saved
		// is not raised.
		if (!_dirty) return;
		try
		{
			GuideStore.Save(Guide, Folder);
			// _dirty stays true after a failed write, so the next edit or Close tries again.
			_dirty = false;
			SaveError = null;
			// The thumbnail is written only after the guide file is saved.
			WriteThumbnail(waitForThumbnail);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			SaveError = error.Message;
		}
		// Raised after a failure too, so SaveError is shown.
		Raise(Changes.Saved);
	}

	/// <summary>Writes anything still pending and removes pictures the guide no longer uses. The caller still has the guide.</summary>
	public void Close()
	{
		if (_closed) return;
		// Synchronously, so everything is on disk before this returns.
		Save(waitForThumbnail: true);
		// A thumbnail still pending from an earlier save is written too.
		if (!IsPartOfVideo) FlushThumbnail();
		// Set after the final save, because Change and Save would otherwise be skipped or drop the
		// last edits.
		_closed = true;
		Video = null;
		// Only after a successful save, so no picture the saved document still names is removed.
		if (SaveError is null) GuideStore.RemoveUnusedImages(Guide, Folder);
	}

	/// <summary>True once the editor has closed.</summary>
	public bool IsClosed => _closed;

	/// <summary>The thumbnail is only written while the guide is on its own, on a pool thread unless the caller waits.
	/// It is skipped when nothing it shows changed, and only the latest version is written.</summary>
	private void WriteThumbnail(bool wait)
	{
		if (IsPartOfVideo) return;
		// The key covers only the first step with a picture and the resolved accent, so edits
		// elsewhere write no new thumbnail.
		string key = ThumbnailKey(Guide);
		if (key != _thumbnailKey)
		{
			_thumbnailKey = key;
			lock (_thumbnailLock)
			{
				_thumbnailVersion++;
				// A clone is stored so the pool thread renders a fixed copy while the editor keeps
				// changing Guide.
				_thumbnailGuide = Guide.Clone();
			}
			// Queued renders that find the version already written return at once, so only the
			// latest clone is drawn.
			if (!wait) Task.Run(FlushThumbnail);
		}
		if (wait) FlushThumbnail();
	}

	private void FlushThumbnail()
	{
		lock (_thumbnailLock)
		{
			// Runs under the lock, so a render on the pool and one from Close never write the file
			// at once.
			if (_thumbnailGuide is null || _writtenVersion == _thumbnailVersion) return;
			GuidePictures.WriteThumbnail(_thumbnailGuide, Folder);
			_writtenVersion = _thumbnailVersion;
		}
	}

	private static string ThumbnailKey(Guide guide)
	{
		GuideStep? firstPicture = guide.Steps.FirstOrDefault(step => step.Image is not null);
		// A key with no picture is just the accent hex, so a change of accent alone still writes a
		// new thumbnail.
		return (firstPicture is null ? "" : ProjectJson.Write(firstPicture)) + guide.Branding.ResolvedAccent.Hex;
	}

	private void Raise(Changes changes) => Changed?.Invoke(changes);
}
