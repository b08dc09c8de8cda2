// Supervisor dashboard: polls GET /api/sup/state (short reply while its signature is unchanged),
// lists what is left (/api/sup/remaining) and edits a product's name, prices and barcodes.
'use strict';
var $ = function (id) { return document.getElementById(id); };
var sig = '', items = [], current = null;

function api(method, path, body) {
  var opts = { method: method, credentials: 'same-origin', headers: { 'X-LANVIRO-Device': localStorage.getItem('lanviro_token') || '' } };
  if (body !== undefined) { opts.headers['Content-Type'] = 'application/json'; opts.body = JSON.stringify(body); }
  return fetch(path, opts).then(function (r) {
    return r.json().catch(function () { return {}; }).then(function (j) { j._status = r.status; return j; });
  });
}
function say(id, text, kind) { var e = $(id); e.textContent = text || ''; e.className = 'msg' + (kind ? ' ' + kind : ''); }
function fmt(n) { return (n === null || n === undefined) ? '' : (+n).toLocaleString('en-US', { maximumFractionDigits: 3 }); }
function cell(tr, text, cls) { var td = document.createElement('td'); td.textContent = text; if (cls) td.className = cls; tr.appendChild(td); }

function refresh() {
  api('GET', '/api/sup/state?sig=' + encodeURIComponent(sig)).then(function (s) {
    if (!s.ok) {
      say('msg', s.message || 'تعذّرت القراءة', 'err');
      if (s._status === 401) setTimeout(function () { location.href = '/'; }, 2000);
      return;
    }
    say('msg', '');
    if (!s.changed) return;
    sig = s.sig;
    $('audit').textContent = s.audit.name + (s.audit.open ? '' : ' (مغلقة)');
    $('me').textContent = s.me.name;
    var d = s.diffSummary, sum = $('summary'); sum.innerHTML = '';
    [['المعدود', s.summary.counted + ' / ' + s.summary.total], ['المتبقّي', s.summary.remaining],
     ['النتيجة', d.resultText, d.resultKind], ['العجز', fmt(d.deficitValue) + ' (' + d.deficitItems + ')'],
     ['الزيادة', fmt(d.surplusValue) + ' (' + d.surplusItems + ')'], ['مطابق', d.matchedItems], ['المشتريات', d.purchasesText]]
      .forEach(function (x) { var e = document.createElement('div'); e.textContent = x[0] + ': ' + x[1]; if (x[2]) e.className = x[2]; sum.appendChild(e); });
    items = s.items || [];
    drawItems();
    var pr = $('phoneRows'); pr.innerHTML = '';
    (s.phones || []).forEach(function (p) {
      var tr = document.createElement('tr');
      cell(tr, p.name + (p.supervisor ? ' (مشرف)' : '')); cell(tr, p.label); cell(tr, p.countsSaved);
      cell(tr, p.revoked ? 'مفصول' : (p.live ? 'متّصل' : 'غير نشط'));
      pr.appendChild(tr);
    });
    var cs = $('counters'); cs.innerHTML = '';
    (s.counters || []).forEach(function (c) { var li = document.createElement('li'); li.textContent = c.name + ' — ' + c.count; cs.appendChild(li); });
  }).catch(function () { say('msg', 'لا اتصال بالكمبيوتر', 'err'); });
}

function drawItems() {
  var q = $('itemsQ').value.trim().toLowerCase(), tb = $('itemRows'); tb.innerHTML = '';
  items.filter(function (i) { return !q || (i.name || '').toLowerCase().indexOf(q) >= 0 || (i.barcode || '').indexOf(q) >= 0; })
    .forEach(function (i) {
      var tr = document.createElement('tr');
      cell(tr, i.name); cell(tr, fmt(i.system)); cell(tr, fmt(i.counted));
      cell(tr, fmt(i.diff), i.diff < 0 ? 'neg' : (i.diff > 0 ? 'pos' : ''));
      cell(tr, fmt(i.value)); cell(tr, i.by || '');
      tr.onclick = function () { openProduct(i.productId); };
      tb.appendChild(tr);
    });
}

