'use strict';
// The new-tab chooser, shown in a new tab's pane: the profiles in their groups, the fields and the
// folder a profile needs, the conversation pickers and Codex cloud tasks, and the page's settings.
// Restored panes and splits start without it (deck.js), and come to it when their start is refused.

const GROUPS = [
  ['Web_GroupLocal', ['powershell', 'cmd', 'claude-new', 'claude-resume', 'chatgpt-new', 'chatgpt-resume']],
  ['Web_GroupRemote', ['ssh', 'sftp', 'putty']],
  ['Web_GroupTransfer', ['scp', 'ftp']],
];
// The default console's choices, in DeckSettingsPanel.ConsoleProfiles' order, and its Themes.
const CONSOLES = ['powershell', 'cmd', 'claude-resume', 'claude-new', 'chatgpt-resume', 'chatgpt-new'];
const ASSISTANTS = ['claude-new', 'claude-resume', 'chatgpt-new', 'chatgpt-resume'];
const THEME_TITLES = [['default', T('Web_ThemeDefault')], ['deck', 'Ion Storm'], ['forest', 'Phosphor'],
  ['ember', 'Solar Flare'], ['violet', 'Ultraviolet'], ['graphite', 'Hologram']];
// The fields that the window checks (Profiles.Field) and the button that starts each profile.
const FIELDS = { ssh: ['host'], sftp: ['host'], putty: ['host'], ftp: ['host'], scp: ['source', 'destination'] };
const ACTIONS = { ssh: 'Web_Connect', sftp: 'Web_Connect', putty: 'Web_Connect', ftp: 'Web_Connect', scp: 'Web_RunTransfer' };
const RESUME = ['claude-resume', 'chatgpt-resume'];
const TASK_STATES = { ready: 'Web_CloudTaskReady', pending: 'Web_CloudTaskPending', applied: 'Web_CloudTaskApplied', error: 'Web_CloudTaskError' };

// What each requestId (and browseFolder field) was asked for: {pane, key, profile}.
const requests = new Map();
const folderFor = profile => settings.profiles?.[profile]?.directory || settings.defaultDirectory || '';
const when = value => value ? new Date(value).toLocaleString(undefined, { dateStyle: 'medium', timeStyle: 'short' }) : '';
const note = (key, className = 'note') => h('p', { className, textContent: T(key) });
const cloudChoice = c => c.profile === 'claude-resume' && c.location === 'cloud';

// A pane whose start was refused keeps its profile, folder and fields, with the window's error.
function showChooser(pane, error) {
  const c = pane.pick ??= {
    profile: pane.profile || settings.defaultProfile || 'powershell', folder: pane.directory ?? '',
    edited: !!pane.directory, host: pane.host ?? '', source: pane.source ?? '', destination: pane.destination ?? '',
    id: pane.sessionId ?? '', location: pane.cloudPicker ? 'cloud' : 'local', errors: {}, drafts: {},
  };
  if (error) c.error = error;
  if (!c.edited) c.folder = folderFor(c.profile);
  pane.chooser?.remove();
  pane.chooser = h('form', {
    className: 'chooser', onsubmit: e => {
      e.preventDefault();
      // Enter in a folder or a setting commits that field rather than starting the pane.
      const field = document.activeElement;
      if (field === c.folderInput || c.settingsBox.contains(field)) field.blur(); else launch(pane);
    },
  });
  pane.el.append(pane.chooser);
  status(pane);
  drawChooser(pane);
  if (pane === activePane()) focusActive();
}

