/*
 * Decides whether a screen's data needs reloading. A load stays fresh for a time-to-live after
 * MarkLoaded, and EnsureLoadedAsync runs the given loader only when the data is stale, with one
 * loader running at a time.
 */
namespace pos_app.Shared.Caching
{
    public sealed class NavigationGuard
    {
        private readonly TimeSpan _ttl;
        private readonly object _lock = new object();

        private DateTime _lastLoadedAt = DateTime.MinValue;
        private bool _hasLoaded;

        // Semaphore بدل lock لأن التحميل asynchronous
        private readonly SemaphoreSlim _loadSemaphore = new(1, 1);

        public NavigationGuard(TimeSpan? ttl = null)
        {
            // Without a ttl the window is 30 seconds.
            _ttl = ttl ?? TimeSpan.FromSeconds(30);
        }

        public bool HasLoaded
        {
            get { lock (_lock) return _hasLoaded; }
        }

        public bool IsFresh
        {
            get
            {
                lock (_lock)
                {
                    // With a 30-second ttl, a load 29 seconds ago is fresh and one 30 seconds ago
                    // is not. A MinValue timestamp is never fresh.
                    return _hasLoaded && (DateTime.UtcNow - _lastLoadedAt) < _ttl;
                }
            }
        }

        /// <summary>
        /// ينفذ loader فقط إذا كانت البيانات منتهية الصلاحية.
        /// آمن ضد التنفيذ المتزامن.
        /// </summary>
        public async Task<bool> EnsureLoadedAsync(Func<Task> loader)
        {
            if (loader == null) throw new ArgumentNullException(nameof(loader));

            if (IsFresh) return false;

            await _loadSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // double-check بعد الحصول على القفل
                if (IsFresh) return false;

                // If the loader throws, MarkLoaded is skipped and the finally block still releases
                // the semaphore, so the next call tries again.
                await loader().ConfigureAwait(false);
                MarkLoaded();
                return true;
            }
            finally
            {
                _loadSemaphore.Release();
            }
        }

        public void MarkLoaded()
        {
            lock (_lock)
            {
                _lastLoadedAt = DateTime.UtcNow;
                _hasLoaded = true;
            }
        }

        public void Invalidate()
        {
            lock (_lock)
            {
                // HasLoaded stays true while IsFresh becomes false, so the next EnsureLoadedAsync
                // reloads.
                _lastLoadedAt = DateTime.MinValue;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _lastLoadedAt = DateTime.MinValue;
                _hasLoaded = false;
            }
        }
    }
}
