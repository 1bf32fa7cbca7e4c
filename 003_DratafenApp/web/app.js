// The main page: one screen per group of the host's calls (Bridge.On), over chrome.webview.
// A call is {id, name, args}, answered {id, ok, result} or {id, ok:false, error:{code, message}};
// events come as {event, data}; other host messages carry `type`.
"use strict";
const $ = (id) => document.getElementById(id);
const pending = new Map();
const listeners = {};
let nextId = 1;

function call(name, args = {}) {
  return new Promise((resolve, reject) => {
    const id = nextId++;
    pending.set(id, { resolve, reject });
    chrome.webview.postMessage({ id, name, args });
  });
}
const on = (event, f) => (listeners[event] ||= []).push(f);
const num = (id) => parseFloat($(id).value);

function notice(text) {
  $("notice").textContent = text;
  $("notice").classList.toggle("on", !!text);
}
const fail = (e) => notice(e && e.message ? e.message : String(e));

chrome.webview.addEventListener("message", (e) => {
  const m = e.data;
  if (!m || typeof m !== "object") return;
  if ("ok" in m && pending.has(m.id)) {
    const p = pending.get(m.id);
    pending.delete(m.id);
    if (m.ok) p.resolve(m.result);
    else p.reject(Object.assign(new Error(m.error?.message || m.error?.code), { code: m.error?.code }));
  } else if (m.event) {
    for (const f of listeners[m.event] || []) f(m.data);
  } else if (typeof m.type === "string" && m.type.startsWith("ps.")) {
    ps.message(m);
  }
});

// Page errors and outside links go to the host.
addEventListener("error", (e) => call("log.line", { text: "page error: " + e.message }).catch(() => {}));
addEventListener("unhandledrejection", (e) => call("log.line", { text: "page promise: " + (e.reason?.message || e.reason) }).catch(() => {}));
document.addEventListener("click", (e) => {
  const a = e.target.closest && e.target.closest("a[href]");
  if (!a || new URL(a.href).host === location.host) return;
  e.preventDefault();
  call("open.url", { url: a.href }).catch(fail);
});

// ---- tabs --------------------------------------------------------------------------------
for (const b of document.querySelectorAll("nav button")) {
  b.addEventListener("click", () => {
    for (const o of document.querySelectorAll("nav button")) o.classList.toggle("quiet", o !== b);
    for (const s of document.querySelectorAll("section")) s.classList.toggle("on", s.id === "tab-" + b.dataset.tab);
  });
}

// ---- account -----------------------------------------------------------------------------
async function account() {
  const st = await call("auth.state");
  $("account-state").textContent = st.signedIn ? "مسجّل الدخول" : "غير مسجّل";
  const d = await call("device.info");
  $("device-info").textContent = `الإصدار ${d.appVersion} · ${d.os} · الجهاز ${d.deviceId} · قارئ النص: ${d.ocr || "لا يوجد"}`;
}
$("auth-google").onclick = () => call("auth.google").then(account, fail);
$("auth-sign-out").onclick = () => call("auth.signOut").then(account, fail);
on("session.expired", (d) => notice(d && d.elsewhere ? "انفتح حسابك على جهاز ثاني، فوقفنا هنا." : "انتهت الجلسة، سجّل الدخول من جديد."));
on("minutes.out", () => notice("خلصت دقائق الترجمة."));

// ---- settings ----------------------------------------------------------------------------
const prefBox = (id, key) => {
  call("prefs.get", { key }).then((v) => { if (v !== null && v !== undefined) $(id).checked = v; });
  $(id).onchange = () => call("prefs.set", { key, value: $(id).checked }).catch(fail);
};
prefBox("diag-upload", "diag_upload");
prefBox("ps-low", "ps_low");
call("prefs.get", { key: "game_id" }).then((v) => { if (v) { $("pref-game-id").value = v; $("game-id").value = v; } });
$("pref-game-id").onchange = () => call("prefs.set", { key: "game_id", value: $("pref-game-id").value }).catch(fail);
for (const [id, key] of [["ps-res", "ps_res"], ["ps-fps", "ps_fps"]]) {
  call("prefs.get", { key }).then((v) => { if (v) $(id).value = String(v); });
  $(id).onchange = () => call("prefs.set", { key, value: parseInt($(id).value, 10) }).catch(fail);
}
$("log-send").onclick = () => call("log.send", { screen: "settings", kind: "button", gameId: $("game-id").value })
  .then((r) => notice(r.status === 200 ? "" : "ما انرسل السجل (" + r.status + ")"), fail);
