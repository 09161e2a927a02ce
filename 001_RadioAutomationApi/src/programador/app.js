// Programador: the browser page for the /api/v1 routes that the program serves at /programador.
'use strict';

const $ = id => document.getElementById(id);
const DAYS = ['Dom', 'Seg', 'Ter', 'Qua', 'Qui', 'Sex', 'Sáb'];
const DAY_NAMES = ['Sunday', 'Monday', 'Tuesday', 'Wednesday', 'Thursday', 'Friday', 'Saturday'];
const CLOCK_KINDS = ['Categoria', 'Pasta', 'Arquivo', 'HoraCerta', 'Temperatura'];
let categories = [];
let clocks = [];
let fsPath = '';
let fsParent = '';
let shownError = null;

function say(text) { $('msg').textContent = text || ''; }

// Calls a route; the server's error text is shown as it comes, and a 401 goes back to the login.
async function api(method, path, body) {
  const opts = { method, credentials: 'same-origin', headers: {} };
  if (body instanceof FormData) opts.body = body;
  else if (body !== undefined) { opts.headers['Content-Type'] = 'application/json'; opts.body = JSON.stringify(body); }
  const res = await fetch('/api/v1' + path, opts);
  const text = await res.text();
  let data = null;
  try { data = text ? JSON.parse(text) : null; } catch { data = text; }
  if (!res.ok) {
    const error = (data && data.error) || text || res.status + ' ' + res.statusText;
    if (res.status === 401 && path !== '/login') showLogin();
    say(error);
    shownError = error;
    throw new Error(error);
  }
  // A call that succeeds takes away an earlier call's error, not a message said since.
  if ($('msg').textContent === shownError) say('');
  return data;
}

