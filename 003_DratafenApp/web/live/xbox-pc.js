// The Xbox view covers the main page, so the way back is on it: a small button that posts
// {type:"xbox.back"} (the host stops play and hides the view).
(() => {
  if (window.top !== window || !window.chrome || !chrome.webview || window.__dratafenBack) return;
  window.__dratafenBack = true;
  function add() {
    if (document.getElementById("dratafen-back")) return;
    const b = document.createElement("button");
    b.id = "dratafen-back";
    b.textContent = "→ رجوع إلى DRATAFEN";
    b.style.cssText = "position:fixed;top:8px;right:8px;z-index:2147483647;padding:6px 12px;border:0;border-radius:6px;" +
      "background:rgba(0,0,0,.7);color:#fff;font:bold 14px Tahoma,Arial,sans-serif;cursor:pointer;direction:rtl;";
    b.addEventListener("click", () => chrome.webview.postMessage({ type: "xbox.back" }));
    document.body.appendChild(b);
  }
  if (document.body) add(); else addEventListener("DOMContentLoaded", add);
})();
