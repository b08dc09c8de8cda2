// Phone counter page: pairs this phone with a stocktake (typed code or scanned join link),
// then reads barcodes (camera through zxing-wasm, or typed), looks each one up and saves counts.
// Counts that cannot be saved yet wait in localStorage and are sent again.
'use strict';
var TOKEN_KEY = 'lanviro_token', QUEUE_KEY = 'lanviro_queue';
var $ = function (id) { return document.getElementById(id); };
var state = { me: null, join: null, product: null, scanning: false, stream: null, busy: false };

function token() { return localStorage.getItem(TOKEN_KEY) || ''; }

// Every call sends the device token in the header too, for browsers that drop the cookie.
function api(method, path, body) {
  var opts = { method: method, credentials: 'same-origin', headers: { 'X-LANVIRO-Device': token() } };
  if (body !== undefined) { opts.headers['Content-Type'] = 'application/json'; opts.body = JSON.stringify(body); }
  return fetch(path, opts).then(function (r) {
    return r.json().catch(function () { return {}; }).then(function (j) { j._status = r.status; return j; });
  });
}

function say(id, text, kind) { var e = $(id); e.textContent = text || ''; e.className = 'msg' + (kind ? ' ' + kind : ''); }
function show(id) { ['pair', 'scan', 'counted'].forEach(function (s) { $(s).hidden = s !== id; }); }
function newUuid() {
  if (window.crypto && crypto.randomUUID) return crypto.randomUUID();
  return Date.now().toString(16) + '-' + Math.random().toString(16).slice(2);
}
function fmt(n) { return (n === null || n === undefined) ? '' : (+n).toLocaleString('en-US', { maximumFractionDigits: 3 }); }

function setMe(me) {
  state.me = me;
  $('audit').textContent = me.audit && me.audit.name ? me.audit.name : 'الجرد';
  $('me').textContent = me.name || '';
  if (me.supervisor) { location.href = '/dash'; return; }
  show('scan');
  flushQueue();
}