$("fullscreen").onclick = () => call("window.fullscreen", {});
$("update-run").onclick = () => {
  const args = { url: $("update-url").value.trim() };
  if ($("update-sha").value.trim()) args.sha256 = $("update-sha").value.trim();
  call("app.update", args).catch(fail);
};
on("update.progress", (p) => {
  $("update-progress").textContent = p.installing ? "يثبّت…" : p.pct >= 0 ? p.pct + "%" : Math.round(p.done / 1e6) + " MB";
});

// ---- play --------------------------------------------------------------------------------
function zoneFields(holder, prefix, d) {
  for (const k of ["x", "y", "w", "h"]) {
    const l = document.createElement("label");
    l.innerHTML = `${k} <input id="${prefix}-${k}" type="number" step="0.01" min="0" max="1" value="${d[k]}">`;
    $(holder).appendChild(l);
  }
}
zoneFields("zone", "zone", { x: 0.1, y: 0.78, w: 0.8, h: 0.2 });
zoneFields("zone2", "zone2", { x: 0.6, y: 0.05, w: 0.35, h: 0.3 });
const zone = (p) => ({ x: num(p + "-x"), y: num(p + "-y"), w: num(p + "-w"), h: num(p + "-h") });
const source = () => document.querySelector("input[name=source]:checked").value;

function playArgs() {
  return {
    source: source(), gameId: $("game-id").value || "generic", zone: zone("zone"),
    style: { size_scale: num("size-scale"), bg_opacity: num("bg-opacity"), font: $("font").value, text_color: $("text-color").value },
    filter: { on: $("filter-on").checked },
    secondBox: { on: $("box2-on").checked, zone: zone("zone2"), size_scale: num("box2-size"), opacity: num("box2-opacity") },
  };
}
let running = false;
$("play-start").onclick = () => call("play.start", playArgs()).catch(fail);
$("play-stop").onclick = () => call("play.stop").catch(fail);
$("play-report").onclick = () => call("play.report", { note: prompt("وش الغلط؟") || null })
  .then((r) => notice(r.ok ? "" : "ما فيه جملة ظاهرة الحين"), fail);
for (const el of document.querySelectorAll("#tab-play fieldset input")) {
  el.addEventListener("change", () => {
    if (!running || el.name === "source") return;
    const a = playArgs();
    delete a.source; delete a.gameId;
    call("play.update", a).catch(fail);
  });
}
on("play.state", (s) => {
  running = !!s.running;
  $("play-state").textContent = s.running ? (s.last ? "يترجم" : "شغّال") : "متوقف";
  if (s.last) $("play-line").textContent = `${s.last.src} ← ${s.last.ar ?? "…"}`;
});
on("play.line", (l) => { $("play-line").textContent = `${l.src ?? ""} ← ${l.ar ?? ""} (${l.ms} ms · ${l.via})`; });

async function ocr() {
  const s = await call("ocr.state");
  $("ocr-state").textContent = s.ready ? s.language : "غير مثبّت";
  $("ocr-install").hidden = s.ready;
}
$("ocr-install").onclick = () => call("ocr.install").then(ocr, fail);
const quick = () => call("quick.state").then((s) => { $("quick-state").textContent = s.state; }).catch(() => {});
setInterval(quick, 5000);

