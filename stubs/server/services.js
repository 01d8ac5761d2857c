// Stand-in for the outside web services DalsaLor and CalroRo call, each under the path the code uses:
// the licence API (APIHelper, LicenseHelper, RegisterView: it always refuses), the sign-in portal
// (SyncView: user_authenticate), the OCR key page (Main.cs), the OCR service (OCRSpaceHelper: OCR.space's
// parse/image, real OCR by Debian's tesseract), the ISBN service (IsbnDBHelper: isbndb's book/{isbn},
// answered from books.json beside this file) and the Sparkle update feed (appcast.xml).
const fs = require('fs');
const os = require('os');
const path = require('path');
const { execFile } = require('child_process');

const OCR_KEY = 'stub-ocr-key';

// The licence server never grants a licence: every key is refused, and no answer carries expiry_date.
function refuseLicence(res, send) {
  send(res, 200, { message: 'error', message_title: 'Invalid licence key' });
  return true;
}

function parseBody(body) {
  try { return JSON.parse(body) || {}; } catch (e) { return Object.fromEntries(new URLSearchParams(body)); }
}

// A stable small user id made from the username (FNV-1a, six digits).
function userId(name) {
  let h = 0x811c9dc5;
  for (const b of Buffer.from(name, 'utf8')) { h ^= b; h = Math.imul(h, 0x01000193) >>> 0; }
  return 100000 + (h % 900000);
}

function authenticate(res, body, send) {
  const args = parseBody(body);
  const username = String(args.username ?? '').trim();
  const password = String(args.password ?? '');
  if (username && password) {
    send(res, 200, { message: 'success', message_title: 'Login successful', user_id: userId(username) });
  } else {
    send(res, 200, { message: 'error', message_title: 'Invalid username or password' });
  }
  return true;
}

function ocrRefusal(started, messages) {
  return {
    OCRExitCode: 99,
    IsErroredOnProcessing: true,
    ErrorMessage: messages,
    ProcessingTimeInMilliseconds: String(Date.now() - started),
  };
}

function tesseract(file) {
  return new Promise(resolve => {
    execFile('tesseract', [file, 'stdout', '-l', 'eng'], { maxBuffer: 16 * 1024 * 1024 }, (err, stdout, stderr) =>
      resolve({ err, stdout: String(stdout), stderr: String(stderr) }));
  });
}

async function parseImage(res, body, send) {
  const started = Date.now();
  const form = {};
  for (const [k, v] of new URLSearchParams(body)) form[k.toLowerCase()] = v;
  if (!form.apikey || !form.apikey.trim()) {
    send(res, 200, ocrRefusal(started, ['No API key provided. Please pass a valid apikey parameter.']));
    return true;
  }
  const data = form.base64image || '';
  const m = /^data:[^;,]*;base64,(.*)$/s.exec(data);
  const bytes = m ? Buffer.from(m[1], 'base64') : Buffer.alloc(0);
  if (bytes.length === 0) {
    send(res, 200, ocrRefusal(started, ['Unable to recognize the file type',
      'E216:Unable to detect the file extension, or the file extension is incorrect']));
    return true;
  }
  // The app labels its data image/png but sends JPEG bytes: tesseract reads the content, whatever the name.
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'ocr-'));
  const file = path.join(dir, bytes[0] === 0xff && bytes[1] === 0xd8 ? 'image.jpg' : 'image.png');
  try {
    fs.writeFileSync(file, bytes);
    const r = await tesseract(file);
    const time = String(Date.now() - started);
    if (r.err) {
      const why = (r.stderr.trim().split('\n').pop() || String(r.err.message)).trim();
      send(res, 200, {
        ParsedResults: [{ TextOverlay: { Lines: [], HasOverlay: false, Message: 'Text overlay is not provided as it is not requested' },
          FileParseExitCode: -10, ParsedText: '', ErrorMessage: why, ErrorDetails: '' }],
        OCRExitCode: 3, IsErroredOnProcessing: true, ErrorMessage: [why], ProcessingTimeInMilliseconds: time,
      });
      return true;
    }
    const text = r.stdout.replace(/\f/g, '').trim().split(/\r?\n/).join('\r\n');
    send(res, 200, {
      ParsedResults: [{ TextOverlay: { Lines: [], HasOverlay: false, Message: 'Text overlay is not provided as it is not requested' },
        FileParseExitCode: 1, ParsedText: text ? text + '\r\n' : '', ErrorMessage: '', ErrorDetails: '' }],
      OCRExitCode: 1,
      IsErroredOnProcessing: false,
      ProcessingTimeInMilliseconds: time,
      SearchablePDFURL: 'Searchable PDF not generated as it was not requested.',
    });
    return true;
  } finally {
    fs.rmSync(dir, { recursive: true, force: true });
  }
}

const normIsbn = s => String(s || '').replace(/[^0-9Xx]/g, '').toUpperCase();

function findBook(req, res, url, send) {
  if (!req.headers.authorization && !url.searchParams.get('Authorization')) {
    send(res, 401, { message: 'Unauthorized' });
    return true;
  }
  const isbn = normIsbn(decodeURIComponent(url.pathname.slice('/book/'.length)));
  const { books } = JSON.parse(fs.readFileSync(path.join(__dirname, 'books.json'), 'utf8'));
  const found = books.find(b => isbn && (normIsbn(b.book.isbn) === isbn || normIsbn(b.book.isbn13) === isbn));
  // An unknown ISBN finds nothing: IsbnDBHelper takes "{}" as no book and returns null.
  send(res, 200, found || {});
  return true;
}

function appcast(req, res, send) {
  const v = process.env.STUB_APPCAST_VERSION || '2.0.0';
  const host = `http://${req.headers.host || '127.0.0.1'}`;
  const xml = `<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle" xmlns:dc="http://purl.org/dc/elements/1.1/">
  <channel>
    <title>DalsaLor Changelog</title>
    <link>${host}/appcast.xml</link>
    <description>Most recent changes with links to updates.</description>
    <language>en</language>
    <item>
      <title>Version ${v}</title>
      <sparkle:version>${v}</sparkle:version>
      <sparkle:shortVersionString>${v}</sparkle:shortVersionString>
      <pubDate>Mon, 01 Jan 2024 12:00:00 +0000</pubDate>
      <enclosure url="${host}/downloads/DalsaLor-${v}.dmg" sparkle:version="${v}" sparkle:shortVersionString="${v}" length="0" type="application/octet-stream" />
    </item>
  </channel>
</rss>
`;
  send(res, 200, xml, 'application/xml');
  return true;
}

async function handle(req, res, url, body, send) {
  const p = url.pathname;
  if (req.method === 'POST' && (p === '/index.php/home/check_valid_licencekey2' || p === '/api/verify-licence'))
    return refuseLicence(res, send);
  if (req.method === 'POST' && p === '/index.php/home/user_authenticate') return authenticate(res, body, send);
  if (req.method === 'GET' && p === '/ocr/ocr.php' && url.searchParams.get('app') === 'key') {
    send(res, 200, OCR_KEY);
    return true;
  }
  if (req.method === 'POST' && p === '/parse/image') return parseImage(res, body, send);
  if (req.method === 'GET' && p.startsWith('/book/')) return findBook(req, res, url, send);
  if (req.method === 'GET' && p === '/appcast.xml') return appcast(req, res, send);
  return false;
}

module.exports = { handle };
