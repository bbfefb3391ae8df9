// Dashboard of the Galrivio shell. Every request goes to the host as {__galrivio:1, id, msg}
// through chrome.webview.postMessage and its reply {__galrivio:1, id, res} is matched by id. Events
// the host evaluates into the page (GP_SETTINGS, GP_RESULT, GP_ERROR) arrive at __GP_HOST_MSG__.
(function () {
  var seq = 0, pending = {};

  function send(msg) {
    return new Promise(function (resolve) {
      var id = ++seq;
      pending[id] = resolve;
      chrome.webview.postMessage({ __galrivio: 1, id: id, msg: msg });
    });
  }

  chrome.webview.addEventListener('message', function (e) {
    var d = e.data;
    if (d && d.__galrivio && pending[d.id]) { pending[d.id](d.res); delete pending[d.id]; }
  });

  function $(id) { return document.getElementById(id); }

  function log(label, value) {
    var line = label + ': ' + (typeof value === 'string' ? value : JSON.stringify(value));
    $('log').textContent = line + '\n' + $('log').textContent;
  }

  window.__GP_HOST_MSG__ = function (m) {
    if (!m || !m.type) return;
    if (m.type === 'GP_SETTINGS') fillSettings(m.settings || {});
    log(m.type, m.type === 'GP_SETTINGS' ? m.settings : (m.message || m.result || m));
  };
  window.__GP_HOST_MSG_OK__ = true;
  window.__GP_HOST_MSG_RECV__ = true;

  function fillSettings(s) {
    var f = $('settings-form');
    if (!f) return;
    ['provider', 'model', 'baseUrl', 'apiKey', 'temperature', 'maxTokens', 'routing'].forEach(function (k) {
      f.elements[k].value = s[k] == null ? (k === 'provider' ? 'duck' : k === 'routing' ? 'agnostic' : '') : s[k];
    });
    ['providers', 'aux'].forEach(function (k) { f.elements[k].value = s[k] ? JSON.stringify(s[k]) : ''; });
  }

  function readSettings() {
    var f = $('settings-form'), patch = {};
    ['provider', 'model', 'baseUrl', 'apiKey', 'routing'].forEach(function (k) { patch[k] = f.elements[k].value.trim(); });
    ['temperature', 'maxTokens'].forEach(function (k) { if (f.elements[k].value !== '') patch[k] = Number(f.elements[k].value); });
    ['providers', 'aux'].forEach(function (k) { if (f.elements[k].value.trim()) patch[k] = JSON.parse(f.elements[k].value); });
    return patch;
  }

  function showQueue(state) {
    var list = $('queue-list');
    list.innerHTML = '';
    ((state && state.queue) || []).forEach(function (q) {
      var li = document.createElement('li');
      li.textContent = q.title + ' — ' + q.url + ' [' + q.status + ', ' + q.questions + ' questions]';
      list.appendChild(li);
    });
  }

  function refresh() {
    send({ type: 'GET_STATE' }).then(function (r) { if (r.ok) showQueue(r.state); });
  }

  function route() {
    var name = (location.hash.replace(/^#\/?/, '') || 'home').split('/')[0];
    if (!document.getElementById('view-' + name)) name = 'home';
    Array.prototype.forEach.call(document.querySelectorAll('.view'), function (v) {
      v.hidden = v.id !== 'view-' + name;
    });
    if (name === 'queue') refresh();
  }

  // A button that sends one message and logs its reply.
  function bind(id, make, then) {
    $(id).addEventListener('click', function () {
      var msg = make();
      send(msg).then(function (r) { log(msg.type, r); if (then) then(r); });
    });
  }

  document.addEventListener('DOMContentLoaded', function () {
    window.addEventListener('hashchange', route);
    route();
    send({ type: 'GET_SETTINGS' }).then(function (r) { fillSettings(r.settings || {}); });

    bind('ping', function () { return { type: 'PING' }; });
    bind('ai-test', function () { return { type: 'AI_TEST' }; });
    bind('get-state', function () { return { type: 'GET_STATE' }; });
    bind('open-site', function () { return { type: 'OPEN_SITE', url: $('site-url').value.trim() }; });
    bind('active-tab', function () { return { type: 'GET_ACTIVE_TAB' }; });
    bind('toggle-panel', function () { return { type: 'TOGGLE_PANEL_ACTIVE' }; });
    bind('shot-ask', function () { return { type: 'SCREENSHOT_ASK' }; });
    bind('open-dashboard', function () { return { type: 'OPEN_DASHBOARD' }; });
    bind('enqueue', function () { return { type: 'ENQUEUE_CURRENT' }; }, function (r) { if (r.ok) showQueue(r.state); });
    bind('run-queue', function () { return { type: 'RUN_QUEUE' }; });
    bind('pause-queue', function () { return { type: 'PAUSE_QUEUE' }; }, refresh);
    bind('report', function () {
      var stats = {};
      ['answers', 'submitted', 'runs', 'seconds'].forEach(function (k) { stats[k] = Number($('r-' + k).value) || 0; });
      return { type: 'REPORT', report: { stats: stats } };
    });
    bind('chat-send', function () {
      return { type: 'AI_CHAT', messages: [{ role: 'user', content: $('chat-input').value }] };
    }, function (r) { $('chat-reply').textContent = r.ok ? r.text : r.error; });

    // Queue commands carry no __galrivio marker: the host's queue handler reads them and gives no reply.
    Array.prototype.forEach.call(document.querySelectorAll('[data-queue]'), function (b) {
      b.addEventListener('click', function () {
        chrome.webview.postMessage({ __queue: b.getAttribute('data-queue') });
        log('__queue', b.getAttribute('data-queue'));
        setTimeout(refresh, 500);
      });
    });

    $('settings-form').addEventListener('submit', function (e) {
      e.preventDefault();
      var patch;
      try { patch = readSettings(); } catch (err) { log('PATCH_SETTINGS', 'bad JSON: ' + err.message); return; }
      send({ type: 'PATCH_SETTINGS', patch: patch }).then(function (r) { log('PATCH_SETTINGS', r); });
    });
  });

  window.galrivio = { send: send };
})();
