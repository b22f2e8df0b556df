'use strict';
// The terminal page that TerminalWindow hosts in WebView2 (its messages: src/TerminalWindow.cs).
// Workspaces hold tabs, a tab holds a tree of split panes, and each pane is an xterm.js terminal
// bound to one process of the window. Every text comes from window.deckTexts; chooser.js adds the
// new-tab chooser.

const texts = window.deckTexts ?? {};
const T = (key, ...args) => String(texts[key] ?? key).replace(/\{(\d+)\}/g, (hole, i) => args[i] ?? hole);
const webview = window.chrome?.webview;
const post = message => webview?.postMessage(message);
const uuid = () => crypto.randomUUID();
const $ = id => document.getElementById(id);
// Drops empty fields, so a start or a layout leaf carries only what it has.
const clean = object => Object.fromEntries(Object.entries(object).filter(([, v]) => v != null && v !== ''));

// Sets a node's children, leaving out the empty ones that conditions give.
function fill(node, ...children) {
  node.replaceChildren(...children.flat(Infinity).filter(child => child != null && child !== false && child !== ''));
  return node;
}

function h(tag, props, ...children) {
  const node = document.createElement(tag);
  for (const [key, value] of Object.entries(props ?? {})) {
    if (value == null || value === false) continue;
    if (key.startsWith('on')) node.addEventListener(key.slice(2), value);
    else if (key.includes('-') || key === 'role') node.setAttribute(key, value);
    else node[key] = value;
  }
  return children.length ? fill(node, ...children) : node;
}

const ICONS = {
  plus: 'M8 3v10M3 8h10', close: 'M4.5 4.5l7 7M11.5 4.5l-7 7',
  right: 'M2.5 3.5h11v9h-11zM8 3.5v9', down: 'M2.5 3.5h11v9h-11zM2.5 8h11',
  gear: 'M8 5.5a2.5 2.5 0 1 0 0 5a2.5 2.5 0 1 0 0-5M8 1.5v2M8 12.5v2M1.5 8h2M12.5 8h2M3.4 3.4l1.4 1.4M11.2 11.2l1.4 1.4M3.4 12.6l1.4-1.4M11.2 4.8l1.4-1.4',
};
function icon(name) {
  const svg = document.createElementNS('http://www.w3.org/2000/svg', 'svg');
  svg.setAttribute('viewBox', '0 0 16 16');
  svg.setAttribute('aria-hidden', 'true');
  svg.innerHTML = `<path d="${ICONS[name]}"/>`;
  return svg;
}
// A button with an icon and a tooltip, and a visible text when one is given.
const button = (name, label, onclick, text) => h('button',
  { type: 'button', className: text ? 'text' : 'glyph', title: label, 'aria-label': text ? null : label, onclick },
  name && icon(name), text);

// Titled as DeckSettingsPanel.ConsoleProfiles titles them.
const TITLES = {
  powershell: 'PowerShell', cmd: T('Web_ProfileCmd'), 'claude-new': 'Claude-New', 'claude-resume': 'Claude-Resume',
  'chatgpt-new': 'ChatGPT-New', 'chatgpt-resume': 'ChatGPT-Resume', ssh: 'SSH', sftp: 'SFTP', putty: 'PuTTY',
  scp: 'SCP', ftp: 'FTP',
};
const title = profile => TITLES[profile] ?? profile ?? '';

