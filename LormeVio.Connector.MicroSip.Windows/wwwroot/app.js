// The connector's own page (/app/): licence, status and the job groups; "?view=settings" shows the
// settings. Every button sends one request to the local API (/api) and shows its JSON answer.
'use strict';

// A group is [title, routes]; a route is [button, method, path, inputs]. Inputs are separated by
// spaces: "name" text, "name:b" check box, "name:n" number, "name:j" JSON, "name:t" long text,
// "name:o" text left out when empty; "?name" goes into the query string, "@name" is the whole
// body, "name=value" starts with that value, and {name} in the path is replaced by the input.
const groups = [
  ['Anrufen und Wählen', [
    ['Wählen', 'POST', '/actions/dial', 'phoneNumber displayName'],
    ['Testwahl', 'POST', '/actions/test-dial', 'phoneNumber'],
    ['Annehmen', 'POST', '/actions/call/answer'],
    ['Abweisen', 'POST', '/actions/call/reject'],
    ['Auflegen', 'POST', '/actions/call/hangup'],
    ['Audio neu verbinden', 'POST', '/actions/call/reconnect-audio'],
    ['Weiterleiten', 'POST', '/actions/call/transfer', 'phoneNumber'],
    ['DTMF senden', 'POST', '/actions/call/dtmf', 'digits'],
    ['Anrufzustand', 'GET', '/call/state'],
  ]],
  ['Anrufprotokoll', [
    ['Testsitzung anlegen', 'POST', '/call-protocol/actions/simulate-session'],
    ['Erfasst setzen', 'POST', '/call-protocol/actions/set-captured', 'sessionId captured:b'],
    ['Texte speichern', 'POST', '/call-protocol/actions/update-text', 'sessionId summaryText:t transcriptText:t protocolText:t'],
    ['Historie anlegen', 'POST', '/call-protocol/actions/history', 'sessionId subject description sendToPortal:b sendToAct:b sendToActWeb:b'],
    ['Wiedervorlage anlegen', 'POST', '/call-protocol/actions/follow-up', 'sessionId subject scheduledForUserId:o priority:o'],
    ['Datensatz öffnen', 'POST', '/call-protocol/actions/open-record', 'sessionId target'],
    ['Einwilligung erteilen', 'POST', '/call-protocol/actions/grant-consent', 'sessionId'],
    ['Transkription starten', 'POST', '/call-protocol/actions/start-transcription', 'sessionId'],
    ['Transkript glätten', 'POST', '/call-protocol/actions/smooth-transcript', 'sessionId'],
    ['Zusammenfassung erstellen', 'POST', '/call-protocol/actions/create-summary', 'sessionId'],
    ['Transkript als Historie', 'POST', '/call-protocol/actions/transcript-history', 'sessionId action:o'],
    ['Transkript als Wiedervorlage', 'POST', '/call-protocol/actions/transcript-follow-up', 'sessionId action:o'],
    ['Angebot erstellen (KI)', 'POST', '/actions/generate-offer', 'sessionId preset=de customerName customerCompany additionalContext:t'],
  ]],
  ['Kontakte und Anruflisten', [
    ['Kontakte zu MicroSIP abgleichen', 'POST', '/actions/sync-contacts'],
    ['Lokale Kontakte abgleichen', 'POST', '/actions/sync-local-contacts'],
    ['Kontakte der gewählten Quelle', 'POST', '/actions/load-selected-contacts'],
    ['Kontaktliste der gewählten Quelle', 'POST', '/actions/load-selected-contact-list'],
    ['Firmenliste der gewählten Quelle', 'POST', '/actions/load-selected-company-list'],
    ['Kontakte für MicroSIP', 'GET', '/selected-contacts'],
    ['Lokale Kontakte', 'GET', '/local-contacts'],
    ['Lokale Kontakte speichern', 'PUT', '/local-contacts', '@contacts:j'],
    ['Private Kontakte', 'GET', '/private-contacts/'],
    ['Privaten Kontakt anlegen', 'POST', '/private-contacts/', 'name number phone mobile email'],
    ['Privaten Kontakt ändern', 'PUT', '/private-contacts/{externalId}', 'externalId name number phone mobile email'],
    ['Privaten Kontakt löschen', 'DELETE', '/private-contacts/{externalId}', 'externalId'],
    ['Anruflisten', 'GET', '/call-lists/'],
    ['Anrufliste zeigen', 'GET', '/call-lists/{listId}', 'listId'],
    ['Anrufliste anlegen', 'POST', '/call-lists/', 'name sourceType sourceDescription items:j'],
    ['Anrufliste umbenennen', 'PATCH', '/call-lists/{listId}', 'listId name'],
    ['Anrufliste löschen', 'DELETE', '/call-lists/{listId}', 'listId'],
    ['Eintrag setzen (open, called, done, skipped)', 'PATCH', '/call-lists/{listId}/items/{itemId}', 'listId itemId status'],
    ['Gruppen einer Quelle (act-local, act-web, portal)', 'GET', '/call-lists/group-sources/{source}/groups', 'source q:o take:n'],
    ['Mitglieder einer Gruppe', 'GET', '/call-lists/group-sources/{source}/groups/{groupId}/members', 'source groupId name'],
  ]],
  ['ACT!', [
    ['ACT! starten', 'POST', '/actions/start-act'],
    ['Systeminfo', 'POST', '/actions/act-system-info'],
    ['Plug-in installieren', 'POST', '/actions/install-act-plugin'],
    ['ACT! testen', 'POST', '/actions/test-act-framework'],
    ['ACT!-SDK testen', 'POST', '/actions/test-act-sdk'],
    ['ACT! Web testen', 'POST', '/actions/test-act-web-settings', 'actWebApiBaseUrl actWebApiDatabase actWebApiUsername actWebApiPassword'],
    ['Historientypen laden', 'POST', '/actions/load-act-history-types'],
    ['SDK: Kontakte', 'POST', '/actions/load-act-sdk-contacts'],
    ['SDK: Kontaktliste', 'POST', '/actions/load-act-sdk-contact-list'],
    ['SDK: Firmenliste', 'POST', '/actions/load-act-sdk-company-list'],
    ['Web: Kontaktliste', 'POST', '/actions/load-act-web-contact-list'],
    ['Web: Firmenliste', 'POST', '/actions/load-act-web-company-list'],
    ['Datensatz in ACT! öffnen', 'POST', '/actions/open-act-contact', 'entityType entityId'],
    ['Nummer suchen und öffnen', 'POST', '/actions/act-local/search-open', 'phoneNumber'],
    ['Kontakthistorie', 'POST', '/actions/load-contact-history', 'contactId:o phoneNumber:o'],
    ['Web: Kontakte zur Nummer', 'POST', '/actions/search-contacts-by-phone', 'phoneNumber'],
    ['Web: Kontakt anlegen', 'POST', '/actions/create-contact', 'firstName lastName company businessPhone mobilePhone emailAddress'],
    ['Lokal: Kontakt anlegen', 'POST', '/actions/create-act-local-contact', 'firstName lastName company businessPhone mobilePhone emailAddress'],
    ['Historien-Warteschlange', 'GET', '/history-queue'],
    ['Eintrag erledigt setzen', 'POST', '/actions/change-history-queue-state', 'historyKey completed:b'],
    ['Warteschlange leeren', 'POST', '/actions/clear-history-queue'],
  ]],
  ['MicroSIP', [
    ['Starten', 'POST', '/actions/start-microsip'],
    ['Neu starten', 'POST', '/actions/restart-microsip'],
    ['Installieren', 'POST', '/actions/install-microsip'],
    ['Installierten Pfad ermitteln', 'POST', '/actions/resolve-microsip-system-path'],
    ['Installationen', 'GET', '/microsip/installations'],
    ['Installationen zusammenführen', 'POST', '/actions/microsip/consolidate'],
    ['Konfigurieren', 'POST', '/actions/configure-microsip'],
    ['Konfigurieren und neu starten', 'POST', '/actions/configure-and-restart-microsip'],
    ['Anrufverlauf', 'GET', '/microsip/call-history'],
    ['Hook melden', 'POST', '/hooks/microsip', 'eventType parameter'],
  ]],
  ['Aufnahmen', [
    ['Aufnahme-Warteschlange', 'GET', '/recording-queue'],
    ['Aufnahmen weiterleiten', 'POST', '/actions/forward-recordings'],
    ['Aufnahme ein/aus', 'POST', '/actions/change-recording-state', 'enabled:b'],
    ['KI-Vorschau', 'POST', '/actions/preview-recording-ai', 'recordingId'],
    ['Aufnahme löschen', 'POST', '/actions/delete-recording', 'recordingId'],
    ['Warteschlange leeren', 'POST', '/actions/clear-recording-queue'],
    ['Alte Audiodateien löschen', 'POST', '/actions/audio-cleanup-run'],
  ]],
  ['Besprechung', [
    ['Zustand', 'GET', '/meeting/status'],
    ['Geräte', 'GET', '/meeting/devices'],
    ['Aufnahme starten', 'POST', '/actions/meeting-start', 'loopbackDeviceId:o microphoneDeviceId:o'],
    ['Aufnahme beenden', 'POST', '/actions/meeting-stop'],
    ['Transkript', 'GET', '/meeting/transcript'],
    ['Aufnahmen', 'GET', '/meeting/recordings'],
    ['Dateien einer Aufnahme', 'GET', '/meeting/recordings/files', 'dir'],
    ['Audiodatei', 'GET', '/meeting/audio', 'dir file'],
    ['Angaben lesen', 'GET', '/meeting/session-info', 'dir'],
    ['Angaben speichern', 'POST', '/meeting/session-info', 'dir subject customerName customerExternalId participants:j'],
    ['Teilnehmer erkennen', 'POST', '/meeting/actions/detect-participants'],
    ['Sprecher gliedern', 'POST', '/meeting/actions/structure-speakers'],
    ['Sprechertext', 'GET', '/meeting/speaker-text', 'dir'],
    ['Transkribieren', 'POST', '/actions/meeting-transcribe', 'dir file consentConfirmed:b'],
    ['Ans Portal senden', 'POST', '/meeting/actions/send-to-portal', 'companyExternalId contactExternalId subject description:t sendToActLocal:b sendToActWeb:b'],
    ['Aufnahme löschen', 'POST', '/actions/meeting-delete', 'path'],
    ['Alle Aufnahmen löschen', 'POST', '/actions/meeting-delete-all'],
  ]],
  ['Bildschirm', [
    ['Ziele', 'GET', '/screen/targets'],
    ['Zustand', 'GET', '/screen/status'],
    ['Aufnahmen', 'GET', '/screen/captures'],
    ['Bildschirmfoto', 'POST', '/actions/screenshot', 'mode=full-desktop targetId:o'],
    ['Bereich aufnehmen', 'POST', '/actions/screen-region-capture'],
    ['Video starten', 'POST', '/actions/screen-record-start', 'mode=full-desktop targetId:o'],
    ['Video beenden', 'POST', '/actions/screen-record-stop'],
    ['Bearbeitetes Bild speichern', 'POST', '/actions/screen-annotate-save', 'imageBase64:t'],
    ['Datei zeigen', 'GET', '/screen/file', 'kind file'],
    ['Analysieren (KI)', 'POST', '/actions/screen-analyze', '?kind ?file'],
    ['Hochladen', 'POST', '/actions/screen-upload', '?kind ?file'],
    ['Umbenennen', 'POST', '/actions/screen-rename', '?kind ?file ?newName'],
    ['Löschen', 'POST', '/actions/screen-delete', '?kind ?file'],
    ['Alte Aufnahmen löschen', 'POST', '/actions/screen-cleanup-run'],
  ]],
  ['Audio', [
    ['Audiogeräte', 'GET', '/config/audio-devices'],
    ['Klingelton testen', 'POST', '/actions/test-ring-signal'],
    ['Einwilligungsansage testen', 'POST', '/actions/test-consent-prompt'],
    ['Audioadapter bauen', 'POST', '/actions/build-virtual-audio-adapter'],
    ['Audioadapter installieren', 'POST', '/actions/install-virtual-audio-adapter', 'enableTestSigning:b'],
    ['Audioadapter entfernen', 'POST', '/actions/uninstall-virtual-audio-adapter'],
  ]],
  ['Updates', [
    ['Bridge: Update suchen', 'POST', '/actions/check-update'],
    ['Bridge: Update installieren', 'POST', '/actions/install-update'],
    ['MicroSIP: Update suchen', 'POST', '/actions/check-microsip-update'],
    ['MicroSIP: Update installieren', 'POST', '/actions/install-microsip-update'],
  ]],
  ['Google und Microsoft', [
    ['Google anmelden', 'POST', '/actions/google-auth'],
    ['Google-Kontakte abrufen', 'POST', '/actions/google-fetch-contacts'],
    ['Microsoft anmelden', 'POST', '/actions/microsoft-auth'],
    ['Microsoft-Kontakte abrufen', 'POST', '/actions/microsoft-fetch-contacts'],
  ]],
  ['Portal und Verbindungen', [
    ['Portal testen', 'POST', '/actions/test-portal'],
    ['Client-Info testen', 'POST', '/actions/test-client-info'],
    ['Client-Info', 'GET', '/portal/client-info'],
    ['Mistral testen', 'POST', '/actions/test-mistral'],
    ['Kontaktquelle testen', 'POST', '/actions/test-directory-source'],
    ['Eine Kontaktquelle testen', 'POST', '/actions/test-directory-source-single', 'source'],
    ['Provisionierung: Stand', 'GET', '/provisioning/status'],
    ['Provisionierung anwenden', 'POST', '/provisioning/apply'],
    ['Nutzungsbedingungen annehmen', 'POST', '/actions/accept-terms'],
    ['Testereignis senden', 'POST', '/actions/publish-sample-event'],
    ['Feedback senden', 'POST', '/feedback', 'category=feedback rating:n subject message:t contactEmail:o allowFollowUp:b'],
    ['App-Fenster öffnen', 'POST', '/actions/open-app-window'],
    ['Im Browser öffnen', 'POST', '/actions/open-in-browser', 'url'],
  ]],
];