function drawChooser(pane) {
  const c = pane.pick, profile = c.profile;
  const field = (key, label, hint) => h('label', { className: 'field' }, h('span', { textContent: T(label) }),
    h('input', { value: c[key], placeholder: hint && T(hint), oninput: e => { c[key] = e.target.value; } }));
  c.folderInput = h('input', {
    value: c.folder, placeholder: T('Web_FolderPathHint'),
    oninput: e => { c.folder = e.target.value; c.edited = true; },
    onchange: () => sessions(pane),
  });
  c.sessionsBox = RESUME.includes(profile) && !cloudChoice(c) && h('section', { className: 'sessions' });
  c.cloudBox = profile.startsWith('chatgpt-') && h('section', { className: 'cloud' });
  c.settingsBox = h('div', { className: 'settings' });
  const action = cloudChoice(c) ? T('Web_Open') : RESUME.includes(profile) ? T('Web_Resume')
    : ACTIONS[profile] ? T(ACTIONS[profile]) : T('Web_OpenProfile', title(profile));
  fill(pane.chooser,
    h('header', {}, h('h2', { textContent: T('Web_ChooseProfile') }),
      button('gear', T('Web_Settings'), () => post({ type: 'openSettings' }), T('Web_Settings'))),
    h('div', { className: 'columns' },
      h('div', { className: 'profiles', role: 'group', 'aria-label': T('Web_Profile') }, GROUPS.map(([group, ids]) => [
        h('h3', { textContent: T(group) }),
        ids.map(id => h('button', {
          type: 'button', className: 'profile', textContent: title(id), 'aria-pressed': String(id === profile),
          onclick: () => choose(pane, id),
        })),
      ])),
      h('div', { className: 'details' },
        profile === 'ftp' ? [field('host', 'Web_FieldFtpHost'), note('Web_HintFtpHost', 'hint')]
          : FIELDS[profile]?.[0] === 'host' ? field('host', 'Web_FieldHostOrSession', 'Web_HintHostOrSession')
            : profile === 'scp' && [field('source', 'Web_FieldSource'), field('destination', 'Web_FieldDestination')],
        h('label', { className: 'field' }, h('span', { textContent: T('Web_WorkingFolder') }),
          h('div', { className: 'row' }, c.folderInput, h('button', {
            type: 'button', textContent: T('Web_BrowseFolder'),
            onclick: () => browse(pane, { key: 'folder' }, c.folder),
          }))),
        profile === 'claude-resume' && h('fieldset', { className: 'location' },
          h('legend', { textContent: T('Web_SessionLocation') }),
          [['local', 'Web_ThisComputer'], ['cloud', 'Web_CloudTasks']].map(([value, text]) => h('label', {},
            h('input', {
              type: 'radio', name: 'location-' + pane.key, value, checked: c.location === value,
              onchange: () => { c.location = value; c.error = ''; drawChooser(pane); },
            }), T(text)))),
        c.sessionsBox,
        c.sessionsBox && h('label', { className: 'field' }, h('span', { textContent: T('Web_EnterSessionUuid') }),
          h('input', { value: c.id, 'aria-label': T('Web_ConversationId'), oninput: e => { c.id = e.target.value; } })),
        c.error && h('p', { className: 'error', role: 'alert', textContent: c.error }),
        h('div', { className: 'row' }, h('button', { className: 'primary', textContent: action })),
        c.cloudBox)),
    c.settingsBox);
  sessions(pane);
  drawCloud(pane);
  drawSettings(pane);
}

function choose(pane, profile) {
  const c = pane.pick;
  if (!profile.startsWith('chatgpt-')) leaveCloud(pane);
  c.profile = profile;
  c.error = '';
  if (!c.edited) c.folder = folderFor(profile);
  drawChooser(pane);
  pane.chooser.querySelector('[aria-pressed=true]').focus();
}

// Starts the chosen profile with its fields and folder; a typed conversation id must be a UUID.
function launch(pane, chosen) {
  const c = pane.pick, profile = c.profile;
  if (RESUME.includes(profile) && !chosen && !cloudChoice(c)) {
    const id = c.id.trim();
    if (!/^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/i.test(id) || /^[0-]+$/.test(id)) {
      c.error = T(id ? 'Web_EnterSessionId' : 'Web_EnterValue');
      return drawChooser(pane);
    }
    chosen = { sessionId: id };
  }
  leaveCloud(pane);
  Object.assign(pane, {
    profile, directory: c.folder.trim() || undefined, host: undefined, source: undefined, destination: undefined,
    sessionId: undefined, sessionPrefix: undefined, sessionName: undefined, cloudPicker: cloudChoice(c) || undefined,
  }, Object.fromEntries((FIELDS[profile] ?? []).map(key => [key, c[key]])), chosen);
  c.error = '';
  start(pane);
}

function browse(pane, request, path) {
  const field = uuid();
  requests.set(field, { pane, ...request });
  post({ type: 'browseFolder', field, path });
}

// ---- Conversations on this computer