// The terminal colours, by DeckSettings.TerminalTheme; default follows the page's light or dark.
const THEMES = {
  default: {
    light: { background: '#ffffff', foreground: '#1f1f1f', cursor: '#1f1f1f', selectionBackground: '#add6ff' },
    dark: { background: '#1e1e1e', foreground: '#d4d4d4', cursor: '#d4d4d4', selectionBackground: '#264f78' },
  },
  deck: { background: '#0b1622', foreground: '#cfe6ff', cursor: '#4fc3f7', selectionBackground: '#1f4e79' },
  forest: { background: '#07130a', foreground: '#9cf59c', cursor: '#4cff4c', selectionBackground: '#1d4d1d' },
  ember: { background: '#1c1008', foreground: '#ffd8a8', cursor: '#ff9e3d', selectionBackground: '#5c3310' },
  violet: { background: '#140c22', foreground: '#e4d4ff', cursor: '#c77dff', selectionBackground: '#45286e' },
  graphite: { background: '#0f1418', foreground: '#d0e4ec', cursor: '#7fdbff', selectionBackground: '#2c4450' },
};

let settings = {};
let workspaces = [], current = -1, vertical = false, sidebar = 220, started = false;
let dark = matchMedia('(prefers-color-scheme: dark)').matches;
let shownWorkspaces = '', saving = false;
const byId = new Map();

const isSplit = node => node?.kind === 'split';
const leaves = node => !node ? [] : isSplit(node) ? [...leaves(node.first), ...leaves(node.second)] : [node];
const allPanes = () => workspaces.flatMap(ws => ws.tabs.flatMap(tab => leaves(tab.root)));
const running = pane => pane.state === 'starting' || pane.state === 'running';
const currentTab = () => { const ws = workspaces[current]; return ws?.tabs[ws.tab]; };
const activePane = () => currentTab()?.active;
const untouched = pane => pane.profile === 'chatgpt-new' && !pane.touched;

// A tab is named after its active pane's session once known, else its profile, unless renamed; a
// workspace after its first tab, unless renamed.
function tabName(tab) {
  if (tab.renamed) return tab.name;
  const pane = tab.active ?? leaves(tab.root)[0];
  return pane.state === 'choosing' ? T('Web_NewTab') : pane.sessionName || title(pane.profile);
}
const workspaceName = ws => ws.renamed ? ws.name : ws.tabs.length ? tabName(ws.tabs[0]) : T('Web_NewWorkspace');

// ---- The layout, as TerminalWindow.SaveLayout reads it and init hands it back.

const leaf = pane => pane.state === 'choosing' ? { paneKey: pane.key } : clean({
  paneKey: pane.key, profile: pane.profile, directory: pane.directory, sessionId: pane.sessionId,
  sessionPrefix: pane.sessionPrefix, sessionName: pane.sessionName, host: pane.host, source: pane.source,
  destination: pane.destination, cloudPicker: pane.cloudPicker || null, untouchedChat: untouched(pane) || null,
});

function snapshot() {
  const node = n => isSplit(n)
    ? { kind: 'split', direction: n.direction, ratio: n.ratio, first: node(n.first), second: node(n.second) }
    : leaf(n);
  return {
    version: 1, current, vertical, sidebar,
    workspaces: workspaces.map(ws => ({
      name: workspaceName(ws), renamed: ws.renamed, tab: ws.tab,
      tabs: ws.tabs.map(tab => ({ name: tabName(tab), renamed: tab.renamed, active: tab.active?.key, root: node(tab.root) })),
    })),
  };
}
window.deckSnapshot = snapshot;

// Saves after the current change, once, and tells the window's title bar about the workspaces.
function save() {
  if (!started || saving) return;
  saving = true;
  queueMicrotask(() => {
    saving = false;
    post({ type: 'saveWorkspace', workspace: snapshot() });
    const shown = JSON.stringify({ items: workspaces.map(workspaceName), current, vertical });
    if (shown !== shownWorkspaces) post({ type: 'workspaces', ...JSON.parse(shownWorkspaces = shown) });
  });
}