function esc(v) {
  return String(v ?? '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
}

// Fills a table from rows; each column is [header, row => html].
function table(id, rows, columns) {
  $(id).innerHTML = '<tr>' + columns.map(c => '<th>' + c[0] + '</th>').join('') + '</tr>'
    + rows.map((r, i) => '<tr>' + columns.map(c => '<td>' + c[1](r, i) + '</td>').join('') + '</tr>').join('');
}

function btn(action, index, label) { return `<button data-a="${action}" data-i="${index}">${label}</button>`; }

function onTable(id, handlers) {
  $(id).addEventListener('click', e => {
    const b = e.target.closest('button[data-a]');
    if (b && handlers[b.dataset.a]) handlers[b.dataset.a](Number(b.dataset.i));
  });
}

function dayBoxes(id, prefix) {
  $(id).innerHTML = DAYS.map((d, i) => `<label><input type="checkbox" id="${prefix}${i}"> ${d}</label>`).join('');
}

function time(ms) {
  if (ms == null) return '';
  const s = Math.floor(ms / 1000);
  return Math.floor(s / 60) + ':' + String(s % 60).padStart(2, '0');
}

function fillSelect(id, items, keepFirst) {
  const sel = $(id);
  const first = keepFirst ? sel.options[0].outerHTML : '';
  sel.innerHTML = first + items.map(i => `<option value="${i.id}">${esc(i.name)}</option>`).join('');
}

// ---- login ----
function showLogin() {
  $('nav').classList.add('hidden');
  document.querySelectorAll('section').forEach(s => s.classList.add('hidden'));
  $('login').classList.remove('hidden');
}

async function start() {
  const ping = await api('GET', '/ping');
  $('pinForm').classList.toggle('hidden', ping.hasPin);
  try {
    await api('GET', '/status');
    $('login').classList.add('hidden');
    $('nav').classList.remove('hidden');
    show('status');
  } catch {
    showLogin();
  }
}

$('loginForm').onsubmit = async e => {
  e.preventDefault();
  await api('POST', '/login', { pin: $('pin').value });
  $('pin').value = '';
  start();
};

$('pinForm').onsubmit = async e => {
  e.preventDefault();
  await api('POST', '/pin', { pin: $('newPin').value });
  $('newPin').value = '';
  say('PIN cadastrado. Entre com ele.');
  $('pinForm').classList.add('hidden');
};

$('logout').onclick = async () => { await api('POST', '/logout'); showLogin(); };

// ---- sections ----
const loaders = {
  status: loadStatus, library: loadLibrary, lists: loadLists, events: loadEvents,
  routines: loadRoutines, clocks: loadClocks, autofill: loadAutofill, report: loadReportLookups, tablets: loadTablets,
};

function show(name) {
  say('');
  document.querySelectorAll('section').forEach(s => s.classList.toggle('hidden', s.id !== name));
  document.querySelectorAll('#nav button[data-s]').forEach(b => b.classList.toggle('active', b.dataset.s === name));
  loaders[name]().catch(() => {});
}

$('nav').addEventListener('click', e => { if (e.target.dataset.s) show(e.target.dataset.s); });

async function loadStatus() {
  const s = await api('GET', '/status');
  $('statusBox').innerHTML = `<p><b>${s.playing ? 'Tocando' : 'Parado'}</b> — modo ${esc(s.mode)}</p>`
    + `<p>${esc(s.title)} ${s.artist ? '— ' + esc(s.artist) : ''}</p>`
    + `<p>${time(s.positionMs)} / ${time(s.durationMs)}</p><p>Hora do estúdio: ${esc(new Date(s.serverTime).toLocaleString())}</p>`;
}
setInterval(() => { if (!$('status').classList.contains('hidden')) loadStatus().catch(() => {}); }, 5000);

// ---- library ----
let tracks = [];
async function loadLibrary() {
  categories = await api('GET', '/categories');
  fillSelect('cat', categories, true);
  await searchTracks();
}

async function searchTracks() {
  const p = new URLSearchParams({ q: $('q').value, limit: 300 });
  if ($('cat').value) p.set('categoryId', $('cat').value);
  tracks = await api('GET', '/tracks?' + p);
  table('tracks', tracks, [
    ['Id', t => t.id], ['Título', t => esc(t.title)], ['Artista', t => esc(t.artist)],
    ['Categoria', t => esc(t.categoryName)], ['Duração', t => time(t.durationMs)],
    ['', (t, i) => btn('play', i, 'Ouvir') + ' ' + btn('del', i, 'Excluir')],
  ]);
}

$('searchForm').onsubmit = e => { e.preventDefault(); searchTracks(); };
onTable('tracks', {
  play: i => { const p = $('player'); p.classList.remove('hidden'); p.src = `/api/v1/tracks/${tracks[i].id}/audio`; p.play(); },
  del: async i => { if (confirm('Excluir "' + tracks[i].title + '"?')) { await api('DELETE', '/tracks/' + tracks[i].id); searchTracks(); } },
});

$('uploadForm').onsubmit = async e => {
  e.preventDefault();
  const form = new FormData();
  for (const f of $('files').files) form.append('files', f, f.name);
  const q = $('cat').value ? '?categoryId=' + $('cat').value : '';
  const r = await api('POST', '/tracks/upload' + q, form);
  say(`${r.added.length} arquivo(s) importado(s)` + (r.rejected.length ? '; recusados: ' + r.rejected.join(', ') : ''));
  $('files').value = '';
  searchTracks();
};

// ---- saved lists and the file browser ----
let lists = [];
let playlists = [];
async function loadLists() {
  lists = await api('GET', '/lists');
  table('listTable', lists, [
    ['Nome', l => esc(l.name)], ['Arquivos', l => l.count], ['Posição', l => l.position],
    ['', (l, i) => btn('edit', i, 'Editar') + ' ' + btn('open', i, 'Abrir no ar') + ' ' + btn('reset', i, 'Recomeçar') + ' ' + btn('del', i, 'Excluir')],
  ]);
  const pl = await api('GET', '/playlists');
  playlists = pl.items;
  table('playlistTable', playlists, [['Playlist', p => esc(p.name)], ['', (p, i) => btn('open', i, 'Abrir no ar')]]);
}

async function openList(path) {
  const r = await api('POST', '/lists/open', { path });
  say('Aberta na lista do ar: ' + r.count + ' item(ns)');
}

onTable('listTable', {
  edit: async i => {
    const l = await api('GET', '/lists/' + lists[i].id);
    editList(l.id, l.name, l.paths);
  },
  open: i => openList(lists[i].path),
  reset: async i => { await api('POST', `/lists/${lists[i].id}/reset`); loadLists(); },
  del: async i => { if (confirm('Excluir a lista "' + lists[i].name + '"?')) { await api('DELETE', '/lists/' + lists[i].id); loadLists(); } },
});
onTable('playlistTable', { open: i => openList(playlists[i].path) });

function editList(id, name, paths) {
  $('listId').value = id ?? '';
  $('listName').value = name ?? '';
  $('listPaths').value = (paths || []).join('\n');
  $('listEditor').classList.remove('hidden');
  browse(fsPath);
}

$('newList').onclick = () => editList(null, '', []);
$('cancelList').onclick = () => $('listEditor').classList.add('hidden');
$('saveList').onclick = async () => {
  const paths = $('listPaths').value.split('\n').map(s => s.trim()).filter(Boolean);
  const id = $('listId').value ? Number($('listId').value) : null;
  const r = await api('PUT', '/lists', { id, name: $('listName').value, paths });
  $('listId').value = r.id;
  say('Lista salva com ' + r.count + ' arquivo(s).');
  loadLists();
};

async function browse(path) {
  const r = await api('GET', '/fs' + (path ? '?path=' + encodeURIComponent(path) : ''));
  fsPath = r.path;
  fsParent = r.parent;
  $('fsPath').textContent = r.path || '(início)';
  $('fs').innerHTML = r.dirs.map(d => `<div data-dir="${esc(d.path)}">📁 ${esc(d.name)}</div>`).join('')
    + r.files.map(f => `<div data-file="${esc(f.path)}">${f.isList ? '📋' : '🎵'} ${esc(f.name)}</div>`).join('');
}

$('fs').addEventListener('click', e => {
  const d = e.target.closest('div[data-dir], div[data-file]');
  if (!d) return;
  if (d.dataset.dir) browse(d.dataset.dir);
  else $('listPaths').value += ($('listPaths').value && !$('listPaths').value.endsWith('\n') ? '\n' : '') + d.dataset.file;
});
$('fsUp').onclick = () => browse(fsParent || '');
$('fsAll').onclick = async () => {
  if (!fsPath) return;
  const files = await api('GET', '/fs/files?recursive=true&path=' + encodeURIComponent(fsPath));
  const current = $('listPaths').value.trim();
  $('listPaths').value = (current ? current + '\n' : '') + files.join('\n');
};

// ---- events ----
let events = [];
dayBoxes('evDays', 'evDay');
async function loadEvents() {
  events = await api('GET', '/events');
  table('eventTable', events, [
    ['Nome', ev => esc(ev.name)], ['Tipo', ev => esc(ev.kind)], ['Horário', ev => esc(ev.time)],
    ['Dias', ev => ev.date ? esc(ev.date) : (ev.days.length ? ev.days.map(d => DAYS[d]).join(', ') : 'Todos')],
    ['Ativo', ev => ev.enabled ? 'sim' : 'não'],
    ['', (ev, i) => btn('edit', i, 'Editar') + ' ' + btn('del', i, 'Excluir')],
  ]);
  const l = await api('GET', '/lists');
  fillSelect('evListId', l, true);
  const up = await api('GET', '/upcoming?hours=48');
  table('upcomingTable', up, [
    ['Quando', o => esc(new Date(o.at).toLocaleString())], ['Evento', o => esc(o.name)],
    ['Situação', o => esc(o.status)], ['Fixo', o => o.hardTime ? 'sim' : ''],
  ]);
}

const num = id => $(id).value === '' ? null : Number($(id).value);

function editEvent(ev) {
  ev = ev || {};
  $('evId').value = ev.id ?? 0;
  $('evName').value = ev.name ?? '';
  $('evKind').value = ev.kind ?? 'arquivo';
  $('evTime').value = ev.time ?? '00:00';
  $('evDate').value = ev.date ?? '';
  DAYS.forEach((d, i) => { $('evDay' + i).checked = (ev.days || []).includes(i); });
  $('evTrackId').value = ev.trackId ?? '';
  $('evListId').value = ev.listId ?? '';
  $('evCount').value = ev.count ?? 1;
  $('evCommand').value = ev.command ?? '';
  $('evFolder').value = ev.folder ?? '';
  $('evPath').value = ev.path ?? '';
  $('evMinutes').value = ev.minutes ?? 0;
  $('evExtra').value = (ev.extraHours || []).join(',');
  $('evInterval').value = ev.intervalMinutes ?? '';
  $('evHard').checked = !!ev.hardTime;
  $('evDelay').value = ev.maxDelayMinutes ?? '';
  $('evPriority').value = ev.priority ?? 100;
  $('evEnabled').checked = ev.enabled ?? true;
  $('evOwnWindow').checked = !!ev.ownWindow;
  $('evLock').checked = !!ev.lockPlayerControls;
  $('evGroup').value = ev.eventGroup ?? 'Padrão';
  $('eventForm').classList.remove('hidden');
}

$('newEvent').onclick = () => editEvent(null);
$('cancelEvent').onclick = () => $('eventForm').classList.add('hidden');
onTable('eventTable', {
  edit: i => editEvent(events[i]),
  del: async i => { if (confirm('Excluir o evento "' + events[i].name + '"?')) { await api('DELETE', '/events/' + events[i].id); loadEvents(); } },
});

$('eventForm').onsubmit = async e => {
  e.preventDefault();
  const id = Number($('evId').value);
  const dto = {
    id, name: $('evName').value, kind: $('evKind').value, time: $('evTime').value,
    date: $('evDate').value || null,
    days: DAYS.map((d, i) => i).filter(i => $('evDay' + i).checked),
    trackId: num('evTrackId'), listId: num('evListId'), count: Number($('evCount').value || 0),
    command: $('evCommand').value || null, folder: $('evFolder').value || null, path: $('evPath').value || null,
    minutes: Number($('evMinutes').value || 0),
    extraHours: $('evExtra').value.split(',').map(s => s.trim()).filter(Boolean).map(Number),
    intervalMinutes: num('evInterval'), hardTime: $('evHard').checked, maxDelayMinutes: num('evDelay'),
    priority: Number($('evPriority').value || 100), enabled: $('evEnabled').checked,
    ownWindow: $('evOwnWindow').checked, lockPlayerControls: $('evLock').checked, eventGroup: $('evGroup').value,
  };
  await api(id ? 'PUT' : 'POST', id ? '/events/' + id : '/events', dto);
  $('eventForm').classList.add('hidden');
  loadEvents();
};

// ---- time announcements, ad blocks, automatic vinheta ----
async function loadRoutines() {
  const hc = await api('GET', '/horacerta');
  $('hcBox').textContent = (hc.enabled ? 'Ligada antes de cada hora.' : 'Desligada antes das horas.')
    + (hc.intervalMinutes ? ` Intervalo: a cada ${hc.intervalMinutes} min.` : '');
  $('hcInterval').value = String(hc.intervalMinutes);
  const ad = await api('GET', '/comerciais');
  $('adMinutes').value = String(ad.minutes);
  $('adOffset').value = ad.offset;
  $('adCount').value = ad.count;
  const vh = await api('GET', '/vinheta');
  $('vhEnabled').checked = vh.enabled;
  $('vhEvery').value = vh.every;
  $('vhBox').textContent = `Pasta: ${vh.folder} (rádio: ${vh.radioCount}, genéricas: ${vh.genericCount})`;
}

$('hcOn').onclick = async () => { await api('PUT', '/horacerta', { path: 'on' }); loadRoutines(); };
$('hcOff').onclick = async () => { await api('PUT', '/horacerta', { path: 'off' }); loadRoutines(); };
$('hcSave').onclick = async () => { await api('PUT', '/horacerta/intervalo', { minutes: Number($('hcInterval').value) }); loadRoutines(); };
$('adSave').onclick = async () => {
  await api('PUT', '/comerciais/intervalo', { minutes: Number($('adMinutes').value), offset: Number($('adOffset').value), count: Number($('adCount').value) });
  say('Comerciais salvos.');
  loadRoutines();
};
$('vhSave').onclick = async () => {
  await api('PUT', '/vinheta', { enabled: $('vhEnabled').checked, every: Number($('vhEvery').value) });
  say('Vinheta salva.');
  loadRoutines();
};

// ---- clocks and programs ----
let programs = [];
let clockItems = [];
dayBoxes('prDays', 'prDay');
async function loadClocks() {
  clocks = await api('GET', '/clocks');
  if (!categories.length) categories = await api('GET', '/categories');
  table('clockTable', clocks, [
    ['Relógio', c => esc(c.name)], ['Posições', c => c.items.length],
    ['', (c, i) => btn('edit', i, 'Editar') + ' ' + btn('del', i, 'Excluir')],
  ]);
  fillSelect('prClock', clocks, false);
  programs = await api('GET', '/programs');
  table('programTable', programs, [
    ['Programa', p => esc(p.name)], ['Relógio', p => esc(p.clockName ?? (clocks.find(c => c.id === p.clockId) || {}).name)],
    ['Horário', p => `${p.startHour}h – ${p.endHour}h`], ['Dias', p => p.weekdays.map(d => DAYS[dayIndex(d)]).join(', ')],
    ['', (p, i) => btn('edit', i, 'Editar') + ' ' + btn('del', i, 'Excluir')],
  ]);
}

function dayIndex(d) { return typeof d === 'number' ? d : DAY_NAMES.indexOf(d); }

function renderClockItems() {
  const catOptions = c => '<option value=""></option>' + categories.map(x => `<option value="${x.id}" ${x.id === c ? 'selected' : ''}>${esc(x.name)}</option>`).join('');
  table('clockItems', clockItems, [
    ['#', (it, i) => i + 1],
    ['Tipo', (it, i) => `<select data-f="kind" data-i="${i}">` + CLOCK_KINDS.map(k => `<option ${k === it.kind ? 'selected' : ''}>${k}</option>`).join('') + '</select>'],
    ['Categoria', (it, i) => `<select data-f="categoryId" data-i="${i}">${catOptions(it.categoryId)}</select>`],
    ['Pasta', (it, i) => `<input data-f="folderPath" data-i="${i}" value="${esc(it.folderPath)}">`],
    ['Arquivo (id)', (it, i) => `<input data-f="trackId" data-i="${i}" type="number" value="${it.trackId ?? ''}">`],
    ['', (it, i) => btn('up', i, '↑') + btn('remove', i, 'Remover')],
  ]);
}

$('clockItems').addEventListener('change', e => {
  const f = e.target.dataset.f;
  if (!f) return;
  const it = clockItems[Number(e.target.dataset.i)];
  it[f] = f === 'kind' || f === 'folderPath' ? (e.target.value || null) : (e.target.value === '' ? null : Number(e.target.value));
});
onTable('clockItems', {
  up: i => { if (i > 0) { [clockItems[i - 1], clockItems[i]] = [clockItems[i], clockItems[i - 1]]; renderClockItems(); } },
  remove: i => { clockItems.splice(i, 1); renderClockItems(); },
});

function editClock(c) {
  c = c || { id: 0, name: '', colorHex: '#1565c0', items: [] };
  $('clockId').value = c.id;
  $('clockName').value = c.name;
  $('clockColor').value = c.colorHex || '#1565c0';
  clockItems = c.items.map(it => ({ ...it, kind: normalizeKind(it.kind) }));
  renderClockItems();
  $('clockEditor').classList.remove('hidden');
}

// The server may name a clock slot kind in English; the editor offers the names the clock shows.
function normalizeKind(kind) {
  const english = { Category: 'Categoria', Folder: 'Pasta', FixedFile: 'Arquivo', Track: 'Arquivo', Hour: 'HoraCerta', Temperature: 'Temperatura' };
  return english[kind] || kind;
}

$('newClock').onclick = () => editClock(null);
$('cancelClock').onclick = () => $('clockEditor').classList.add('hidden');
$('addItem').onclick = () => { clockItems.push({ kind: 'Categoria', categoryId: categories[0] ? categories[0].id : null }); renderClockItems(); };
$('saveClock').onclick = async () => {
  const clock = {
    id: Number($('clockId').value), name: $('clockName').value, colorHex: $('clockColor').value,
    items: clockItems.map((it, i) => ({ ...it, position: i })),
  };
  const r = await api('PUT', '/clocks', clock);
  $('clockId').value = r.id;
  say('Relógio salvo.');
  loadClocks();
};
onTable('clockTable', {
  edit: i => editClock(clocks[i]),
  del: async i => { if (confirm('Excluir o relógio "' + clocks[i].name + '"?')) { await api('DELETE', '/clocks/' + clocks[i].id); loadClocks(); } },
});

function editProgram(p) {
  p = p || { id: 0, name: '', clockId: clocks[0] ? clocks[0].id : 0, startHour: 0, endHour: 24, weekdays: DAY_NAMES, colorHex: '#2e7d32', enabled: true };
  $('prId').value = p.id;
  $('prName').value = p.name;
  $('prClock').value = p.clockId;
  $('prStart').value = p.startHour;
  $('prEnd').value = p.endHour;
  const days = p.weekdays.map(dayIndex);
  DAYS.forEach((d, i) => { $('prDay' + i).checked = days.includes(i); });
  $('prColor').value = p.colorHex || '#2e7d32';
  $('prEnabled').checked = p.enabled;
  $('programForm').classList.remove('hidden');
}

$('newProgram').onclick = () => editProgram(null);
$('cancelProgram').onclick = () => $('programForm').classList.add('hidden');
onTable('programTable', {
  edit: i => editProgram(programs[i]),
  del: async i => { if (confirm('Excluir o programa "' + programs[i].name + '"?')) { await api('DELETE', '/programs/' + programs[i].id); loadClocks(); } },
});
$('programForm').onsubmit = async e => {
  e.preventDefault();
  const program = {
    id: Number($('prId').value), name: $('prName').value, clockId: Number($('prClock').value),
    startHour: Number($('prStart').value), endHour: Number($('prEnd').value),
    weekdays: DAY_NAMES.filter((d, i) => $('prDay' + i).checked), colorHex: $('prColor').value, enabled: $('prEnabled').checked,
  };
  await api('PUT', '/programs', program);
  $('programForm').classList.add('hidden');
  loadClocks();
};

// ---- auto-fill ----
async function loadAutofill() {
  clocks = await api('GET', '/clocks');
  fillSelect('afClock', clocks, true);
  const s = await api('GET', '/programming');
  $('afEnabled').checked = s.autoFill;
  $('afClock').value = s.defaultClockId ?? '';
}

$('afSave').onclick = async () => {
  await api('PUT', '/programming', { autoFill: $('afEnabled').checked, defaultClockId: num('afClock') });
  say('Programação automática salva.');
};
$('pvLoad').onclick = async () => {
  const rows = await api('GET', '/preview?hours=' + Number($('pvHours').value || 2));
  table('previewTable', rows, [
    ['Início', r => esc(new Date(r.start).toLocaleTimeString())], ['Programa', r => esc(r.program)],
    ['Posição', r => esc(r.slot)], ['Título', r => esc(r.title)], ['Artista', r => esc(r.artist)], ['Duração', r => time(r.durationMs)],
  ]);
};
$('apply').onclick = async () => {
  const r = await api('POST', '/apply');
  say(r.queued + ' item(ns) colocados na lista do ar.');
};

// ---- report ----
let lookups = { clients: [], campaigns: [] };
async function loadReportLookups() {
  lookups = await api('GET', '/reports/lookups');
  fillSelect('rpClient', lookups.clients, true);
  fillCampaigns();
}

function fillCampaigns() {
  const client = num('rpClient');
  fillSelect('rpCampaign', lookups.campaigns.filter(c => client == null || c.clientId === client), true);
}
$('rpClient').onchange = fillCampaigns;

function reportQuery() {
  const p = new URLSearchParams({ kind: $('rpKind').value });
  for (const [k, id] of [['from', 'rpFrom'], ['to', 'rpTo'], ['clientId', 'rpClient'], ['campaignId', 'rpCampaign']]) {
    if ($(id).value) p.set(k, $(id).value);
  }
  return p.toString();
}

// Totals, per-item and per-day figures are shown as the server names them.
function summary(value) {
  if (Array.isArray(value)) {
    if (!value.length) return '<p>(nada)</p>';
    const keys = Object.keys(value[0]);
    return '<table><tr>' + keys.map(k => `<th>${esc(k)}</th>`).join('') + '</tr>'
      + value.map(r => '<tr>' + keys.map(k => `<td>${esc(r[k])}</td>`).join('') + '</tr>').join('') + '</table>';
  }
  if (value && typeof value === 'object') {
    return '<p>' + Object.entries(value).map(([k, v]) => `${esc(k)}: <b>${esc(v)}</b>`).join(' · ') + '</p>';
  }
  return '<p>' + esc(value) + '</p>';
}

$('reportForm').onsubmit = async e => {
  e.preventDefault();
  const r = await api('GET', '/reports/plays?' + reportQuery());
  $('reportBox').innerHTML = '<h4>Totais</h4>' + summary(r.totals) + '<h4>Por item</h4>' + summary(r.byItem)
    + '<h4>Por dia</h4>' + summary(r.byDay)
    + `<h4>Veiculações (${r.count}${r.truncated ? ', limitado' : ''})</h4><table id="entries"></table>`;
  table('entries', r.entries, [
    ['Quando', x => esc(new Date(x.playedAt).toLocaleString())], ['Título', x => esc(x.title)],
    ['Cliente', x => esc(x.client)], ['Campanha', x => esc(x.campaign)], ['Segundos', x => x.durationSec ?? ''], ['Situação', x => esc(x.status)],
  ]);
};
$('rpCsv').onclick = e => { e.preventDefault(); window.location = '/api/v1/reports/plays.csv?' + reportQuery(); };

// ---- tablets (Pad Pro) ----
let devices = [];
async function loadTablets() {
  devices = (await api('GET', '/pad/devices')).filter(d => d.isActive);
  table('padDevices', devices, [
    ['Nome', d => esc(d.deviceName)], ['Modelo', d => esc(d.deviceModel)], ['Perfil', d => esc(d.profileId)],
    ['Pareado em', d => esc(new Date(d.pairedAt).toLocaleString())], ['Visto em', d => esc(new Date(d.lastSeenAt).toLocaleString())],
    ['', (d, i) => btn('revoke', i, 'Revogar')],
  ]);
}

// The tablet reaches the program at the address this page came from.
$('padGenerate').onclick = async () => {
  const r = await api('POST', '/pad/pairing/generate', { profileId: 'default', permissions: { canTrigger: true, canMix: true } });
  $('padCode').textContent = r.pairingCode.code;
  $('padExpiry').textContent = new Date(r.pairingCode.expiry).toLocaleTimeString();
  $('padHost').textContent = location.host;
  $('padQr').src = '/api/v1/pad/pairing/qr/' + encodeURIComponent(r.pairingCode.code);
  $('padPairing').classList.remove('hidden');
};
onTable('padDevices', {
  revoke: async i => { if (confirm('Revogar o tablet "' + devices[i].deviceName + '"?')) { await api('DELETE', '/pad/devices/' + encodeURIComponent(devices[i].deviceId)); loadTablets(); } },
});

start().catch(() => showLogin());
