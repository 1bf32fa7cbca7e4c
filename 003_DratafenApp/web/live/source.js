// Frames for the host: on {type:"grab", id, box, scale} the part `box` (fractions) of the picture
// is drawn, scaled by `scale`, as RGBA at offset 0 of the shared "frames" buffer, and answered with
// {type:"grabbed", id, w, h, t}, or {type:"grabbed", id, none:true} when there is no picture.
// The picture: an element marked data-picture that is shown (the capture video or the PlayStation
// canvas of the main page), else the largest playing video (the Xbox page's stream). Top frame only.
(() => {
  if (window.top !== window || !window.chrome || !chrome.webview || window.__dratafenSource) return;
  window.__dratafenSource = true;
  let frames = null;
  const canvas = document.createElement("canvas");
  const ctx = canvas.getContext("2d", { willReadFrequently: true });

  chrome.webview.addEventListener("sharedbufferreceived", (e) => {
    if (e.additionalData && e.additionalData.type === "frames") frames = new Uint8Array(e.getBuffer());
  });

  const size = (el) => el instanceof HTMLVideoElement
    ? [el.videoWidth, el.videoHeight] : [el.width || 0, el.height || 0];
  const shown = (el) => el.offsetParent !== null || el.getClientRects().length > 0;

  function picture() {
    for (const el of document.querySelectorAll("[data-picture]")) {
      const [w, h] = size(el);
      if (!el.hidden && shown(el) && w > 0 && h > 0 && (!(el instanceof HTMLVideoElement) || el.readyState >= 2)) return el;
    }
    let best = null, area = 0;
    for (const v of document.querySelectorAll("video")) {
      if (v.readyState < 2 || v.videoWidth === 0) continue;
      const a = v.videoWidth * v.videoHeight;
      if (a > area) { best = v; area = a; }
    }
    return best;
  }
  window.__dratafenPicture = picture;

  chrome.webview.addEventListener("message", (e) => {
    const m = e.data;
    if (!m || m.type !== "grab") return;
    const none = () => chrome.webview.postMessage({ type: "grabbed", id: m.id, none: true });
    const pic = picture();
    if (!pic || !frames) return none();
    const [pw, ph] = size(pic);
    const b = m.box || { x: 0, y: 0, w: 1, h: 1 };
    const scale = m.scale > 0 ? m.scale : 1;
    const sx = Math.round(b.x * pw), sy = Math.round(b.y * ph);
    const sw = Math.max(1, Math.round(b.w * pw)), sh = Math.max(1, Math.round(b.h * ph));
    const w = Math.max(1, Math.round(sw * scale)), h = Math.max(1, Math.round(sh * scale));
    if (w * h * 4 > frames.length) return none();
    try {
      if (canvas.width !== w || canvas.height !== h) { canvas.width = w; canvas.height = h; }
      ctx.drawImage(pic, sx, sy, sw, sh, 0, 0, w, h);
      frames.set(ctx.getImageData(0, 0, w, h).data, 0);
      chrome.webview.postMessage({ type: "grabbed", id: m.id, w, h, t: Date.now() });
    } catch (err) {
      chrome.webview.postMessage({ type: "source.log", text: "grab: " + err.message });
      none();
    }
  });
})();