function restore(layout) {
  const text = value => typeof value === 'string' && value ? value : undefined;
  const node = (n, tab) => {
    if (isSplit(n)) {
      const first = node(n.first, tab), second = node(n.second, tab);
      if (!first || !second) return first ?? second;
      const ratio = Number(n.ratio) > 0 && Number(n.ratio) < 1 ? Number(n.ratio) : .5;
      return { kind: 'split', direction: n.direction === 'down' ? 'down' : 'right', ratio, first, second };
    }
    if (!n || typeof n !== 'object') return null;
    const fields = {};
    for (const key of ['profile', 'directory', 'sessionId', 'sessionPrefix', 'sessionName', 'host', 'source', 'destination'])
      fields[key] = text(n[key]);
    return makePane(tab, { ...fields, key: /^[0-9a-f-]{36}$/i.test(n.paneKey) ? n.paneKey : uuid(),
      cloudPicker: n.cloudPicker === true || undefined, state: fields.profile ? 'idle' : 'choosing' });
  };
  workspaces = [];
  if (layout?.version === 1 && Array.isArray(layout.workspaces)) {
    vertical = layout.vertical === true;
    if (Number(layout.sidebar) > 0) setSidebar(Number(layout.sidebar));
    for (const saved of layout.workspaces) {
      const ws = { name: text(saved?.name) ?? '', renamed: saved?.renamed === true, tabs: [], tab: 0 };
      for (const item of Array.isArray(saved?.tabs) ? saved.tabs : []) {
        const tab = { name: text(item?.name) ?? '', renamed: item?.renamed === true };
        if (!(tab.root = node(item?.root, tab))) continue;
        tab.active = leaves(tab.root).find(pane => pane.key === item.active) ?? leaves(tab.root)[0];
        ws.tabs.push(tab);
      }
      ws.tab = Math.min(Math.max(0, saved?.tab | 0), Math.max(0, ws.tabs.length - 1));
      workspaces.push(ws);
    }
    current = Math.min(Math.max(0, layout.current | 0), workspaces.length - 1);
    started = true;
    render();
    for (const pane of allPanes()) pane.state === 'choosing' ? showChooser(pane) : start(pane);
  } else {
    started = true;
    addWorkspace(settings.defaultProfile || 'powershell');
  }
}

// ---- Panes

const observer = new ResizeObserver(entries => { for (const entry of entries) fit(entry.target.pane); });

function makePane(tab, fields) {
  const pane = { key: uuid(), tab, state: 'idle', touched: false, ...fields };
  pane.screen = h('div', { className: 'screen' });
  pane.bar = h('div', { className: 'status', hidden: true, role: 'status' });
  pane.el = h('section', { className: 'pane', onpointerdown: () => activate(pane), onfocusin: () => activate(pane) },
    pane.screen, pane.bar);
  pane.el.pane = pane;
  const term = pane.term = new Terminal({
    fontFamily: '"Cascadia Mono", "Cascadia Code", Consolas, "DejaVu Sans Mono", monospace', fontSize: 14,
    cursorBlink: true, scrollback: 5000, theme: terminalTheme(),
  });
  pane.fitter = new FitAddon.FitAddon();
  term.loadAddon(pane.fitter);
  term.onData(data => { if (pane.state === 'running') post({ type: 'input', id: pane.id, data }); });
  term.onResize(({ cols, rows }) => { if (pane.state === 'running') post({ type: 'resize', id: pane.id, cols, rows }); });
  term.attachCustomKeyEventHandler(e => {
    if (e.type === 'keydown' && !/^(Control|Shift|Alt|Meta)$/.test(e.key)) pane.touched = true;
    return true;
  });
  // PowerShell and cmd report their folder as ESC ] 9;9;<path> ESC \ (Profiles.Resolve): a split
  // starts there and the layout keeps it.
  term.parser.registerOscHandler(9, data => {
    if (!data.startsWith('9;')) return false;
    const folder = data.slice(2).replace(/^"(.*)"$/, '$1');
    if (folder && folder !== pane.directory) { pane.directory = folder; save(); }
    return true;
  });
  observer.observe(pane.el);
  return pane;
}