// ── pairing ───────────────────────────────────────────────
function start() {
  var m = location.pathname.match(/^\/(j|s)\/([^\/?#]+)/);
  if (m) state.join = { slug: decodeURIComponent(m[2]), supervisor: m[1] === 's' };
  api('GET', '/api/me').then(function (me) {
    if (me.ok && (!state.join || (me.audit && String(me.audit.id) === state.join.slug.split('-')[0]))) {
      reportName(me.nameOrigin);
      return setMe(me);
    }
    openPair();
  }).catch(function () { openPair(); say('pairMsg', 'لا اتصال بالكمبيوتر — تأكّد من الواي فاي', 'err'); });
}

function openPair() {
  show('pair');
  $('name').value = localStorage.getItem('lanviro_name') || '';
  if (!state.join) { $('codeRow').hidden = false; return; }
  $('codeRow').hidden = true;
  api('GET', '/api/join/' + encodeURIComponent(state.join.slug) + (state.join.supervisor ? '?role=s' : ''))
    .then(function (j) {
      if (!j.ok) { say('pairMsg', j.message || 'رابطٌ غير صالح', 'err'); $('codeRow').hidden = false; state.join = null; return; }
      $('audit').textContent = j.audit.name;
      reportName(j.nameOrigin);
    });
}

function pair(force) {
  var name = $('name').value.trim();
  if (!name) { say('pairMsg', 'اكتب اسمك أوّلاً', 'err'); return; }
  localStorage.setItem('lanviro_name', name);
  var body = { name: name, model: '', force: !!force, supervisor: false, code: '', key: '', auditId: 0 };
  if (state.join) {
    var dash = state.join.slug.indexOf('-');
    body.auditId = parseInt(state.join.slug.slice(0, dash), 10);
    body.key = state.join.slug.slice(dash + 1);
    body.supervisor = state.join.supervisor;
  } else {
    body.code = $('code').value.trim();
  }
  $('pairBtn').disabled = true;
  api('POST', '/api/pair', body).then(function (r) {
    $('pairBtn').disabled = false;
    if (r.ok) {
      localStorage.setItem(TOKEN_KEY, r.token);
      if (r.start === '/dash') { location.href = '/dash'; return; }
      history.replaceState(null, '', '/');
      state.join = null;
      return setMe(r);
    }
    if (r._status === 409 && confirm((r.message || '') + '\n\nالمتابعة بهذا الاسم؟')) return pair(true);
    say('pairMsg', r.message || 'تعذّر الانضمام', 'err');
  }).catch(function () { $('pairBtn').disabled = false; say('pairMsg', 'لا اتصال بالكمبيوتر', 'err'); });
}

// Tells the computer whether the public name opened from this phone, so it can prefer it in codes.
function reportName(origin) {
  if (!origin || location.origin === origin || !state.join) return;
  var dash = state.join.slug.indexOf('-');
  var body = { auditId: parseInt(state.join.slug.slice(0, dash), 10), key: state.join.slug.slice(dash + 1), via: location.hostname };
  fetch(origin + '/api/net/probe', { mode: 'cors' }).then(function (r) { return r.ok; }, function () { return false; })
    .then(function (ok) { body.nameOk = ok; api('POST', '/api/net/report', body); });
}

// ── lookup and count ─────────────────────────────────────
function lookup(code) {
  code = (code || '').trim();
  if (!code || state.busy) return;
  state.busy = true;
  say('scanMsg', 'جارٍ البحث عن ' + code + ' …');
  api('POST', '/api/lookup', { barcode: code }).then(function (r) {
    state.busy = false;
    if (r._status === 401 || r._status === 403) return lost(r);
    if (!r.found) { $('card').hidden = true; state.product = null; say('scanMsg', r.message || 'الصنف غير موجود', 'err'); return; }
    say('scanMsg', '');
    state.product = r;
    $('card').hidden = false;
    $('pName').textContent = r.name;
    $('pInfo').textContent = 'الباركود ' + r.barcode + ' — في النظام ' + fmt(r.stockQuantity);
    var counted = r.alreadyCounted;
    $('pCounted').textContent = counted ? ('عُدَّ من قبل: ' + fmt(r.countedQuantity) + ' — ' + (r.countedByMe ? 'أنت' : (r.countedByName || ''))) : '';
    $('saveBtn').hidden = counted; $('addBtn').hidden = !counted; $('replaceBtn').hidden = !counted;
    $('qty').value = '';
    $('qty').focus();
  }).catch(function () { state.busy = false; say('scanMsg', 'لا اتصال بالكمبيوتر — أعد المحاولة', 'err'); });
}

function count(mode) {
  var p = state.product;
  var q = parseFloat($('qty').value);
  if (!p || isNaN(q) || q < 0) { say('scanMsg', 'اكتب الكمية', 'err'); return; }
  var item = {
    productId: p.productId, quantity: q, uuid: newUuid(), auditId: state.me.audit.id,
    replace: mode === 'replace', add: mode === 'add',
    seenQuantity: p.alreadyCounted ? p.countedQuantity : null, seenName: p.alreadyCounted ? (p.countedByName || '') : '',
    seenStock: p.stockQuantity, seenBeforeOld: p.stockBeforeCount === undefined ? null : p.stockBeforeCount,
    label: p.name, barcode: p.barcode
  };
  $('card').hidden = true; state.product = null;
  send(item, true);
}

function send(item, fresh) {
  return api('POST', '/api/count', item).then(function (r) {
    if (r._status === 401 || r._status === 403) { if (fresh) enqueue(item); return lost(r); }
    if (r.success) {
      dequeue(item.uuid);
      say('scanMsg', 'حُفظ: ' + item.label + ' = ' + fmt(r.storedQuantity), 'ok');
      return true;
    }
    if (r.retry) { if (fresh) enqueue(item); say('scanMsg', (r.message || 'لم تُحفظ بعد') + ' — ستُعاد تلقائياً', 'err'); return false; }
    dequeue(item.uuid);
    say('scanMsg', r.message || 'لم تُحفظ', 'err');
    // Someone else counted it meanwhile: show the product again with its current count.
    if ((r.conflict || r.stale) && fresh && item.barcode) setTimeout(function () { lookup(item.barcode); }, 1200);
    return false;
  }).catch(function () { if (fresh) enqueue(item); say('scanMsg', 'لا اتصال — العدّة محفوظة في الهاتف وتُعاد', 'err'); return false; });
}

function queue() { try { return JSON.parse(localStorage.getItem(QUEUE_KEY) || '[]'); } catch (e) { return []; } }
function saveQueue(q) { localStorage.setItem(QUEUE_KEY, JSON.stringify(q)); $('queue').textContent = q.length ? ('بانتظار الإرسال: ' + q.length) : ''; }
function enqueue(item) { var q = queue(); q.push(item); saveQueue(q); }
function dequeue(uuid) { saveQueue(queue().filter(function (i) { return i.uuid !== uuid; })); }
function flushQueue() {
  var q = queue(); saveQueue(q);
  q.reduce(function (p, item) { return p.then(function () { return send(item, false); }); }, Promise.resolve());
}
setInterval(function () { if (state.me && queue().length) flushQueue(); }, 10000);

function lost(r) {
  stopCamera();
  if (r.code === 'revoked' || r._status === 401) localStorage.removeItem(TOKEN_KEY);
  state.me = null;
  openPair();
  say('pairMsg', r.message || 'انقطع الاقتران', 'err');
}

function leave() {
  stopCamera();
  api('POST', '/api/leave').then(function () {
    localStorage.removeItem(TOKEN_KEY); state.me = null; openPair();
  });
}

// ── camera (zxing-wasm reader build) ─────────────────────
var zxingReady = null;
function zxing() {
  if (!zxingReady) {
    zxingReady = ZXingWASM.prepareZXingModule({
      overrides: { locateFile: function (path, prefix) { return path.endsWith('.wasm') ? '/a/zxing_reader.wasm' : prefix + path; } },
      fireImmediately: true
    });
  }
  return zxingReady;
}

function startCamera() {
  if (state.scanning) { stopCamera(); return; }
  if (!navigator.mediaDevices || !navigator.mediaDevices.getUserMedia) { say('scanMsg', 'الكاميرا تحتاج رابطاً آمناً (https) — اكتب الباركود يدوياً', 'err'); return; }
  navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment' }, audio: false }).then(function (stream) {
    state.stream = stream; state.scanning = true;
    var v = $('cam'); v.srcObject = stream; v.play();
    $('camBtn').textContent = 'إيقاف الكاميرا';
    zxing().then(scanLoop);
  }).catch(function () { say('scanMsg', 'لم يُسمح بالكاميرا', 'err'); });
}

function stopCamera() {
  state.scanning = false;
  if (state.stream) state.stream.getTracks().forEach(function (t) { t.stop(); });
  state.stream = null;
  $('camBtn').textContent = 'تشغيل الكاميرا';
}

var lastCode = '', lastAt = 0;
function scanLoop() {
  if (!state.scanning) return;
  var v = $('cam'), c = $('frame');
  if (v.videoWidth && !state.busy && !state.product) {
    c.width = v.videoWidth; c.height = v.videoHeight;
    var g = c.getContext('2d', { willReadFrequently: true });
    g.drawImage(v, 0, 0);
    ZXingWASM.readBarcodes(g.getImageData(0, 0, c.width, c.height), { tryHarder: true, maxNumberOfSymbols: 1 })
      .then(function (found) {
        var hit = found.filter(function (f) { return f.isValid && f.text; })[0];
        if (hit && (hit.text !== lastCode || Date.now() - lastAt > 3000)) {
          lastCode = hit.text; lastAt = Date.now();
          if (navigator.vibrate) navigator.vibrate(80);
          $('barcode').value = hit.text;
          lookup(hit.text);
        }
      }).catch(function () {}).then(function () { setTimeout(scanLoop, 250); });
    return;
  }
  setTimeout(scanLoop, 250);
}

// ── wiring ────────────────────────────────────────────────
$('pairBtn').onclick = function () { pair(false); };
$('lookupBtn').onclick = function () { lookup($('barcode').value); };
$('barcode').onkeydown = function (e) { if (e.key === 'Enter') lookup($('barcode').value); };
$('qty').onkeydown = function (e) { if (e.key === 'Enter') count($('saveBtn').hidden ? 'replace' : 'new'); };
$('saveBtn').onclick = function () { count('new'); };
$('addBtn').onclick = function () { count('add'); };
$('replaceBtn').onclick = function () { count('replace'); };
$('camBtn').onclick = startCamera;
$('leaveBtn').onclick = leave;
start();
