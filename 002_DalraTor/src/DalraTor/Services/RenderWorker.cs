using Garrobex.Pdf.Document;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;

namespace DalraTor.Services;

/// <summary>A queued unit of rendering/text work.</summary>
public sealed class RenderJob
{
    /// <summary>The zero-based page index to render or extract.</summary>
    public required int PageIndex { get; init; }

    /// <summary>The scale the page is rendered at.</summary>
    public required double Scale { get; init; }

    /// <summary>The kind of work this job produces.</summary>
    public required RenderKind Kind { get; init; }

    /// <summary>
    /// Queue priority — lower runs sooner.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>Extra quarter-turn rotation applied on top of the page's own.</summary>
    public int ExtraRotation { get; init; }

    /// <summary>
    /// Optional tile bounds (minX, minY, maxX, maxY) in device pixels at this
    /// job's scale; when set only that slice is rendered.
    /// </summary>
    public (int, int, int, int)? Region { get; init; }

    /// <summary>
    /// Invoked on the worker thread when work finishes — with the bitmap for a
    /// render job, or the extracted text for a text job.
    /// </summary>
    public Action<Bitmap?, PageText?>? Completed { get; init; }

    /// <summary>
    /// When true the job survives <see cref="RenderWorker.Cancel"/>, both while
    /// queued and while running.
    /// </summary>
    public bool KeepAlive { get; init; }

    /// <summary>True once the job has been cancelled and should be skipped.</summary>
    public bool IsCancelled => Cancellation.IsCancellationRequested;

    /// <summary>The source used to cancel this job.</summary>
    public CancellationTokenSource Cancellation { get; } = new();
}

/// <summary>
/// A background thread that renders pages and extracts text for one document,
/// driven by a priority queue with cooperative cancellation.
/// </summary>
public sealed class RenderWorker : IDisposable
{
    /// <summary>
    /// Kept in ascending Priority order, so index 0 is always the next job to run. List.Sort is not
    /// stable, so jobs with equal priority may not run in the order they were queued.
    /// </summary>
    readonly List<RenderJob> _queue = [];
    readonly object _gate = new();
    /// <summary>
    /// Auto-reset, so each Set wakes the waiting worker once. Several Enqueue calls before the
    /// worker wakes still end in a single wake-up that drains the whole queue.
    /// </summary>
    readonly AutoResetEvent _signal = new(false);
    readonly Dictionary<int, PageText> _textCache = [];
    readonly PdfDocument _document;
    readonly RenderContext _context;
    readonly Thread _thread;
    volatile bool _disposed;
    /// <summary>
    /// The job being executed. Read and written only under _gate, so Cancel, Reset and Dispose can
    /// reach the job after it has left the queue.
    /// </summary>
    RenderJob? _running;

