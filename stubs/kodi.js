// Stand-in for Kodi's JSON-RPC HTTP API (GET /jsonrpc?request={json}): not Kodi.
// Prints each method with its params; keeps one audio player (playing or paused, a position in the playlist file it is
// given) that Player.PlayPause and Player.GoTo change and Player.GetActivePlayers and Player.GetItem report.
// Usage: node kodi.js [settings.xml] [playlist.json]; the port is the settings' XBMCAddress Port.
const fs = require('fs');
const http = require('http');
const path = require('path');

const settings = fs.readFileSync(process.argv[2] || '/home/GarravanInterface/Config/GarravanInterface.xml', 'utf8');
const port = Number(/<XBMCAddress>[\s\S]*?<Port>(\d+)<\/Port>/.exec(settings)[1]);
const playlist = JSON.parse(fs.readFileSync(process.argv[3] || path.join(__dirname, 'playlist.json'), 'utf8'));
const player = { playing: false, position: 0 };

function answer(request) {
  const params = request.params || {};
  switch (request.method) {
    case 'Player.PlayPause':
      player.playing = params.play === 'toggle' || params.play === undefined ? !player.playing : params.play;
      return { speed: player.playing ? 1 : 0 };
    case 'Player.GoTo':
      player.position = (player.position + playlist.length + (params.to === 'previous' ? -1 : 1)) % playlist.length;
      return 'OK';
    case 'Player.GetActivePlayers':
      return [{ playerid: 0, playertype: 'internal', type: 'audio' }];
    case 'Player.GetItem': {
      const song = playlist[player.position];
      return { item: { album: song.album, artist: song.artist ? [song.artist] : [], duration: 0, fanart: '', file: song.file, label: song.title,
        thumbnail: '', title: song.title, type: 'song' } };
    }
    case 'GUI.ShowNotification':
      console.log(`notification: ${params.title}: ${params.message}`);
      return 'OK';
    default:
      return 'OK';
  }
}

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  let request;
  try {
    request = JSON.parse(url.searchParams.get('request'));
  } catch (e) {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify({ jsonrpc: '2.0', id: null, error: { code: -32700, message: 'Parse error.' } }));
  }
  const result = answer(request);
  console.log(`${request.method} ${JSON.stringify(request.params || {})} -> ${player.playing ? 'playing' : 'paused'} #${player.position}`);
  res.writeHead(200, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify({ id: request.id, jsonrpc: '2.0', result }));
}).listen(port, '127.0.0.1', () => console.log(`kodi listening on 127.0.0.1:${port}`));