const statusGroup = ['Status', [
  ['Status', 'GET', '/status'],
  ['Kurzstatus', 'GET', '/status/quick'],
]];

const settingsGroup = ['Einstellungen: Hilfen', [
  ['TAPI-Leitungen', 'GET', '/config/tapi-lines'],
  ['Audiogeräte', 'GET', '/config/audio-devices'],
  ['ACT!-Telefonfelder', 'GET', '/config/act-phone-fields'],
  ['ACT! Web speichern', 'PUT', '/config/act-web', 'actWebApiBaseUrl actWebApiDatabase actWebApiUsername actWebApiPassword'],
  ['MicroSIP-Profile übernehmen', 'POST', '/actions/import-microsip-profiles'],
  ['Snom-Einstellungen übernehmen', 'POST', '/actions/import-snom-settings', 'xml:t'],
  ['Kontaktquellen-Profile abgleichen', 'POST', '/actions/sync-contact-profiles'],
  ['Design (galsaza, graphite, emerald, midnight)', 'POST', '/ui/theme', 'theme=galsaza'],
]];

const labels = {
  phoneNumber: 'Rufnummer', displayName: 'Name', digits: 'Ziffern', sessionId: 'Sitzung',
  captured: 'erfasst', summaryText: 'Zusammenfassung', transcriptText: 'Transkript', protocolText: 'Protokoll',
  subject: 'Betreff', description: 'Beschreibung', scheduledForUserId: 'für Benutzer', priority: 'Priorität', target: 'Ziel', action: 'Aktion',
  sendToPortal: 'ans Portal', sendToAct: 'an ACT!', sendToActWeb: 'an ACT! Web', sendToActLocal: 'an ACT! lokal',
  preset: 'Vorlage', customerName: 'Kunde', customerCompany: 'Firma', additionalContext: 'Zusatz',
  contacts: 'Kontakte (JSON)', externalId: 'ID', name: 'Name', number: 'Nummer', phone: 'Telefon',
  mobile: 'Mobil', email: 'E-Mail', listId: 'Liste', itemId: 'Eintrag', status: 'Status',
  sourceType: 'Quellart', sourceDescription: 'Quelle', items: 'Einträge (JSON)', source: 'Quelle',
  q: 'Suche', take: 'Anzahl', groupId: 'Gruppe', actWebApiBaseUrl: 'Adresse', actWebApiDatabase: 'Datenbank',
  actWebApiUsername: 'Benutzer', actWebApiPassword: 'Passwort', entityType: 'Art (contact, company)',
  entityId: 'ID', contactId: 'Kontakt', firstName: 'Vorname', lastName: 'Nachname', company: 'Firma',
  businessPhone: 'Telefon', mobilePhone: 'Mobil', emailAddress: 'E-Mail', historyKey: 'Eintrag',
  completed: 'erledigt', eventType: 'Ereignis', parameter: 'Parameter', enabled: 'ein', recordingId: 'Aufnahme',
  loopbackDeviceId: 'Wiedergabegerät', microphoneDeviceId: 'Mikrofon', dir: 'Ordner', file: 'Datei',
  customerExternalId: 'Kunden-ID', participants: 'Teilnehmer (JSON)', consentConfirmed: 'alle haben eingewilligt',
  companyExternalId: 'Firmen-ID', contactExternalId: 'Kontakt-ID', path: 'Pfad', mode: 'Modus',
  targetId: 'Ziel', imageBase64: 'Bild (Base64)', kind: 'Art', newName: 'neuer Name',
  enableTestSigning: 'Testsignierung', category: 'Kategorie', rating: 'Bewertung', message: 'Nachricht',
  contactEmail: 'E-Mail', allowFollowUp: 'Rückfrage erlaubt', url: 'Adresse', xml: 'XML', theme: 'Design',
};

