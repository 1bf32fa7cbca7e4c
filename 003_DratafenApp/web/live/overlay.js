// Draws the engine's TV messages ({type:"tv", msg}) over the picture: sub.box, sub.show, sub.replace,
// sub.keep, sub.clear, box2.show, box2.keep, box2.clear and style.set. Areas are fractions of the
// picture; a line goes at its ttl_ms unless kept. Answers ping with pong, and says ready (protocol
// and the features it draws) in reply to a session's first message, since the host listens only
// from its first send: the first after load, after a clear of everything, or after 10 s of silence.
(() => {
  if (window.top !== window || !window.chrome || !chrome.webview || window.__dratafenOverlay) return;
  window.__dratafenOverlay = true;
  const PROTO = "1.8";
  const FEATURES = ["keep", "box2", "cover_opacity"];
  const style = { size_scale: 1, bg_opacity: 0.75, font: "Tahoma, Arial, sans-serif", text_color: "#ffffff", bg_color: "#000000", bold: true };
  const items = new Map();   // id -> {el, timer}
  let layer = null, lastHeard = 0;

  const send = (msg) => chrome.webview.postMessage({ type: "tv", msg });

  function ensureLayer() {
    if (layer && layer.isConnected) return layer;
    layer = document.createElement("div");
    layer.id = "dratafen-overlay";
    layer.style.cssText = "position:fixed;pointer-events:none;z-index:2147483646;overflow:hidden;";
    (document.body || document.documentElement).appendChild(layer);
    return layer;
  }

  // The layer follows the picture's box on screen.
  function place() {
    const l = ensureLayer();
    const pic = window.__dratafenPicture && window.__dratafenPicture();
    const r = pic ? pic.getBoundingClientRect() : { left: 0, top: 0, width: innerWidth, height: innerHeight };
    Object.assign(l.style, { left: r.left + "px", top: r.top + "px", width: r.width + "px", height: r.height + "px" });
    return r;
  }

  function rgba(hex, a) {
    const m = /^#?([0-9a-f]{6})$/i.exec(hex || "");
    const n = m ? parseInt(m[1], 16) : 0;
    return `rgba(${n >> 16 & 255},${n >> 8 & 255},${n & 255},${a})`;
  }

  function clear(id) {
    for (const [k, it] of items) {
      if (id !== undefined && id !== null && k !== id) continue;
      clearTimeout(it.timer);
      it.el.remove();
      items.delete(k);
    }
  }

  // A line is kept under its key (a second-box line under "box2:" + id); its gone message names the id it was shown under.
  function expire(id, ttl, gone, shown = id) {
    const it = items.get(id);
    if (!it) return;
    clearTimeout(it.timer);
    it.timer = setTimeout(() => { clear(id); send({ type: gone, id: shown }); }, Math.max(200, ttl || 2600));
  }

  function draw(id, m, box2) {
    const r = place();
    let it = items.get(id);
    if (!it) {
      it = { el: document.createElement("div"), timer: 0 };
      items.set(id, it);
      ensureLayer().appendChild(it.el);
    }
    const a = m.area || { x: 0.1, y: 0.78, w: 0.8, h: 0.2 };
    const rowH = (m.row_h || a.h / Math.max(1, m.lines || 1)) * r.height;
    const scale = (box2 ? m.size_scale || 1 : 1) * (style.size_scale || 1);
    const opacity = box2 ? (m.opacity || 1) * style.bg_opacity : style.bg_opacity;
    Object.assign(it.el.style, {
      position: "absolute", left: a.x * 100 + "%", top: a.y * 100 + "%", width: a.w * 100 + "%",
      minHeight: a.h * 100 + "%", boxSizing: "border-box", display: "flex", alignItems: "center",
      justifyContent: "center", textAlign: "center", direction: "rtl", padding: "0.1em 0.4em",
      background: rgba(style.bg_color, opacity), color: style.text_color, fontFamily: style.font,
      fontWeight: style.bold ? "bold" : "normal", fontSize: Math.max(12, rowH * 0.8 * scale) + "px",
      lineHeight: "1.25", opacity: m.provisional ? "0.85" : "1", whiteSpace: "pre-wrap",
    });
    if (m.text !== undefined) it.el.textContent = m.text;
    expire(id, m.ttl_ms, box2 ? "box2.gone" : "sub.gone", m.id);
  }

  function tv(m) {
    const now = Date.now();
    if (now - lastHeard > 10000) send({ type: "ready", proto: PROTO, features: FEATURES, app_version: "pc-overlay" });
    lastHeard = now;
    switch (m.type) {
      case "ping": send({ type: "pong", t: m.t }); break;
      case "sub.box": draw(m.id, { ...m, text: "" }, false); break;
      case "sub.show": draw(m.id, m, false); break;
      case "sub.replace": { const it = items.get(m.id); if (it) it.el.textContent = m.text; break; }
      case "sub.keep": expire(m.id, m.ttl_ms, "sub.gone"); break;
      // A clear of everything ends a session (or resets it): the next message gets ready again.
      case "sub.clear": clear(m.id); if (m.id === undefined) lastHeard = 0; break;
      case "box2.show": draw("box2:" + m.id, m, true); break;
      case "box2.keep": expire("box2:" + m.id, m.ttl_ms, "box2.gone", m.id); break;
      case "box2.clear":
        if (m.id === undefined) { for (const k of [...items.keys()]) if (k.startsWith("box2:")) clear(k); }
        else clear("box2:" + m.id);
        break;
      case "style.set":
        for (const k of ["size_scale", "bg_opacity", "font", "text_color", "bg_color", "bold"]) if (m[k] !== undefined) style[k] = m[k];
        if (m.cover_opacity !== undefined) style.bg_opacity = m.cover_opacity;
        break;
      default: send({ type: "error", code: "unsupported_type", message: String(m.type) });
    }
  }

  chrome.webview.addEventListener("message", (e) => {
    const d = e.data;
    if (d && d.type === "tv" && d.msg) tv(d.msg);
  });
  addEventListener("resize", () => { if (items.size) place(); });
})();