function loadRemaining() {
  api('GET', '/api/sup/remaining?q=' + encodeURIComponent($('remQ').value.trim())).then(function (r) {
    if (!r.ok) { $('remInfo').textContent = r.message || ''; return; }
    $('remInfo').textContent = r.shown + ' من ' + r.total;
    var tb = $('remRows'); tb.innerHTML = '';
    r.rows.forEach(function (p) {
      var tr = document.createElement('tr');
      cell(tr, p.name); cell(tr, p.barcode || ''); cell(tr, fmt(p.quantity));
      tr.onclick = function () { openProduct(p.productId); };
      tb.appendChild(tr);
    });
  });
}

function openProduct(id) {
  api('GET', '/api/sup/product/' + id).then(function (r) {
    if (!r.ok) { say('msg', r.message, 'err'); return; }
    current = r.product;
    $('prodTitle').textContent = r.product.name;
    $('prodName').value = r.product.name;
    $('prodBuy').value = r.product.purchasePrice;
    $('prodSell').value = r.product.salePrice;
    var ul = $('prodCodes'); ul.innerHTML = '';
    [{ barcode: r.product.barcode, main: true }].concat(r.variants.filter(function (v) { return !v.main; })).forEach(function (v) {
      var li = document.createElement('li'); li.textContent = v.barcode + (v.variantName ? ' — ' + v.variantName : '') + ' ';
      if (v.id && !v.main) {
        var b = document.createElement('button'); b.textContent = 'إزالة';
        b.onclick = function () { removeCode(v.id); };
        li.appendChild(b);
      }
      ul.appendChild(li);
    });
    say('prodMsg', '');
    if (!$('product').open) $('product').showModal();
  });
}

function saveProduct() {
  var body = { name: $('prodName').value.trim(), purchasePrice: parseFloat($('prodBuy').value), salePrice: parseFloat($('prodSell').value),
    seen: { name: current.name, purchasePrice: current.purchasePrice, salePrice: current.salePrice } };
  if (isNaN(body.purchasePrice)) body.purchasePrice = null;
  if (isNaN(body.salePrice)) body.salePrice = null;
  api('POST', '/api/sup/product/' + current.id, body).then(function (r) {
    say('prodMsg', r.ok ? (r.message + (r.repriceNote ? ' — ' + r.repriceNote : '')) : r.message, r.ok ? 'ok' : 'err');
    if (r.ok || r.code === 'conflict') { openProduct(current.id); sig = ''; refresh(); }
  });
}

function addCode(confirmed) {
  var code = $('newCode').value.trim();
  if (!code) return;
  var path = '/api/sup/product/' + current.id + '/barcode/';
  var step = confirmed ? Promise.resolve({ ok: true, action: 'go' }) : api('POST', path + 'inspect', { barcode: code });
  step.then(function (info) {
    if (!info.ok) { say('prodMsg', info.message, 'err'); return; }
    if (!confirmed && info.question && !confirm(info.question)) return;
    return api('POST', path + 'add', { barcode: code, confirm: true }).then(function (r) {
      say('prodMsg', r.message, r.ok ? 'ok' : 'err');
      if (r.ok) { $('newCode').value = ''; openProduct(current.id); }
    });
  });
}

function removeCode(variantId) {
  api('POST', '/api/sup/product/' + current.id + '/barcode/remove', { variantId: variantId }).then(function (r) {
    say('prodMsg', r.message, r.ok ? 'ok' : 'err');
    if (r.ok) openProduct(current.id);
  });
}

Array.prototype.forEach.call(document.querySelectorAll('nav button'), function (b) {
  b.onclick = function () {
    Array.prototype.forEach.call(document.querySelectorAll('nav button'), function (x) { x.className = x === b ? 'on' : ''; $(x.dataset.tab).hidden = x !== b; });
    if (b.dataset.tab === 'remaining') loadRemaining();
  };
});
$('itemsQ').oninput = drawItems;
$('remQ').oninput = function () { clearTimeout(this._t); this._t = setTimeout(loadRemaining, 300); };
$('prodSave').onclick = saveProduct;
$('prodClose').onclick = function () { $('product').close(); };
$('codeAdd').onclick = function () { addCode(false); };
refresh();
setInterval(refresh, 5000);
