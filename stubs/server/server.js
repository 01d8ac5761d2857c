// Stand-in for the outside web services that DalsaLor, CalroRo and DradeDex name (the licence API,
// the sign-in portal, the OCR key page and OCR service, the ISBN service, the citation server, the
// sync server and the update feed), each under the path the code uses, on 127.0.0.1 only.
// Each module exports handle(req, res, url, body) and returns true when it answered the request.
const http = require('http');

const port = Number(process.env.STUB_PORT || 8765);
const modules = [];
for (const name of ['./services', './citation', './sync']) {
  try { modules.push(require(name)); } catch (e) { if (e.code !== 'MODULE_NOT_FOUND') throw e; }
}

function send(res, status, body, type) {
  res.writeHead(status, { 'Content-Type': type || (typeof body === 'string' ? 'text/plain' : 'application/json') });
  res.end(typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body));
}

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', async () => {
    const url = new URL(req.url, 'http://127.0.0.1');
    const body = Buffer.concat(chunks).toString('utf8');
    console.log(`${req.method} ${url.pathname}`);
    try {
      for (const m of modules) {
        if (await m.handle(req, res, url, body, send)) return;
      }
      send(res, 404, { message: 'not found' });
    } catch (e) {
      console.error(e);
      send(res, 500, { message: String(e.message || e) });
    }
  });
});

server.listen(port, '127.0.0.1', () => console.log(`stub server on http://127.0.0.1:${port}`));