// The capture device, shown on this page, is the picture the engine reads.
async function devices() {
  const list = (await navigator.mediaDevices.enumerateDevices()).filter((d) => d.kind === "videoinput");
  $("device").innerHTML = "";
  for (const d of list) $("device").add(new Option(d.label || d.deviceId.slice(0, 8), d.deviceId));
}
$("capture-open").onclick = async () => {
  try {
    const id = $("device").value;
    const stream = await navigator.mediaDevices.getUserMedia({
      audio: false, video: { deviceId: id ? { exact: id } : undefined, width: { ideal: 1920 }, height: { ideal: 1080 } },
    });
    $("capture").srcObject = stream;
    devices();
  } catch (e) { fail(e); }
};
if (navigator.mediaDevices) devices().catch(() => {});

// ---- xbox --------------------------------------------------------------------------------
$("xbox-show").onclick = () => call("xbox.show", { visible: true });
$("xbox-reload").onclick = () => call("xbox.reload");
$("xbox-back").onclick = () => call("xbox.back");
on("xbox.state", (s) => { $("xbox-state").textContent = s.page + (s.msg ? " · " + s.msg : ""); });

// ---- playstation -------------------------------------------------------------------------
const ps = {
  buf: null, audioAt: 0, decoder: null, needKey: true, decoded: 0, audio: null, ctx: null, playAt: 0,

  message(m) {
    switch (m.type) {
      case "ps.config": this.configure(m.codec); break;
      case "ps.chunk": this.chunk(m); break;
      case "ps.audio.config": this.audioConfig(m); break;
      case "ps.audio": this.audioChunk(m); break;
      case "ps.ping": chrome.webview.postMessage({ type: "ps.pong", pid: m.pid }); break;
      case "ps.end": this.end(); break;
    }
  },

  configure(codec) {
    if (this.decoder && this.decoder.state !== "closed") this.decoder.close();
    const canvas = $("ps-screen"), g = canvas.getContext("2d");
    this.decoder = new VideoDecoder({
      output: (frame) => {
        if (canvas.width !== frame.displayWidth) { canvas.width = frame.displayWidth; canvas.height = frame.displayHeight; }
        g.drawImage(frame, 0, 0, canvas.width, canvas.height);
        frame.close();
        this.decoded++;
      },
      error: (e) => { this.needKey = true; call("ps.decoderError", { msg: e.message }).catch(() => {}); },
    });
    // Annex B: no description, the parameter sets ride in the stream.
    this.decoder.configure({ codec, optimizeForLatency: true });
    this.needKey = true;
    canvas.hidden = false;
    $("capture").hidden = true;
  },

  chunk(m) {
    if (!this.buf || !this.decoder || this.decoder.state !== "configured") return;
    if (this.needKey && !m.key) return;
    this.needKey = false;
    // Copied out at once: the ring is overwritten by later units.
    const data = this.buf.slice(m.off, m.off + m.len);
    try { this.decoder.decode(new EncodedVideoChunk({ type: m.key ? "key" : "delta", timestamp: m.ts, data })); }
    catch (e) { this.needKey = true; call("ps.decoderError", { msg: e.message }).catch(() => {}); }
  },

  audioConfig(m) {
    this.ctx ||= new AudioContext({ latencyHint: "interactive", sampleRate: m.rate });
    if (this.audio && this.audio.state !== "closed") this.audio.close();
    this.audio = new AudioDecoder({
      output: (data) => {
        const b = this.ctx.createBuffer(data.numberOfChannels, data.numberOfFrames, data.sampleRate);
        for (let c = 0; c < data.numberOfChannels; c++) {
          const plane = new Float32Array(data.numberOfFrames);
          data.copyTo(plane, { planeIndex: c, format: "f32-planar" });
          b.copyToChannel(plane, c);
        }
        data.close();
        const src = this.ctx.createBufferSource();
        src.buffer = b;
        src.connect(this.ctx.destination);
        this.playAt = Math.max(this.playAt, this.ctx.currentTime + 0.02);
        src.start(this.playAt);
        this.playAt += b.duration;
      },
      error: (e) => call("log.line", { text: "ps audio: " + e.message }).catch(() => {}),
    });
    this.audio.configure({ codec: "opus", sampleRate: m.rate, numberOfChannels: m.channels });
  },

  audioChunk(m) {
    if (!this.buf || !this.audio || this.audio.state !== "configured") return;
    const data = this.buf.slice(m.off, m.off + m.len);
    this.audio.decode(new EncodedAudioChunk({ type: "key", timestamp: m.ts, data }));
  },

  end() {
    for (const d of [this.decoder, this.audio]) if (d && d.state !== "closed") d.close();
    this.decoder = this.audio = null;
    $("ps-screen").hidden = true;
    $("capture").hidden = false;
  },
};
chrome.webview.addEventListener("sharedbufferreceived", (e) => {
  if (e.additionalData && e.additionalData.type === "ps.buffer") {
    ps.buf = new Uint8Array(e.getBuffer());
    ps.audioAt = e.additionalData.audioAt;
  }
});
setInterval(() => { if (ps.decoder) chrome.webview.postMessage({ type: "ps.decoded", count: ps.decoded }); }, 1000);

