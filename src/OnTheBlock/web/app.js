// OnTheBlock OS: reads the mod's local API and shows the state, the feed and the DM threads.
var openFp = null;

function get(path) {
  return fetch(path).then(function (r) { return r.json(); });
}

function item(text, note, mine) {
  var li = document.createElement('li');
  li.textContent = text + ' ';
  if (note) { var s = document.createElement('small'); s.textContent = note; li.appendChild(s); }
  if (mine) li.className = 'me';
  return li;
}

function fill(id, nodes) {
  var ul = document.getElementById(id);
  ul.textContent = '';
  nodes.forEach(function (n) { ul.appendChild(n); });
}

function loadState() {
  return get('/api/state').then(function (s) {
    document.getElementById('state').textContent = s.playerName + ' · $' + s.money +
      ' · wanted ' + s.wanted + ' · ' + s.zone + (s.zoneHot ? ' (hot)' : '');
  });
}

function loadFeed() {
  return get('/api/feed').then(function (f) {
    fill('feed', f.tweets.map(function (t) {
      var li = item(t.name + ' ' + t.handle + ': ' + t.body, t.ageSec + 's · ♥ ' + t.likes, t.isPlayer);
      if (t.photoUrl) { var img = document.createElement('img'); img.src = t.photoUrl; li.appendChild(img); }
      return li;
    }));
  });
}

function loadThreads() {
  return get('/api/dms').then(function (d) {
    fill('threads', d.threads.map(function (t) {
      var li = item(t.name + ': ' + t.preview, (t.unread ? t.unread + ' new · ' : '') + t.lastSentAgeSec + 's');
      li.onclick = function () { openThread(t.fingerprint, t.name); };
      return li;
    }));
  });
}

function openThread(fp, name) {
  openFp = fp;
  document.getElementById('thread').hidden = false;
  document.getElementById('thread-name').textContent = name;
  return loadThread();
}

function loadThread() {
  if (!openFp) return Promise.resolve();
  return get('/api/dms/' + encodeURIComponent(openFp)).then(function (t) {
    fill('messages', t.messages.map(function (m) { return item(m.text, m.ageSec + 's', m.fromPlayer); }));
  });
}

document.getElementById('reply').onsubmit = function (e) {
  e.preventDefault();
  var box = document.getElementById('reply-text');
  if (!openFp || !box.value) return;
  fetch('/api/dms/' + encodeURIComponent(openFp) + '/reply', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ text: box.value })
  }).then(function () { box.value = ''; return Promise.all([loadThread(), loadThreads()]); });
};

function refresh() {
  Promise.all([loadState(), loadFeed(), loadThreads(), loadThread()])
    .then(function () {
      // Opens the newest thread once, so the page shows a conversation from the start.
      var first = document.querySelector('#threads li');
      if (!openFp && first) first.onclick();
    })
    .catch(function () {});
}

refresh();
setInterval(refresh, 3000);