// Lists the conversations of the chosen folder, unless they are listed already.
function sessions(pane) {
  const c = pane.pick;
  if (!c.sessionsBox) return;
  const of = c.profile + '\n' + c.folder.trim();
  if (c.list?.of !== of) {
    const requestId = uuid();
    c.list = { of, requestId };
    requests.set(requestId, { pane });
    post(clean({ type: 'listSessions', profile: c.profile, requestId, directory: c.folder.trim() }));
  }
  const list = c.list, found = list.sessions;
  fill(c.sessionsBox, h('h3', { textContent: T('Web_LocalSessions') }),
    !found ? note('Web_LoadingSessions')
      : list.message ? [h('p', { className: 'error', textContent: list.message }),
        button(null, T('Web_TryAgain'), () => { c.list = null; sessions(pane); }, T('Web_TryAgain'))]
        : !found.length ? note('Web_NoSavedSessions')
          : h('ul', { className: 'list', 'aria-label': T('Web_SelectConversation') },
            [...found].sort((a, b) => (Date.parse(b.updatedAt) || 0) - (Date.parse(a.updatedAt) || 0)).map(s => h('li', {},
              h('button', { type: 'button', onclick: () => launch(pane, { sessionId: s.id, sessionName: s.name || undefined }) },
                h('span', { textContent: s.name || T('Web_UntitledConversation') }),
                h('time', { textContent: when(s.updatedAt) }))))));
}

// ---- Codex cloud tasks

function browseCloud(pane, cursor) {
  const c = pane.pick;
  if (!cursor) {
    leaveCloud(pane);
    c.cloud = { requestId: uuid(), items: [] };
    requests.set(c.cloud.requestId, { pane });
  }
  c.cloud.loading = true;
  c.cloud.message = null;
  post(clean({ type: 'listCloudSessions', requestId: c.cloud.requestId, cursor }));
  drawCloud(pane);
}

function leaveCloud(pane) {
  const cloud = pane.pick?.cloud;
  if (!cloud) return;
  post({ type: 'cancelCloudSessions', requestId: cloud.requestId });
  requests.delete(cloud.requestId);
  pane.pick.cloud = null;
}

function drawCloud(pane) {
  const c = pane.pick, cloud = c.cloud, box = c.cloudBox;
  if (!box) return;
  const head = h('h3', { textContent: T('Web_CloudTasks') });
  if (!cloud) {
    fill(box, head, button(null, T('Web_BrowseCloud'), () => browseCloud(pane), T('Web_BrowseCloud')));
    return;
  }
  const open = task => {
    cloud.opening = { id: task.id, text: T('Web_OpeningInCodex') };
    post({ type: 'openCloudSession', requestId: cloud.requestId, id: task.id });
    drawCloud(pane);
  };
  fill(box, h('header', {}, head, button('close', T('Web_Close'), () => { leaveCloud(pane); drawCloud(pane); })),
    cloud.items.length ? h('ul', { className: 'list', 'aria-label': T('Web_SelectTask') }, cloud.items.map(task => h('li', {},
      h('button', { type: 'button', title: T('Web_OpenInCodex'), onclick: () => open(task) },
        h('span', { textContent: task.name || T('Web_UntitledTask') }),
        h('span', { className: 'badge', textContent: TASK_STATES[String(task.status).toLowerCase()] ? T(TASK_STATES[String(task.status).toLowerCase()]) : task.status ?? '' }),
        h('time', { textContent: when(task.updatedAt) })),
      cloud.opening?.id === task.id && h('p', { className: 'note', role: 'status', textContent: cloud.opening.text }))))
      : !cloud.loading && !cloud.message && note('Web_NoCloudTasks'),
    cloud.loading && note(cloud.items.length ? 'Web_LoadingMoreTasks' : 'Web_LoadingSessions'),
    cloud.message && [h('p', { className: 'error', textContent: cloud.message }),
      button(null, T('Web_TryAgain'), () => browseCloud(pane, cloud.items.length ? cloud.next : null), T('Web_TryAgain'))],
    !cloud.loading && !cloud.message && cloud.next && button(null, T('Web_LoadMore'), () => browseCloud(pane, cloud.next), T('Web_LoadMore')));
}

// ---- The page's settings

function saveSetting(pane, field, value, profile) {
  const requestId = uuid(), key = field + (profile ? ' ' + profile : '');
  pane.pick.drafts[key] = value;
  requests.set(requestId, { pane, key });
  post({ type: 'saveSetting', requestId, field, ...(profile ? { profile } : {}), value });
}

