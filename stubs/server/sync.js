// Stands in for the Dotmim.Sync web server that DradeDex syncs with (the app's `<base>/api/sync`), written
// for the client stub in stubs/Dotmim.Sync, not from Dotmim.Sync's code. State lives in memory only: per
// ClientID, the client scopes it knows, a version counter, and per table the rows by newId with the version
// and scope of their last write (a deleted row stays as a tombstone, data null). A restart forgets everything,
// so a client that synced before is then told it is out of date.
//
// POST /api/sync  {clientId, scopeId, known, lastVersion, mode: "normal"|"reinit",
//                  changes: {Table: [{id, data: "<row JSON text>"|null, dirty}]}}
// answers         {outOfDate, message} or {version, applied: {Table: {upserts, deletes, conflicts}},
//                  changes: {Table: [{id, data}]}}: normal: rows written by others since lastVersion;
//                  reinit: every live row of the ClientID.
const buckets = new Map();

function bucket(clientId) {
  if (!buckets.has(clientId)) buckets.set(clientId, { version: 0, scopes: new Set(), tables: new Map() });
  return buckets.get(clientId);
}

function sync(q) {
  const b = bucket(String(q.clientId));
  const reinit = q.mode === 'reinit';
  const last = reinit ? -1 : Number(q.lastVersion) || 0;
  if (!reinit && q.known && (!b.scopes.has(q.scopeId) || last > b.version)) {
    return { outOfDate: true, message: `The server has no record of scope ${q.scopeId} for ClientID ${q.clientId}` };
  }
  b.scopes.add(q.scopeId);

  const applied = {};
  for (const [table, rows] of Object.entries(q.changes || {})) {
    if (!b.tables.has(table)) b.tables.set(table, new Map());
    const t = b.tables.get(table);
    const count = { upserts: 0, deletes: 0, conflicts: 0 };
    for (const c of rows || []) {
      const cur = t.get(c.id);
      const data = c.data == null ? null : String(c.data);
      if (reinit) {
        if (cur && !c.dirty) continue;                 // unchanged on the client: the server's state stands
      } else if (cur && cur.v > last && cur.origin !== q.scopeId) {
        count.conflicts++;                             // changed here since the client's last sync: server wins
        continue;
      }
      if (data === null && !cur) {                     // unknown here (e.g. after a restart): remember the delete
        t.set(c.id, { v: ++b.version, origin: q.scopeId, data: null });
        continue;
      }
      if (data === null && cur.data === null) continue;              // deleted already
      if (cur && cur.data === data) continue;                        // same row already
      t.set(c.id, { v: ++b.version, origin: q.scopeId, data });
      if (data === null) count.deletes++; else count.upserts++;
    }
    if (count.upserts + count.deletes + count.conflicts) applied[table] = count;
  }

  const changes = {};
  for (const [table, t] of b.tables) {
    const out = [];
    for (const [id, r] of t) {
      if (reinit ? r.data !== null : r.v > last && r.origin !== q.scopeId) out.push({ id, data: r.data });
    }
    if (out.length) changes[table] = out;
  }
  return { outOfDate: false, version: b.version, applied, changes };
}

async function handle(req, res, url, body, send) {
  if (url.pathname.replace(/\/+$/, '') !== '/api/sync') return false;
  if (req.method !== 'POST') {
    send(res, 405, { message: 'POST a sync request to /api/sync' });
    return true;
  }
  let q;
  try { q = JSON.parse(body); } catch (e) { q = null; }
  if (!q || typeof q !== 'object' || !q.clientId || !q.scopeId) {
    send(res, 400, { message: 'a sync request needs JSON with clientId and scopeId' });
    return true;
  }
  send(res, 200, sync(q));
  return true;
}

module.exports = { handle };
