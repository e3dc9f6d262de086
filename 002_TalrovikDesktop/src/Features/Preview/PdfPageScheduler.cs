/*
 * Renders PDF pages one at a time through the supplied delegate. GoTo sets the current page and
 * calls Pump, which picks the first missing page (the current page first, then its neighbours) and
 * starts RenderAsync. Each result is handed to post, which stores it, reports the current page and
 * pumps again, so rendering continues until the window around the current page is cached. Reset
 * increments a generation counter so that completions from earlier runs are ignored.
 */
using Talrovik.Desktop.Features.Ebook;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// PDF 页位图渲染调度（纯逻辑，无 UI/平台依赖）：按当前页优先、前后各预渲染 2 页、
/// 缓存保留 5 页；渲染串行（同一时刻只发一个页面任务）；翻页时当前页优先插队。
/// 设计与平台细节保持分离，便于无界面环境做状态机测试。
/// </summary>
internal sealed class PdfPageScheduler
{
    internal const int DefaultCacheCapacity = 5;

    private Func<int, Task<EbookPageImage>> _render;
    private Action<int> _onPageReady;   // 当前页渲染结束且未失效时才回调；预渲染页只进缓存
    private Action<Action> _post;

    private readonly Dictionary<int, EbookPageImage> _cache;
    private readonly int _capacity;
    private readonly int _prerenderRadius;
    private int _generation;
    private int _pageCount;
    private bool _rendering;

    /// <param name="render">按页码渲染位图。</param>
    /// <param name="onPageReady">当前页就绪时回调（UI 线程）。</param>
    /// <param name="post">把回调派发到 UI 线程（测试里可同步执行）。</param>
    public PdfPageScheduler(
        Func<int, Task<EbookPageImage>> render,
        Action<int> onPageReady,
        Action<Action> post,
        int cacheCapacity = DefaultCacheCapacity)
    {
        _render = render;
        _onPageReady = onPageReady;
        _post = post;
        _cache = new Dictionary<int, EbookPageImage>();
        _capacity = Math.Max(1, cacheCapacity);
        // The window is symmetric. A capacity of 5 gives 2 pages on each side, 4 gives 1, and 1
        // gives 0, so only the current page is rendered.
        _prerenderRadius = (Math.Max(1, cacheCapacity) - 1) / 2;
    }

    public int Current { get; private set; }

    /// <summary>取已渲染并缓存的页面位图。</summary>
    public bool TryGetRendered(int page, out EbookPageImage image) => _cache.TryGetValue(page, out image) && image is not null;

    /// <summary>跳转到页（越界会被钳制），必要时重排渲染队列（当前页插队）。</summary>
    public void GoTo(int page, int pageCount)
    {
        _pageCount = Math.Max(0, pageCount);
        Current = _pageCount == 0 ? 0 : Math.Clamp(page, 0, _pageCount - 1);
        Pump();
    }

    /// <summary>清空缓存并使飞行中的任务失效（换书 / 清章）。</summary>
    public void Reset()
    {
        _generation++;
        _cache.Clear();
        Current = 0;
        _pageCount = 0;
        // Clearing the flag lets the next GoTo start rendering at once even while an older task is
        // still running; that task's result is later dropped by the generation check.
        _rendering = false;
    }

    private void Pump()
    {
        if (_rendering || _pageCount == 0) return;
        var target = NextPageToRender();
        // The result is also null when the neighbouring pages fall outside 0.._pageCount-1.
        if (target is not int page) return;   // 全部已缓存

        _rendering = true;
        var gen = _generation;
        _ = RenderAsync(page, gen);
    }

    private async Task RenderAsync(int page, int generation)
    {
        EbookPageImage? image = null;
        try
        {
            image = await _render(page).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 渲染失败（损坏/软锁定页）：该页停留不可用，继续调度其余页
        }
        // The completion runs through post, so the cache and flags are updated on the dispatch
        // thread.
        _post(() =>
        {
            if (generation != _generation) return;   // 已失效（Reset 之后）
            _rendering = false;
            Store(page, image);
            if (page == Current) _onPageReady(page);
            Pump();
        });
    }

    /// <summary>当前页优先；其后按 d=1..radius 依次前后交错，返回首个未缓存页，全有则 null。</summary>
    private int? NextPageToRender()
    {
        int? Missing(int page) =>
            page >= 0 && page < _pageCount && !_cache.ContainsKey(page) ? page : null;

        if (!_cache.ContainsKey(Current)) return Current;
        for (int d = 1; d <= _prerenderRadius; d++)
        {
            var next = Missing(Current + d);
            if (next is int a) return a;
            var prev = Missing(Current - d);
            if (prev is int b) return b;
        }
        return null;
    }

    /// <summary>写入缓存，超出容量时淘汰距当前页最远的页（绝不淘汰当前页）。</summary>
    private void Store(int page, EbookPageImage? image)
    {
        // A failed render stores null, which counts as cached and is not retried until it is
        // evicted or Reset runs. TryGetRendered reports false for it.
        _cache[page] = image!;
        while (_cache.Count > _capacity)
        {
            // Example: Current=10 with cached pages {8,9,10,11,12,13} and capacity 5, so page 13
            // (distance 3) is evicted.
            var victim = _cache.Keys.OrderByDescending(k => Math.Abs(k - Current)).First();
            if (victim == Current) break;
            _cache.Remove(victim);
        }
    }
}