// Opens the terminal once its pane is shown, then fits it to the pane.
function fit(pane) {
  if (!pane?.el.isConnected || !pane.el.offsetWidth || !pane.el.offsetHeight) return;
  if (!pane.opened) { pane.term.open(pane.screen); pane.opened = true; }
  try { pane.fitter.fit(); } catch { }
}

function start(pane) {
  byId.delete(pane.id);
  pane.id = uuid();
  byId.set(pane.id, pane);
  pane.state = 'starting';
  pane.newChat = false;
  pane.chooser?.remove();
  pane.chooser = null;
  fit(pane);
  pane.size = [pane.term.cols, pane.term.rows];
  post(clean({
    type: 'start', id: pane.id, paneKey: pane.key, profile: pane.profile, cols: pane.term.cols, rows: pane.term.rows,
    directory: pane.directory, sessionId: pane.sessionId, sessionPrefix: pane.sessionPrefix,
    sessionName: pane.sessionName, untouchedChat: untouched(pane) || null, cloudPicker: pane.cloudPicker || null,
    host: pane.host, source: pane.source, destination: pane.destination,
  }));
  status(pane, T('Web_StateStarting'));
  renderTabs();
  if (pane === activePane()) focusActive();
}

// The line at the foot of a pane: starting, an exit or an error, with Restart once it has ended.
function status(pane, text, restart) {
  pane.bar.hidden = !text;
  fill(pane.bar, h('span', { textContent: text ?? '' }),
    restart && button(null, T('Web_RestartProfile', title(pane.profile)), () => start(pane), T('Web_Restart')),
    text && pane.state !== 'starting' && button('close', T('Web_Close'), () => status(pane)));
}

function dispose(pane) {
  if (running(pane)) post({ type: 'close', id: pane.id });
  byId.delete(pane.id);
  leaveCloud(pane);
  clearTimeout(pane.scan);
  observer.unobserve(pane.el);
  pane.term.dispose();
  pane.state = 'closed';
}

function activate(pane) {
  if (pane.tab.active === pane || pane.state === 'closed') return;
  pane.tab.active = pane;
  for (const other of leaves(pane.tab.root)) other.el.classList.toggle('active', other === pane);
  renderTabs();
}

function focusActive() {
  const pane = activePane();
  if (!pane || $('ask').open) return;
  if (pane.chooser) pane.chooser.querySelector(pane.pick.error ? '.details input' : '[aria-pressed=true]')?.focus();
  else pane.term.focus();
}

// A Codex pane that started without an id watches its screen for the id that Codex prints
// (`Session ID: <id>` in /status). A narrow terminal can cut it short: 20 to 35 characters of hex
// digits and dashes are resolved by the window (TerminalWindow.ValidPrefix).
function watch(pane) {
  clearTimeout(pane.scan);
  pane.scan = setTimeout(() => {
    const buffer = pane.term.buffer.active;
    let text = '';
    for (let y = buffer.viewportY; y < buffer.viewportY + pane.term.rows; y++) {
      const line = buffer.getLine(y);
      if (line) text += (line.isWrapped ? '' : '\n') + line.translateToString(true);
    }
    const found = [...text.matchAll(/Session ID:\s*([0-9a-f-]+)/gi)].pop()?.[1].toLowerCase();
    if (!found || !pane.newChat || found === pane.sessionId) return;
    if (/^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/.test(found)) {
      pane.sessionId = found;
      pane.sessionPrefix = undefined;
      post({ type: 'identity', id: pane.id, paneKey: pane.key, sessionId: found });
      save();
    } else if (found.length >= 20 && found.length < 36 && found !== pane.reported && !pane.sessionId?.startsWith(found)) {
      pane.reported = found;
      post({ type: 'resolveIdentity', id: pane.id, paneKey: pane.key, prefix: found });
    }
  }, 300);
}

// ---- Drawing

