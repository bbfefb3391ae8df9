// Host bridge for content.js in a page driven over the DevTools protocol. The page cannot call the
// host, so it queues messages in window.__GP_OUT__, which the host drains about every 450 ms, and
// the host answers by evaluating window.__GP_HOST_MSG__(payload) in the page:
//   {id, res}     reply to a request {id, msg} the page queued
//   {askId, msg}  the host asks the page; the page queues {replyTo: askId, res}
//   {msg} or msg  an event for the page's listeners
(function () {
  if (window.__GP_SHIM__) return;
  window.__GP_SHIM__ = true;
  window.__GP_OUT__ = window.__GP_OUT__ || [];
  var seq = 0, pending = {}, listeners = [], binds = [], asker = null;

  function event(m) { listeners.slice().forEach(function (f) { f(m); }); }

  window.__GP_HOST_MSG__ = function (p) {
    if (!p) return;
    if (p.res !== undefined && pending[p.id]) { pending[p.id](p.res); delete pending[p.id]; return; }
    if (p.askId !== undefined) {
      Promise.resolve(asker ? asker(p.msg) : { ok: false, error: 'no site script' })
        .catch(function (e) { return { ok: false, error: String(e && e.message || e) }; })
        .then(function (res) { window.__GP_OUT__.push({ replyTo: p.askId, res: res }); });
      return;
    }
    event(p.msg || p);
  };
  // Callbacks (type, data) that see the page's results as they are produced.
  window.__GP_BIND__ = function (f) { binds.push(f); };

  window.__GP_HOST__ = {
    send: function (msg) {
      return new Promise(function (resolve) {
        var id = ++seq;
        pending[id] = resolve;
        window.__GP_OUT__.push({ id: id, msg: msg });
      });
    },
    on: function (f) { listeners.push(f); },
    answer: function (f) { asker = f; },
    emit: function (type, data) { binds.slice().forEach(function (f) { f(type, data); }); }
  };
  window.__GP_HOST_MSG_OK__ = true;
  window.__GP_HOST_MSG_RECV__ = true;
})();
