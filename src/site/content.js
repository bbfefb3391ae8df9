// In-page panel injected over the DevTools protocol after window.__GP_PANEL_CSS__ and shim-cdp.js.
// window.__GP.runSite(msg) answers what the host asks (GP_OPEN, GP_TOGGLE, GP_RUN, GP_SHOTASK,
// GP_HELLO, GP_SETTINGS); host events (GP_SETTINGS, GP_RESULT, GP_ERROR) show in the panel.
(function () {
  if (window.__GP) return;
  var host = window.__GP_HOST__, settings = {}, panel = null;

  function el(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text) e.textContent = text;
    return e;
  }
  function build() {
    if (panel) return panel;
    var css = el('style');
    css.id = 'gp-panel-style';
    css.textContent = window.__GP_PANEL_CSS__ || '';
    (document.head || document.documentElement).appendChild(css);
    panel = el('div');
    panel.id = 'gp-panel';
    var head = el('div', 'gp-head', 'Galrivio'), close = el('button', 'gp-close', '✕');
    head.appendChild(close);
    var input = el('textarea', 'gp-input'), row = el('div', 'gp-row');
    input.placeholder = 'Ask about this page';
    var ask = el('button', '', 'Ask'), shot = el('button', '', 'Screenshot'), run = el('button', '', 'Run');
    row.appendChild(ask); row.appendChild(shot); row.appendChild(run);
    panel.appendChild(head); panel.appendChild(input); panel.appendChild(row);
    panel.appendChild(el('div', 'gp-error')); panel.appendChild(el('div', 'gp-out'));
    close.onclick = function () { show(false); };
    ask.onclick = function () {
      if (!input.value.trim()) return;
      out('…');
      chat(input.value.trim()).then(function (r) { r.ok ? out(r.text) : error(r.error); });
    };
    shot.onclick = function () { runSite({ type: 'GP_SHOTASK' }); };
    run.onclick = function () { runSite({ type: 'GP_RUN' }); };
    document.documentElement.appendChild(panel);
    return panel;
  }
  function show(open) { build().style.display = open ? 'block' : 'none'; return open; }
  function isOpen() { return !!panel && panel.style.display !== 'none'; }
  function out(text) { build().querySelector('.gp-out').textContent = text || ''; error(''); }
  function error(text) { build().querySelector('.gp-error').textContent = text || ''; }
  function chat(text) {
    return host.send({ type: 'AI_CHAT', messages: [{ role: 'user', content: text }] });
  }

  // Question-like lines of the page: visible text blocks that end with a question mark.
  function questions() {
    var seen = {}, list = [];
    document.querySelectorAll('h1,h2,h3,h4,h5,h6,p,li,label,legend,td,div').forEach(function (e) {
      if (panel && panel.contains(e) || e.children.length > 0) return;
      var t = (e.innerText || '').replace(/\s+/g, ' ').trim();
      if (t.length > 3 && t.charAt(t.length - 1) === '?' && !seen[t]) { seen[t] = 1; list.push(t); }
    });
    return list;
  }

  function runSite(msg) {
    var type = msg && msg.type;
    if (type === 'GP_OPEN') return Promise.resolve({ ok: show(true) });
    if (type === 'GP_TOGGLE') return Promise.resolve({ ok: true, open: show(!isOpen()) });
    if (type === 'GP_HELLO') return Promise.resolve({ ok: true, url: location.href });
    if (type === 'GP_SETTINGS') { settings = msg.settings || {}; return Promise.resolve({ ok: true }); }
    if (type === 'GP_SHOTASK') {
      out('…');
      return host.send({ type: 'SCREENSHOT_ASK' }).then(function (r) {
        r.ok ? out(r.text) : error(r.error);
        host.emit('GP_RESULT', r);
        return r;
      });
    }
    if (type === 'GP_RUN') {
      var qs = questions(), outputs = [];
      out(qs.length ? '…' : 'No questions found on this page.');
      return qs.reduce(function (p, q) {
        return p.then(function () {
          return chat(q).then(function (r) { outputs.push({ question: q, ok: r.ok, text: r.text || '', error: r.error || '' }); });
        });
      }, Promise.resolve()).then(function () {
        var res = { ok: true, mode: msg.mode || '', questions: qs.length, outputs: outputs };
        if (outputs.length) out(outputs.map(function (o) { return o.question + '\n→ ' + (o.ok ? o.text : o.error); }).join('\n\n'));
        host.emit('GP_OUTPUTS', res);
        return res;
      });
    }
    return Promise.resolve({ ok: false, error: 'unknown site message ' + type });
  }

  host.answer(runSite);
  host.on(function (m) {
    if (!m) return;
    if (m.type === 'GP_ERROR') { show(true); error(m.message); }
    else if (m.type === 'GP_RESULT' && m.result) { show(true); m.result.ok ? out(m.result.text) : error(m.result.error); }
    else if (m.type) runSite(m);
  });
  window.__GP = { runSite: runSite, settings: function () { return settings; } };
})();