function render() {
  document.body.classList.toggle('vertical', vertical);
  const ws = workspaces[current], tab = currentTab();
  fill($('panes'),
    !ws ? empty('Web_NoOpenWorkspaces', 'Web_NewWorkspace', () => command('add'))
      : !tab ? empty('Web_NoOpenTabs', 'Web_NewTab', () => command('newTab'))
        : build(tab.root));
  for (const pane of leaves(tab?.root)) {
    pane.el.classList.toggle('active', pane === tab.active);
    fit(pane);
  }
  renderTabs();
  focusActive();
}

const empty = (text, action, onclick) => h('div', { className: 'empty' },
  h('p', { textContent: T(text) }), button('plus', T(action), onclick, T(action)));

function build(node) {
  if (!isSplit(node)) return node.el;
  const first = build(node.first), second = build(node.second);
  const box = h('div', { className: 'split ' + node.direction });
  box.append(first, divider(node, box, first, second), second);
  return box;
}

// The bar between the two sides of a split, dragged with the pointer or moved with the arrow keys.
function divider(node, box, first, second) {
  const bar = h('div', {
    className: 'divider', tabIndex: 0, role: 'separator', title: T('Web_ResizeBar'), 'aria-label': T('Web_ResizePanes'),
    'aria-orientation': node.direction === 'right' ? 'vertical' : 'horizontal',
  });
  const set = ratio => {
    node.ratio = Math.min(.9, Math.max(.1, ratio));
    first.style.flexGrow = node.ratio;
    second.style.flexGrow = 1 - node.ratio;
    bar.setAttribute('aria-valuenow', Math.round(node.ratio * 100));
  };
  set(node.ratio);
  dragger(bar, e => {
    const r = box.getBoundingClientRect();
    set(node.direction === 'right' ? (e.clientX - r.left) / r.width : (e.clientY - r.top) / r.height);
  });
  bar.onkeydown = e => {
    const step = { ArrowLeft: -1, ArrowUp: -1, ArrowRight: 1, ArrowDown: 1 }[e.key];
    if (step) { e.preventDefault(); set(node.ratio + step * .05); save(); }
  };
  return bar;
}

function dragger(handle, move) {
  handle.onpointerdown = e => {
    e.preventDefault();
    handle.focus();
    handle.setPointerCapture(e.pointerId);
    handle.onpointermove = move;
  };
  handle.onpointerup = handle.onlostpointercapture = () => {
    if (handle.onpointermove) { handle.onpointermove = null; save(); }
  };
}

function setSidebar(width) {
  sidebar = Math.round(Math.min(480, Math.max(140, width)));
  document.body.style.setProperty('--sidebar', sidebar + 'px');
}

function renderTabs() {
  const ws = workspaces[current];
  fill($('tablist'), ...(ws?.tabs ?? []).map((tab, i) => {
    const name = tabName(tab), selected = i === ws.tab;
    const label = h('span', { className: 'name', textContent: name, title: name });
    const rename = () => renameTab(label, tab);
    return h('div', {
      className: 'tab', role: 'tab', tabIndex: selected ? 0 : -1, 'aria-selected': String(selected),
      onclick: () => selectTab(i), ondblclick: rename,
      onkeydown: e => { if (e.key === 'F2') rename(); else if (e.key === 'Enter') selectTab(i); },
    }, label, button('close', T('Web_CloseNamed', name), e => { e.stopPropagation(); closeTab(ws, i); }));
  }));
  $('tablist').querySelector('[aria-selected=true]')?.scrollIntoView({ block: 'nearest', inline: 'nearest' });
  save();
}

// Renames a tab in place; an empty name gives it back its automatic one.
function renameTab(label, tab) {
  const input = h('input', {
    className: 'rename', value: tabName(tab), 'aria-label': T('Web_RenameTab'),
    onclick: e => e.stopPropagation(), ondblclick: e => e.stopPropagation(),
  });
  let done = false;
  const finish = keep => {
    if (done) return;
    done = true;
    if (keep) { tab.name = input.value.trim(); tab.renamed = tab.name !== ''; }
    renderTabs();
    focusActive();
  };
  input.onkeydown = e => {
    e.stopPropagation();
    if (e.key === 'Enter') finish(true); else if (e.key === 'Escape') finish(false);
  };
  input.onblur = () => finish(true);
  label.replaceWith(input);
  input.select();
}

