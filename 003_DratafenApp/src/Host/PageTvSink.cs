using System;

namespace Dratafen.App.Host
{

    /// <summary>
    /// The engine's ITvSink over the current page's SendTv(json), fire and forget. Received relays
    /// the page's TvReceived; the hook follows the page when it changes. With no page, sends go unheard.
    /// </summary>
    public sealed class PageTvSink : Dratafen.Engine.ITvSink
    {
        private readonly Func<PageLink?> _page;
        private PageLink? _hooked;

        public event Action<string>? Received;

        public PageTvSink(Func<PageLink?> page) { _page = page; }

        public void Send(string json)
        {
            var page = _page();
            if (page is null) return;
            // Hooking happens only on a send, so replies from a page arrive only after something
            // has been sent to it.
            if (!ReferenceEquals(page, _hooked))
            {
                // Unhooking the old page first keeps a replaced page from delivering replies
                // twice.
                if (_hooked is not null) _hooked.TvReceived -= OnReceived;
                page.TvReceived += OnReceived;
                _hooked = page;
            }
            page.SendTv(json);
        }

        private void OnReceived(string json) => Received?.Invoke(json);

        /// <summary>Unhooks from the page, so its messages no longer arrive.</summary>
        public void Detach()
        {
            if (_hooked is not null) _hooked.TvReceived -= OnReceived;
            _hooked = null;
        }
    }
}
