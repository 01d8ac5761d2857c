// Stand-in for the citation server that BibserverCitationService (CalroRo) calls: GET /api/styles,
// GET /api/styles/search?q=, GET /api/cite?... Citations are formatted offline by citation-js
// (@citation-js/core with @citation-js/plugin-csl); the styles offered are the ones plugin-csl bundles.
const { Cite, plugins } = require('@citation-js/core');
require('@citation-js/plugin-csl');

const csl = plugins.config.get('@csl');

// One entry per bundled style, named by the <title> in its CSL XML.
function styleList() {
  return csl.styles.list().map(name => {
    const xml = csl.styles.get(name) || '';
    const m = /<title>([^<]*)<\/title>/.exec(xml);
    return { citationName: m ? m[1].trim() : name, citationShortName: name, citationFile: name + '.csl' };
  });
}

// .NET DateTime.ToString() of whatever culture ran the app: "12/10/2026 5:00:00 PM" (en-US),
// "12/10/2026 17:00:00" (invariant), "10/12/2026 17:00:00" (en-GB), "10.12.2026 17:00:00" (de),
// "2026-12-10 17:00:00" (ISO-like); also a bare year or year-month. Returns CSL date-parts or null.
function parseDate(s) {
  if (!s) return null;
  s = String(s).trim();
  let y, mo, d, m;
  if ((m = /^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})/.exec(s))) { y = +m[1]; mo = +m[2]; d = +m[3]; }
  else if ((m = /^(\d{1,2})([-/.])(\d{1,2})\2(\d{4})/.exec(s))) {
    const a = +m[1], b = +m[3]; y = +m[4];
    if (a > 12) { d = a; mo = b; }                 // day first
    else if (b > 12) { mo = a; d = b; }            // month first
    else if (m[2] === '/') { mo = a; d = b; }      // ambiguous with slashes: en-US / invariant order
    else { d = a; mo = b; }                        // ambiguous with dots or dashes: day first
  }
  else if ((m = /^(\d{4})(?:[-/.](\d{1,2}))?$/.exec(s))) { y = +m[1]; mo = m[2] ? +m[2] : undefined; }
  else {
    const t = Date.parse(s);
    if (isNaN(t)) return null;
    const dt = new Date(t); y = dt.getFullYear(); mo = dt.getMonth() + 1; d = dt.getDate();
  }
  if (!y || y <= 1 || (mo && (mo < 1 || mo > 12)) || (d && (d < 1 || d > 31))) return null; // 1/1/0001 is DateTime.MinValue
  return { 'date-parts': [[y, mo, d].filter(v => v !== undefined)] };
}

const TYPES = { webpage: 'webpage', book: 'book', journal: 'article-journal', 'article-journal': 'article-journal' };

// The query BibserverCitationService builds, as one CSL-JSON item.
function toCsl(q) {
  const item = { id: 'item-1', type: TYPES[(q.get('type') || '').toLowerCase()] || 'webpage', title: q.get('title') || '' };
  for (const k of ['URL', 'publisher', 'publisher-place', 'edition']) if (q.get(k)) item[k] = q.get(k);
  const authors = [];
  for (let i = 0; q.has(`authors[${i}][first]`) || q.has(`authors[${i}][last]`) || q.has(`authors[${i}][full]`); i++) {
    const first = (q.get(`authors[${i}][first]`) || '').trim(), last = (q.get(`authors[${i}][last]`) || '').trim();
    if (first && last) authors.push({ given: first, family: last });
    else if (first || last) authors.push({ literal: first || last });
    else if (q.get(`authors[${i}][full]`)) authors.push({ literal: q.get(`authors[${i}][full]`).trim() });
  }
  if (authors.length) item.author = authors;
  const issued = parseDate(q.get('date')), accessed = parseDate(q.get('accessDate'));
  if (issued) item.issued = issued;
  if (accessed) item.accessed = accessed;
  return item;
}

async function handle(req, res, url, body, send) {
  if (req.method !== 'GET') return false;
  const q = url.searchParams;
  if (url.pathname === '/api/styles') {
    const styles = styleList();
    send(res, 200, { citationStyles: styles, totalStyleCount: String(styles.length) });
    return true;
  }
  if (url.pathname === '/api/styles/search') {
    const term = (q.get('q') || '').trim().toLowerCase();
    send(res, 200, styleList().filter(s => s.citationName.toLowerCase().includes(term) || s.citationShortName.toLowerCase().includes(term)));
    return true;
  }
  if (url.pathname === '/api/cite') {
    let style = (q.get('style') || 'apa').replace(/\.csl$/i, '');
    if (!csl.styles.has(style)) { console.log(`citation: style ${style} is not bundled, using apa`); style = 'apa'; }
    const format = q.get('format') === 'html' ? 'html' : 'text';
    const text = new Cite([toCsl(q)]).format('bibliography', { format, template: style, lang: 'en-US' }).trim();
    // BibserverCitationService keeps response.Substring(2, response.Length - 7): two characters in front
    // and five behind are dropped, so the text goes between `["` and `\n"]` + newline, unescaped.
    res.writeHead(200, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('["' + text + '\\n"]\n');
    return true;
  }
  return false;
}

module.exports = { handle, toCsl, parseDate, styleList };
