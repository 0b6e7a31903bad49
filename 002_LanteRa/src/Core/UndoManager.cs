namespace LanteRa.Core;

/// <summary>
/// Command pattern undo/redo manager for destructive editing operations.
/// Stores previous waveform state so destructive ops (trim, silence, fade, load) can be reversed.
/// Capped at 20 levels to bound memory usage.
/// </summary>
public class UndoManager
{
    private const int MaxUndoLevels = 20;
    private readonly Stack<UndoEntry> _undoStack = new();
    private readonly Stack<UndoEntry> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public int UndoCount => _undoStack.Count;
    public event EventHandler? StateChanged;

    public void Push(UndoEntry entry)
    {
        // A new edit clears redo, because redo entries only apply on top of the state before this
        // edit.
        _undoStack.Push(entry);
        _redoStack.Clear();

        // Cap history — evict oldest when over limit
        if (_undoStack.Count > MaxUndoLevels)
        {
            // ToArray lists newest first, so indices 0 to 19 are the 20 newest; pushing them back
            // from 19 down restores the original order.
            var items = _undoStack.ToArray();
            _undoStack.Clear();
            for (int i = MaxUndoLevels - 1; i >= 0; i--)
                _undoStack.Push(items[i]);
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public UndoEntry? Undo()
    {
        if (!CanUndo) return null;
        var entry = _undoStack.Pop();
        // The same entry moves between the stacks unchanged; the caller decides how to apply it
        // for each direction.
        _redoStack.Push(entry);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public UndoEntry? Redo()
    {
        if (!CanRedo) return null;
        var entry = _redoStack.Pop();
        _undoStack.Push(entry);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A single undoable operation. Records sample ranges + original data for
/// operations that change length (cut/delete), and stores selections and cursor
/// position so undo/redo restores the user's editing context.
/// </summary>
/// <remarks>
/// <para><b>Range semantics:</b> half-open <c>[StartSample, EndSample)</c>, 0-based.
/// Insertion is <c>StartSample == EndSample</c> with empty <see cref="OriginalSamples"/>.</para>
/// </remarks>
public class UndoEntry
{
    /// <summary>Operation category — drives the redo/undo dispatcher's action arm.</summary>
    public UndoActionType ActionType { get; init; }
    /// <summary>Range start, inclusive (0-based).</summary>
    public long StartSample { get; init; }
    /// <summary>Range end, exclusive (0-based).</summary>
    public long EndSample { get; init; }
    /// <summary>Selection start at entry creation; used by undo/redo to restore
    /// user's selection context, not just the audio buffer.</summary>
    public long SelectionStart { get; set; }
    /// <summary>Selection end at entry creation, exclusive.</summary>
    public long SelectionEnd { get; set; }
    /// <summary>Cursor position at entry creation; restored on undo/redo.</summary>
    public long CursorPosition { get; set; }

    /// <summary>The deleted/modified sample range as <c>float[]</c>. Empty for
    /// insertion operations (paste of clipboard data — undo means delete).</summary>
    public float[] OriginalSamples { get; init; } = Array.Empty<float>();
    /// <summary>The replacement sample range as <c>float[]</c>. Empty for cut/delete
    /// operations (undo means reinsert <see cref="OriginalSamples"/>); contains the
    /// result of silence/fade/normalize/reverse/etc.</summary>
    public float[] NewSamples { get; set; } = Array.Empty<float>();
    /// <summary>Channel count at entry creation.</summary>
    public int OriginalChannels { get; init; }
    /// <summary>Channel count of the resulting sample range.</summary>
    public int NewChannels { get; init; }
    /// <summary>Sample rate at entry creation; preserved so resample ops can be undone.</summary>
    public int OriginalSampleRate { get; init; }
    /// <summary>Sample rate of the resulting sample range.</summary>
    public int NewSampleRate { get; init; }

    /// <summary>User-facing label shown in Edit menu / Undo button.</summary>
    public string Description { get; init; } = "";
}
