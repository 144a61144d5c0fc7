// Stand-in for the OpenBM gateway and the car's I-Bus behind it (a device): not the real gateway.
// 127.0.0.1:4287 takes a client's hello and answers the new port it listens on; on that port the client is on the bus.
// Every message a client sends goes to every other client and is printed as one line: "src dst data..." in hex.
// A line of hex written to 127.0.0.1:4288 ("80 BF 11 01") is put on the bus as the car sending it.
const net = require('net');

const HEADER = 8;
const clients = new Set();
const hex = (bytes) => [...bytes].map((b) => b.toString(16).toUpperCase().padStart(2, '0')).join(' ');
const frame = (src, dst, data) => Buffer.concat([Buffer.from([src, dst, data.length, 0, 0, 0, 0, 0]), Buffer.from(data)]);

function broadcast(from, message) {
  for (const client of clients) {
    if (client !== from) client.write(message);
  }
}

function onBus(socket, port) {
  console.log(`connected on port ${port}`);
  clients.add(socket);
  let buffer = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    buffer = Buffer.concat([buffer, chunk]);
    while (buffer.length >= HEADER && buffer.length >= HEADER + buffer[2]) {
      const [src, dst, len] = buffer;
      const data = buffer.subarray(HEADER, HEADER + len);
      buffer = buffer.subarray(HEADER + len);
      if (len === 0) {
        if (src === 0x63 && dst === 0x74) socket.end(); // 'ct': disconnect; 'hi' and pings (AA AA) are ignored
        continue;
      }
      console.log(hex([src, dst, ...data]));
      broadcast(socket, frame(src, dst, data));
    }
  });
  socket.on('close', () => clients.delete(socket));
  socket.on('error', () => clients.delete(socket));
}

net.createServer((socket) => {
  socket.once('data', (hello) => {
    if (hello[0] !== 0x68 || hello[1] !== 0x69) return socket.destroy();
    const bus = net.createServer((busSocket) => { bus.close(); onBus(busSocket, port); });
    let port;
    bus.listen(0, '127.0.0.1', () => {
      port = bus.address().port;
      console.log(`hello -> port ${port}`);
      socket.end(Buffer.from([0x68, 0x69, 0, 0, port & 0xff, port >> 8, 0, 0]));
    });
  });
  socket.on('error', () => {});
}).listen(4287, '127.0.0.1', () => console.log('gateway listening on 127.0.0.1:4287, the car on 127.0.0.1:4288'));

net.createServer((socket) => {
  let text = '';
  socket.on('data', (chunk) => {
    text += chunk;
    const lines = text.split('\n');
    text = lines.pop();
    for (const line of lines.map((l) => l.trim()).filter(Boolean)) {
      const [src, dst, ...data] = line.split(/\s+/).map((b) => parseInt(b, 16));
      broadcast(null, frame(src, dst, data));
    }
  });
  socket.on('error', () => {});
}).listen(4288, '127.0.0.1');
