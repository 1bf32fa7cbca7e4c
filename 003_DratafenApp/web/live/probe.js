// On the Xbox page: says when the page's state changes (whether its stream video is playing), as
// {type:"xbox.probe", msg:{type:"status", state, msg}}; the host turns it into xbox.state.
(() => {
  if (window.top !== window || !window.chrome || !chrome.webview || window.__dratafenProbe) return;
  window.__dratafenProbe = true;
  let last = "";
  function check() {
    const videos = [...document.querySelectorAll("video")];
    const playing = videos.find((v) => !v.paused && v.readyState >= 2 && v.videoWidth > 0);
    const state = playing ? "playing" : videos.length ? "waiting" : "ready";
    if (state === last) return;
    last = state;
    const msg = playing ? `${playing.videoWidth}×${playing.videoHeight}` : location.pathname;
    chrome.webview.postMessage({ type: "xbox.probe", msg: { type: "status", state, msg } });
  }
  setInterval(check, 1000);
  addEventListener("load", check);
})();