function toast(message) {
  const box = $('toast');
  box.hidden = false;
  fill(box, h('span', { textContent: message }), button('close', T('Web_Close'), () => { box.hidden = true; }));
}

// Asks in a dialog; resolves true (or the field's text, with a field) when accepted, else null.
function ask(message, accept, field, fieldLabel) {
  const dialog = $('ask');
  const input = field != null && h('input', { value: field, 'aria-label': fieldLabel });
  const ok = h('button', { value: 'ok', className: 'primary', textContent: accept });
  fill(dialog, h('form', { method: 'dialog' }, h('p', { textContent: message }),
    input && h('label', { className: 'field' }, h('span', { textContent: fieldLabel }), input),
    h('div', { className: 'buttons' }, ok, h('button', { value: 'cancel', textContent: T('Web_Cancel') }))));
  dialog.returnValue = '';
  dialog.showModal();
  (input || ok).focus();
  if (input) input.select();
  return new Promise(resolve => {
    dialog.onclose = () => {
      resolve(dialog.returnValue === 'ok' ? (input ? input.value : true) : null);
      focusActive();
    };
  });
}

const confirmEnd = panes => {
  const count = panes.filter(running).length;
  return count === 0 || ask(count === 1 ? T('Web_EndOneSession') : T('Web_EndSessions', count), T('Web_Close'));
};

// ---- Workspaces, tabs and panes

function addWorkspace(profile) {
  workspaces.push({ name: '', renamed: false, tabs: [], tab: 0 });
  current = workspaces.length - 1;
  newTab(profile);
}

// A new tab opens the chooser, or a profile at once.
function newTab(profile) {
  const ws = workspaces[current];
  if (!ws) return addWorkspace(profile);
  const tab = { name: '', renamed: false };
  tab.root = tab.active = makePane(tab, profile ? { profile } : { state: 'choosing' });
  ws.tabs.push(tab);
  ws.tab = ws.tabs.length - 1;
  render();
  profile ? start(tab.root) : showChooser(tab.root);
}

function selectTab(i) {
  const ws = workspaces[current];
  if (ws.tab !== i) { ws.tab = i; render(); }
}

function removeTab(ws, tab) {
  const at = ws.tabs.indexOf(tab);
  if (at < 0) return;
  leaves(tab.root).forEach(dispose);
  ws.tabs.splice(at, 1);
  if (ws.tab > at || ws.tab >= ws.tabs.length) ws.tab = Math.max(0, ws.tab - 1);
  render();
}

async function closeTab(ws, i) {
  const tab = ws.tabs[i];
  if (tab && await confirmEnd(leaves(tab.root))) removeTab(ws, tab);
}

async function closeWorkspace(i) {
  const ws = workspaces[i];
  if (!ws || !await confirmEnd(ws.tabs.flatMap(tab => leaves(tab.root)))) return;
  const at = workspaces.indexOf(ws);
  if (at < 0) return;
  ws.tabs.forEach(tab => leaves(tab.root).forEach(dispose));
  workspaces.splice(at, 1);
  if (current > at || current >= workspaces.length) current--;
  if (current < 0 && workspaces.length) current = 0;
  render();
}

async function renameWorkspace(i) {
  const ws = workspaces[i];
  if (!ws) return;
  const name = (await ask(T('Web_RenameWorkspace'), T('Web_Rename'), workspaceName(ws), T('Web_WorkspaceName')))?.trim();
  if (name) { ws.name = name; ws.renamed = true; save(); }
}

