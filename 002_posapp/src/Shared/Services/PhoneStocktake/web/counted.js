// The counted list: this phone's counts or everybody's, as prepared by GET /api/counted.
// The server sends a signature; when it is unchanged the reply is short and the rows stay.
'use strict';
(function () {
  var sig = '', timer = null;
  function load() {
    var url = '/api/counted?scope=' + $('scope').value + '&q=' + encodeURIComponent($('q').value.trim()) + '&sig=' + encodeURIComponent(sig);
    api('GET', url).then(function (r) {
      if (r._status === 401 || r._status === 403) return lost(r);
      if (!r.ok) { $('cSummary').textContent = r.message || ''; return; }
      if (!r.changed) return;
      sig = r.sig;
      $('cSummary').textContent = r.summary || '';
      $('cMissing').textContent = r.missing || '';
      var ul = $('cRows'); ul.innerHTML = '';
      (r.rows || []).forEach(function (row) {
        var li = document.createElement('li');
        var b = document.createElement('b'); b.textContent = row.name + ' = ' + row.qtyText; li.appendChild(b);
        var s = document.createElement('div'); s.className = 'sub';
        s.textContent = [row.barcode, row.who, row.at, row.timesText, row.note].filter(Boolean).join(' · ');
        li.appendChild(s);
        (row.history || []).forEach(function (h) {
          var d = document.createElement('div'); d.className = 'sub';
          d.textContent = h.order + ') ' + h.qtyText + ' — ' + h.who + ' — ' + h.at + (h.fate ? ' — ' + h.fate : '');
          li.appendChild(d);
        });
        ul.appendChild(li);
      });
    }).catch(function () { $('cSummary').textContent = 'لا اتصال بالكمبيوتر'; });
  }
  function open() { show('counted'); sig = ''; load(); clearInterval(timer); timer = setInterval(load, 8000); }
  function close() { clearInterval(timer); show('scan'); }
  $('countedBtn').onclick = open;
  $('backBtn').onclick = close;
  $('scope').onchange = function () { sig = ''; load(); };
  $('q').oninput = function () { sig = ''; clearTimeout(this._t); this._t = setTimeout(load, 300); };
})();
