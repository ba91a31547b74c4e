// Stand-in for the game's server (Node). It answers what the launcher asks of it:
//   GET /health        {"ok":true,"online":N}, N = game pages served so far
//   GET /?app=1        a game page (each one served counts as a player)
//   GET /news.txt      and GET /client/...  files from the working folder
// Host and port come from WTZ_HOST and WTZ_PORT (default 127.0.0.1:3780).
// A host root (a folder holding this file) is where the launcher starts it; on another
// loopback address it is the official server for news and updates.
const http = require('http');
const fs = require('fs');
const path = require('path');

const host = process.env.WTZ_HOST || '127.0.0.1';
const port = Number(process.env.WTZ_PORT || 3780);
const here = process.cwd();
let online = 0;

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://' + host);
  if (url.pathname === '/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify({ ok: true, online }));
  }
  if (url.pathname === '/') {
    online++;
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end('<!doctype html><title>Who Turned Zombie?</title><h1>Who Turned Zombie?</h1>');
  }
  const file = path.join(here, decodeURIComponent(url.pathname));
  if ((url.pathname === '/news.txt' || url.pathname.startsWith('/client/')) && file.startsWith(here + path.sep)) {
    return fs.readFile(file, (err, data) => {
      res.writeHead(err ? 404 : 200, { 'Content-Type': 'application/octet-stream' });
      res.end(err ? 'not found' : data);
    });
  }
  res.writeHead(404);
  res.end('not found');
}).listen(port, host, () => console.log('game server on http://' + host + ':' + port));