function drawSettings(pane) {
  const c = pane.pick, box = c.settingsBox;
  const value = (key, saved) => key in c.errors ? c.drafts[key] : saved;
  const error = key => c.errors[key] && h('p', { className: 'error', role: 'alert', textContent: c.errors[key] });
  const select = (field, options) => h('select', { onchange: e => saveSetting(pane, field, e.target.value) },
    options.map(([id, name]) => h('option', { value: id, textContent: name, selected: id === value(field, settings[field]) })));
  const folder = (field, saved, profile, browseLabel, label) => {
    const key = field + (profile ? ' ' + profile : '');
    return h('div', { className: 'row' },
      h('input', { value: value(key, saved) ?? '', placeholder: T('Web_FolderPathHint'), 'aria-label': label,
        onchange: e => saveSetting(pane, field, e.target.value, profile) }),
      h('button', { type: 'button', textContent: T('Web_BrowseFolder'), title: browseLabel,
        onclick: () => browse(pane, { key: field, profile }, value(key, saved)) }));
  };
  const row = (label, ...parts) => h('label', { className: 'field' }, h('span', { textContent: label }), parts);
  fill(box,
    row(T('Web_DefaultConsole'), select('defaultProfile', CONSOLES.map(id => [id, title(id)])), error('defaultProfile')),
    row(T('Web_StartupFolder'), folder('defaultDirectory', settings.defaultDirectory, null, T('Web_BrowseStartupFolder'), T('Web_StartupFolder')),
      error('defaultDirectory')),
    row(T('Web_TerminalTheme'), select('terminalTheme', THEME_TITLES), error('terminalTheme')),
    ASSISTANTS.map(id => h('div', { className: 'field assistant' }, h('span', { textContent: title(id) }),
      folder('directory', settings.profiles?.[id]?.directory, id, T('Web_BrowseFolder'), title(id) + ' · ' + T('Web_WorkingFolder')),
      h('label', { className: 'check' }, h('input', {
        type: 'checkbox', checked: value('bypassPermissions ' + id, settings.profiles?.[id]?.bypassPermissions) === true,
        onchange: e => saveSetting(pane, 'bypassPermissions', e.target.checked, id),
      }), T(id.startsWith('claude-') ? 'Web_ClaudeBypass' : 'Web_CodexBypass')),
      error('directory ' + id), error('bypassPermissions ' + id))));
}

// New settings: the terminal colours, and each chooser's settings and untouched folder.
function settingsChanged() {
  applyTheme();
  for (const pane of allPanes()) {
    const c = pane.pick;
    if (!pane.chooser || !c) continue;
    if (!c.edited && c.folder !== folderFor(c.profile)) {
      c.folderInput.value = c.folder = folderFor(c.profile);
      sessions(pane);
    }
    drawSettings(pane);
  }
}

Object.assign(handlers, {
  sessionList(m) {
    const pane = requests.get(m.requestId)?.pane, list = pane?.pick?.list;
    requests.delete(m.requestId);
    if (list?.requestId !== m.requestId || !pane.chooser) return;
    list.sessions = m.sessions ?? [];
    list.message = m.message;
    sessions(pane);
  },
  cloudSessionList(m) {
    const pane = requests.get(m.requestId)?.pane, cloud = pane?.pick?.cloud;
    if (cloud?.requestId !== m.requestId) return;
    cloud.items.push(...m.sessions ?? []);
    cloud.next = m.nextCursor;
    cloud.message = m.message;
    cloud.loading = false;
    drawCloud(pane);
  },
  openCloudSessionResult(m) {
    const pane = requests.get(m.requestId)?.pane, cloud = pane?.pick?.cloud;
    if (cloud?.requestId !== m.requestId || cloud.opening?.id !== m.id) return;
    cloud.opening.text = m.message || T('Web_OpenedInCodex');
    drawCloud(pane);
  },
  settingsSaved(m) {
    const asked = requests.get(m.requestId);
    requests.delete(m.requestId);
    if (asked?.pane.pick) delete asked.pane.pick.errors[asked.key];
    settings = m.settings ?? settings;
    settingsChanged();
  },
  settingsError(m) {
    const asked = requests.get(m.requestId);
    requests.delete(m.requestId);
    if (!asked?.pane.pick || !asked.pane.chooser) return;
    asked.pane.pick.errors[asked.key] = m.message;
    drawSettings(asked.pane);
  },
  folderChosen(m) {
    const asked = requests.get(m.field);
    requests.delete(m.field);
    const c = asked?.pane.pick;
    if (!c || !asked.pane.chooser || !m.path) return;
    if (asked.key !== 'folder') { saveSetting(asked.pane, asked.key, m.path, asked.profile); return; }
    c.folderInput.value = c.folder = m.path;
    c.edited = true;
    sessions(asked.pane);
  },
});