const parentOf = (node, child) => !isSplit(node) ? null
  : node.first === child || node.second === child ? node : parentOf(node.first, child) ?? parentOf(node.second, child);

function replace(tab, target, replacement) {
  if (tab.root === target) { tab.root = replacement; return; }
  const parent = parentOf(tab.root, target);
  parent[parent.first === target ? 'first' : 'second'] = replacement;
}

async function closePane(pane) {
  if (running(pane) && !await ask(T('Web_ClosePaneQuestion'), T('Web_ClosePane'))) return;
  const tab = pane.tab, ws = workspaces.find(w => w.tabs.includes(tab));
  if (!ws || pane.state === 'closed') return;
  if (tab.root === pane) { removeTab(ws, tab); return; }
  dispose(pane);
  const parent = parentOf(tab.root, pane), sibling = parent.first === pane ? parent.second : parent.first;
  replace(tab, parent, sibling);
  if (tab.active === pane) tab.active = leaves(sibling)[0];
  render();
}

// A split starts at once with the active pane's profile, folder and fields. A conversation is
// not opened twice: a resumed assistant's split starts a new one.
function split(direction) {
  const pane = activePane();
  if (!pane) return;
  const profile = { 'claude-resume': 'claude-new', 'chatgpt-resume': 'chatgpt-new' }[pane.profile] ?? pane.profile;
  const twin = makePane(pane.tab, pane.state === 'choosing' ? { state: 'choosing' }
    : { profile, directory: pane.directory, host: pane.host, source: pane.source, destination: pane.destination });
  replace(pane.tab, pane, { kind: 'split', direction, ratio: .5, first: pane, second: twin });
  pane.tab.active = twin;
  render();
  twin.state === 'choosing' ? showChooser(twin) : start(twin);
}

function command(name, index) {
  const at = index >= 0 ? index : current, pane = activePane(), ws = workspaces[current];
  switch (name) {
    case 'add': return addWorkspace();
    case 'select': if (workspaces[at] && at !== current) { current = at; render(); } return;
    case 'rename': return renameWorkspace(at);
    case 'close': case 'closeWorkspace': return closeWorkspace(at);
    case 'orientation': vertical = !vertical; return render();
    case 'newTab': return newTab();
    case 'closeTab': return ws && closeTab(ws, ws.tab);
    case 'closePane': return pane && closePane(pane);
    case 'copy': { const text = pane?.term.getSelection(); if (text) post({ type: 'copy', text }); return; }
    case 'paste': if (pane?.state === 'running') post({ type: 'paste', id: pane.id }); return;
    case 'splitRight': return split('right');
    case 'splitDown': return split('down');
  }
}

// The window's menus only show these; the page does them.
const SHORTCUTS = {
  'ctrl+shift+KeyT': 'newTab', 'ctrl+alt+KeyT': 'add', 'ctrl+shift+KeyW': 'closePane', 'ctrl+shift+KeyC': 'copy',
  'ctrl+shift+KeyV': 'paste', 'ctrl+alt+ArrowRight': 'splitRight', 'ctrl+alt+ArrowDown': 'splitDown',
};
window.addEventListener('keydown', e => {
  const name = SHORTCUTS[(e.ctrlKey ? 'ctrl+' : '') + (e.altKey ? 'alt+' : '') + (e.shiftKey ? 'shift+' : '') + e.code];
  if (!name || !started || $('ask').open) return;
  e.preventDefault();
  e.stopPropagation();
  command(name, -1);
}, true);

function terminalTheme() {
  const theme = THEMES[settings.terminalTheme] ?? THEMES.default;
  return theme.light ? (dark ? theme.dark : theme.light) : theme;
}

function applyTheme() {
  document.documentElement.dataset.theme = dark ? 'dark' : 'light';
  const theme = terminalTheme();
  document.documentElement.style.setProperty('--terminal', theme.background);
  for (const pane of allPanes()) pane.term.options.theme = theme;
}