function psShow(st) {
  const c = st.console;
  const lines = [
    st.available ? "" : "البث غير متاح: " + (st.why || ""),
    st.signedIn ? "حساب سوني: مسجّل" : "حساب سوني: غير مسجّل",
    c ? `الجهاز: ${c.name} (${c.ps5 ? "PS5" : "PS4"}) على ${c.ip || "؟"}` : "ما فيه جهاز مربوط",
  ];
  if (st.stream) lines.push(st.stream.line || st.stream.kind);
  $("ps-status").textContent = lines.filter(Boolean).join(" · ");
  $("ps-login").hidden = !(st.stream && st.stream.kind === "needsLoginPin");
}
const psState = () => call("ps.state").then(psShow, fail);
on("ps.state", (s) => {
  $("ps-login").hidden = s.kind !== "needsLoginPin";
  $("ps-status").textContent = [s.line, s.pinIncorrect && "رمز الدخول غلط، جرب مرة ثانية",
    s.refusal === "account" && "البلايستيشن رفض هذا الحساب: اضغط «انسَ الجهاز» واربطه من جديد", s.problem].filter(Boolean).join(" · ");
});
on("ps.lost", (l) => notice(l.why === "refused" ? "البلايستيشن رفض الاتصال، اربطه من جديد." : "ما لقينا البلايستيشن، اربطه من جديد."));
$("ps-sign-in").onclick = () => call("ps.signIn").then(psState, fail);
$("ps-sign-out").onclick = () => call("ps.signOut").then(psState, fail);
$("ps-forget").onclick = () => call("ps.forgetConsole").then(psState, fail);
$("ps-wake").onclick = () => call("ps.wake").catch(fail);
$("ps-use-address").onclick = () => call("ps.useAddress", { ip: $("ps-ip").value.trim() }).then(psState, fail);
$("ps-find").onclick = async () => {
  $("ps-found").innerHTML = "<li>يبحث…</li>";
  try {
    const r = await call("ps.find", $("ps-ip").value.trim() ? { ip: $("ps-ip").value.trim() } : {});
    $("ps-found").innerHTML = "";
    for (const c of r.consoles) {
      const li = document.createElement("li");
      li.textContent = `${c.name || "PlayStation"} · ${c.ip} · ${c.state === "on" ? "شغّال" : "نايم"} `;
      const pair = document.createElement("button");
      pair.textContent = "اربط";
      pair.className = "quiet";
      pair.onclick = () => call("ps.pair", { ip: c.ip, ps5: c.ps5, pin: $("ps-pin").value.trim() }).then(psState, fail);
      li.appendChild(pair);
      $("ps-found").appendChild(li);
    }
    if (!r.consoles.length) $("ps-found").innerHTML = "<li>ما لقينا جهاز</li>";
  } catch (e) { fail(e); }
};
$("ps-connect").onclick = () => call("ps.connect", { res: parseInt($("ps-res").value, 10), fps: parseInt($("ps-fps").value, 10) }).catch(fail);
$("ps-disconnect").onclick = () => call("ps.disconnect").catch(fail);
$("ps-login-send").onclick = () => call("ps.loginPin", { pin: $("ps-login-pin").value.trim() }).catch(fail);

// ---- start -------------------------------------------------------------------------------
account().catch(fail);
ocr().catch(fail);
quick();
psState();