    /// <summary>
    /// Initializes a render worker for a document and starts its background thread.
    /// </summary>
    /// <param name="document">The document to render and extract text from.</param>
    public RenderWorker(PdfDocument document)
    {
        _document = document;
        // Shared by every page render so its caches carry over from page to page. Only the worker
        // thread renders through it.
        _context = new RenderContext(document, new RenderOptions { TimeBudgetMs = 30000 });
        // A background thread does not keep the process alive at exit. Below-normal priority
        // leaves the UI thread ahead of rendering.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "PdfRender",
            Priority = ThreadPriority.BelowNormal
        };
        _thread.Start();
    }

    /// <summary>Gets the document this worker renders.</summary>
    public PdfDocument Document => _document;

    /// <summary>
    /// Queues work for the worker, kept sorted by <see cref="RenderJob.Priority"/>.
    /// </summary>
    /// <param name="job">The job to enqueue.</param>
    public void Enqueue(RenderJob job)
    {
        lock (_gate)
        {
            _queue.Add(job);
            // The list is re-sorted on every add rather than inserted into, so each Enqueue costs
            // a full sort of the queue.
            _queue.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }
        // Set after the lock is released. The worker re-reads the queue under _gate, so a signal
        // that arrives early is never lost.
        _signal.Set();
    }

    /// <summary>
    /// Cancels queued and running jobs matching <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">Selects the jobs to cancel.</param>
    public void Cancel(Func<RenderJob, bool> predicate)
    {
        lock (_gate)
        {
            foreach (var j in _queue)
            {
                // KeepAlive jobs survive every cancel pass.
                if (!j.KeepAlive && predicate(j)) j.Cancellation.Cancel();
            }
            // Only cancelled jobs are dropped, so KeepAlive jobs and unmatched jobs keep their
            // place and order.
            _queue.RemoveAll(j => j.IsCancelled);
            // The running job is cancelled under the same rules.
            var r = _running;
            // A running render stops only when the renderer observes the token. Text jobs never
            // receive the token, so they run to completion.
            if (r is not null && !r.KeepAlive && predicate(r)) r.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Gets (and caches) the searchable text for a page.
    /// </summary>
    /// <param name="pageIndex">Zero-based page number.</param>
    /// <returns>The page's extracted text.</returns>
    public PageText GetText(int pageIndex)
    {
        // The lock is released before extracting so lookups are not blocked by a slow page. Two
        // callers may extract the same page at once; the last write wins.
        lock (_textCache)
        {
            if (_textCache.TryGetValue(pageIndex, out var cached)) return cached;
        }
        // GetText is public and can run on any thread, so it builds its own context instead of
        // using the worker's shared _context.
        var extracted = Garrobex.Pdf.Text.TextExtractor.Extract(
            _document.Pages[pageIndex],
            new RenderContext(_document, new RenderOptions { TimeBudgetMs = 30000 }));
        lock (_textCache) _textCache[pageIndex] = extracted;
        return extracted;
    }

    /// <summary>
    /// Returns a page's text only if it has already been extracted and cached.
    /// </summary>
    /// <param name="pageIndex">Zero-based page number.</param>
    /// <param name="text">The cached text, or null when not yet extracted.</param>
    public bool TryGetCachedText(int pageIndex, out PageText? text)
    {
        // This never extracts. It returns false, with text null, for a page that has not been
        // extracted yet.
        lock (_textCache) return _textCache.TryGetValue(pageIndex, out text);
    }

    void Run()
    {
        while (!_disposed)
        {
            RenderJob? job = null;
            lock (_gate)
            {
                // Skips jobs whose token was cancelled directly after Cancel's RemoveAll ran, for
                // example through RenderJob.Cancellation.
                while (_queue.Count > 0)
                {
                    var candidate = _queue[0];
                    _queue.RemoveAt(0);
                    if (candidate.IsCancelled) continue;
                    job = candidate;
                    break;
                }
                // Set in the same lock as the dequeue, so Cancel never finds a job that has left
                // the queue but is not yet marked as running.
                _running = job;
            }
            if (job is null)
            {
                // The 250 ms timeout returns even without a signal, so the loop rechecks
                // _disposed.
                _signal.WaitOne(250);
                continue;
            }
            try
            {
                if (job.Kind == RenderKind.Text)
                {
                    var text = GetText(job.PageIndex);
                    job.Completed?.Invoke(null, text);
                    // continue inside try still runs the finally block, so _running is cleared for
                    // text jobs too.
                    continue;
                }
                var page = _document.Pages[job.PageIndex];
                // Pass the job's cancellation token and time budget through
                // so a long render is interruptible by Cancel().
                var options = new RenderOptions
                {
                    Cancellation = job.Cancellation.Token,
                    // Thumbnails get a shorter time budget.
                    TimeBudgetMs = job.Kind == RenderKind.Thumbnail ? 5000 : 30000,
                    DeviceRegion = job.Region
                };
                new RenderContext(_document, options);
                var bitmap = RenderWithSharedCaches(page, job, options);
                // The bitmap from a render cancelled part-way is dropped without invoking the
                // callback.
                if (!job.IsCancelled) job.Completed?.Invoke(bitmap, null);
            }
            catch (Exception ex)
            {
                // The logged page number is one-based, so PageIndex 0 appears as page 1.
                Log.Error($"Render page {job.PageIndex + 1} failed: {ex}");
                // A callback with both arguments null tells the caller the job failed.
                if (!job.IsCancelled) job.Completed?.Invoke(null, null);
            }
            finally { lock (_gate) _running = null; }
        }
    }

    Bitmap RenderWithSharedCaches(PdfPage page, RenderJob job, RenderOptions options)
    {
        // These are written into the shared context's options in place. Only the worker thread
        // calls this, one job at a time, so the values stay those of the current job for the whole
        // render.
        _context.Options.Cancellation = options.Cancellation;
        _context.Options.TimeBudgetMs = options.TimeBudgetMs;
        _context.Options.DeviceRegion = options.DeviceRegion;
        _context.Options.ExtraRotation = job.ExtraRotation;
        return PageRenderer.Render(page, job.Scale, _context);
    }

    /// <summary>
    /// Drops queued and cached work when cached pixels and text are stale.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            // Unlike Cancel, this ignores KeepAlive and stops every job.
            foreach (var j in _queue) j.Cancellation.Cancel();
            _queue.Clear();
            if (_running is { } active) active.Cancellation.Cancel();
        }
        lock (_textCache) _textCache.Clear();
        // Fonts are dropped too, so the next render reloads them from the document.
        _context.InvalidateFonts();
    }

    /// <summary>
    /// Stops the worker thread and cancels all queued work; idempotent.
    /// </summary>
    public void Dispose()
    {
        // This is set before taking the lock so the worker leaves its loop at the next check. The
        // thread is not joined, so a render may still be finishing after Dispose returns.
        _disposed = true;
        lock (_gate)
        {
            foreach (var j in _queue) j.Cancellation.Cancel();
            _queue.Clear();
            if (_running is { } active) active.Cancellation.Cancel();
        }
        _signal.Set();
    }
}