// ---- The window's messages

const handlers = {
  init(m) { settings = m.settings ?? {}; applyTheme(); restore(m.workspace); },
  theme(m) { dark = m.theme === 'dark'; applyTheme(); },
  settingsUpdated(m) { settings = m.settings ?? settings; settingsChanged(); },
  storageError(m) { toast(m.message); },
  workspaceCommand(m) { if (started) command(m.command, m.index ?? -1); },
  started(m) {
    const pane = byId.get(m.id);
    if (!pane) return;
    pane.state = 'running';
    pane.pick = null;
    status(pane);
    pane.directory = m.directory ?? pane.directory;
    if (m.sessionId !== pane.sessionId) pane.sessionName = undefined;
    pane.sessionId = m.sessionId ?? undefined;
    if (pane.sessionId) pane.sessionPrefix = undefined;
    pane.sessionName = m.sessionName ?? pane.sessionName;
    pane.newChat = m.newChat === true;
    const [cols, rows] = pane.size;
    if (cols !== pane.term.cols || rows !== pane.term.rows)
      post({ type: 'resize', id: pane.id, cols: pane.term.cols, rows: pane.term.rows });
    renderTabs();
  },
  output(m) {
    const pane = byId.get(m.id);
    pane?.term.write(m.data ?? '', () => {
      post({ type: 'ack', id: m.id });
      if (pane.newChat) watch(pane);
    });
  },
  exit(m) {
    const pane = byId.get(m.id);
    if (!pane) return;
    byId.delete(m.id);
    pane.state = 'exited';
    pane.newChat = false;
    status(pane, T('Web_ExitedWithCode', m.code), true);
  },
  error(m) {
    const pane = byId.get(m.id);
    if (!pane) return;
    if (pane.state !== 'starting') { status(pane, m.message, pane.state !== 'running'); return; }
    byId.delete(m.id);
    // A refused start goes to the chooser, on the pane's profile, with the window's message by the fields.
    pane.state = 'choosing';
    showChooser(pane, m.message);
    renderTabs();
  },
  metadata(m) {
    const pane = byId.get(m.id);
    if (!pane) return;
    pane.directory = m.directory ?? pane.directory;
    if (m.sessionId && m.sessionId !== pane.sessionId) {
      pane.sessionName = undefined;
      pane.sessionId = m.sessionId;
      pane.sessionPrefix = undefined;
    }
    pane.sessionName = m.sessionName ?? pane.sessionName;
    renderTabs();
  },
  pasteText(m) {
    const pane = byId.get(m.id);
    if (pane && m.text) { pane.touched = true; pane.term.paste(m.text); }
  },
};

window.addEventListener('DOMContentLoaded', () => {
  $('tablist').setAttribute('aria-label', T('Web_SessionTabs'));
  $('actions').setAttribute('aria-label', T('Web_TabActions'));
  $('panes').setAttribute('aria-label', T('Web_TerminalPanes'));
  const sizer = $('sizer');
  sizer.setAttribute('aria-label', T('Web_ResizeSidebar'));
  sizer.title = T('Web_ResizeBar');
  dragger(sizer, e => setSidebar(e.clientX));
  sizer.onkeydown = e => {
    const step = { ArrowLeft: -16, ArrowRight: 16 }[e.key];
    if (step) { setSidebar(sidebar + step); save(); }
  };
  setSidebar(sidebar);
  $('actions').append(button('plus', T('Web_NewTabShortcut'), () => command('newTab')),
    button('right', T('Web_SplitRightTitle'), () => command('splitRight')),
    button('down', T('Web_SplitDownTitle'), () => command('splitDown')));
  applyTheme();
  if (!webview) { fill($('panes'), h('p', { className: 'empty', textContent: T('Web_OpenDeckToRun') })); return; }
  webview.addEventListener('message', e => handlers[e.data?.type]?.(e.data));
  post({ type: 'ready' });
});