function el(tag, text) {
  const node = document.createElement(tag);
  if (text !== undefined) node.textContent = text;
  return node;
}

function field(spec) {
  const [, where, name, type = '', start] = /^([?@]?)(\w+)(?::(\w))?(?:=(\S*))?$/.exec(spec);
  return { where, name, type, start };
}

function input(f, label) {
  const box = el(f.type === 't' || f.type === 'j' ? 'textarea' : 'input');
  if (f.type === 'b') box.type = 'checkbox';
  else if (f.type === 'n') box.type = 'number';
  else if (!f.type && /(password|secret|apikey|token)$/i.test(f.name)) box.type = 'password';
  if (f.start !== undefined) box.value = f.start;
  const wrap = el('label', ' ' + label + ' ');
  wrap.append(box);
  return [wrap, box];
}

function read(f, box) {
  if (f.type === 'b') return box.checked;
  if (box.value === '') return f.type && f.type !== 't' ? undefined : '';
  if (f.type === 'n') return Number(box.value);
  return f.type === 'j' ? JSON.parse(box.value) : box.value;
}

// Sends one request to the local API and shows the answer in `out`; returns the JSON of a
// successful answer, otherwise null. A 423 is the licence gate: its message comes first.
async function send(method, path, body, out) {
  out.textContent = method + ' /api' + path + ' …';
  let response;
  try {
    response = await fetch('/api' + path, body === undefined ? { method }
      : { method, headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
  } catch (error) {
    out.textContent = 'Die Bridge antwortet nicht: ' + error.message;
    return null;
  }
  const type = response.headers.get('Content-Type') || '';
  const data = type.includes('json') ? await response.json() : null;
  let head = 'HTTP ' + response.status;
  if (response.status === 423) head += ' – ' + data.message;
  else if (response.status === 404 && !type) head += ' – diese Funktion bietet die Bridge nicht an.';
  const text = data !== null ? JSON.stringify(data, null, 2) : type.startsWith('text') ? await response.text() : '';
  out.textContent = head + '\n' + text;
  if (response.ok && type && data === null && !type.startsWith('text')) {
    const link = el('a', 'Datei öffnen');
    link.href = response.url;
    link.target = '_blank';
    out.append(link);
  }
  return response.ok ? data : null;
}

async function run([, method, path], inputs, out) {
  const query = new URLSearchParams();
  let body = method === 'GET' || method === 'DELETE' ? undefined : {};
  try {
    for (const [f, box] of inputs) {
      const value = read(f, box);
      if (path.includes('{' + f.name + '}')) path = path.replace('{' + f.name + '}', encodeURIComponent(value));
      else if (value === undefined) continue;
      else if (f.where === '?' || body === undefined) query.append(f.name, value);
      else if (f.where === '@') body = value;
      else body[f.name] = value;
    }
  } catch (error) {
    out.textContent = 'Eingabe ungültig: ' + error.message;
    return;
  }
  const search = String(query);
  await send(method, path + (search ? '?' + search : ''), body, out);
}

function renderGroup(main, [title, routes]) {
  const section = el('section');
  const out = el('pre');
  section.append(el('h2', title));
  for (const route of routes) {
    const row = el('p');
    const button = el('button', route[0]);
    const inputs = (route[3] ? route[3].split(' ') : []).map(field).map(f => {
      const [wrap, box] = input(f, labels[f.name] || f.name);
      row.append(wrap);
      return [f, box];
    });
    button.onclick = () => run(route, inputs, out);
    row.prepend(button);
    section.append(row);
  }
  section.append(out);
  main.append(section);
  return section;
}

function button(text, onclick) {
  const node = el('button', text);
  node.onclick = onclick;
  return node;
}

async function licenseView(main) {
  const summary = el('p');
  const out = el('pre');
  const show = state => {
    if (!state) return;
    summary.replaceChildren(el('strong', state.isBlocked ? 'Die Bridge ist gesperrt.' : 'Die Bridge ist freigegeben.'),
      ' Lizenzstatus: ' + state.status + '. ' + (state.message || ''));
    if (state.trialDaysRemaining != null) summary.append(' Testphase: noch ' + state.trialDaysRemaining + ' Tage.');
    if (state.checkoutUrl) {
      const link = el('a', 'Abo im Portal abschließen');
      link.href = state.checkoutUrl;
      link.target = '_blank';
      summary.append(' ', link);
    }
  };
  const actions = el('p');
  main.append(el('h2', 'Lizenz'), summary, actions, out);
  actions.append(
    button('Lizenz neu prüfen', async () => show(await send('POST', '/license/refresh', {}, out))),
    ' ', button('Abo abschließen', () => send('POST', '/license/checkout', {}, out)),
    ' ', button('Testphase verlängern', async () => show((await send('POST', '/license/extend-trial', {}, out))?.license)));
  show(await send('GET', '/license/state', undefined, out));
}

async function settingsView(main) {
  const form = el('form');
  const out = el('pre');
  main.append(el('h2', 'Einstellungen'), form, out);
  let fields = [];
  let current = null;
  const fill = settings => {
    current = settings;
    form.replaceChildren();
    fields = Object.entries(settings).map(([name, value]) => {
      const type = typeof value === 'boolean' ? 'b' : typeof value === 'number' ? 'n'
        : value !== null && typeof value === 'object' ? 'j' : '';
      const [wrap, box] = input({ name, type }, name);
      if (type === 'b') box.checked = value;
      else box.value = type === 'j' ? JSON.stringify(value) : value ?? '';
      const row = el('p');
      row.append(wrap);
      form.append(row);
      return [{ name, type }, box];
    });
    form.append(el('button', 'Speichern'));
  };
  form.onsubmit = async event => {
    event.preventDefault();
    const settings = { ...current };
    try {
      for (const [f, box] of fields) {
        const value = read(f, box);
        settings[f.name] = value === '' && current[f.name] === null ? null : value;
      }
    } catch (error) {
      out.textContent = 'Eingabe ungültig: ' + error.message;
      return;
    }
    const saved = await send('PUT', '/config', settings, out);
    if (saved) fill(saved);
  };
  const loaded = await send('GET', '/config', undefined, out);
  if (loaded) fill(loaded);
  renderGroup(main, settingsGroup);
}

const main = document.getElementById('view');
if (new URLSearchParams(location.search).get('view') === 'settings') {
  settingsView(main);
} else {
  licenseView(main);
  renderGroup(main, statusGroup).querySelector('button').click();
  groups.forEach(group => renderGroup(main, group));
}
