// Stand-in for the Raspberry Pi's sshd (the Pi is a device): a real SSH server on npm's ssh2 that runs nothing.
// Accepts the user and root logins that the settings name (PiUser, PiRoot) and prints each; prints "user: command" for each command
// and answers exit status 0. Usage: node pi-sshd.js [settings.xml]; listens on the settings' SSHAddress, port 22.
const fs = require('fs');
const { Server, utils } = require('ssh2');

const settings = fs.readFileSync(process.argv[2] || '/home/GarravanInterface/Config/GarravanInterface.xml', 'utf8');
const login = (section) => {
  const match = new RegExp(`<${section}>\\s*<user>(.*?)</user>\\s*<password>(.*?)</password>`).exec(settings);
  return { user: match[1], password: match[2] };
};
const logins = [login('PiUser'), login('PiRoot')];
const address = /<SSHAddress>\s*<IP>(.*?)<\/IP>/.exec(settings)[1];

new Server({ hostKeys: [utils.generateKeyPairSync('ed25519').private] }, (client) => {
  let user;
  client.on('authentication', (ctx) => {
    const ok = ctx.method === 'password' && logins.some((l) => l.user === ctx.username && l.password === ctx.password);
    if (!ok) return ctx.reject(['password']);
    user = ctx.username;
    console.log(`${user} logged in`);
    ctx.accept();
  });
  client.on('session', (accept) => {
    accept().on('exec', (acceptExec, reject, info) => {
      const stream = acceptExec();
      console.log(`${user}: ${info.command}`);
      stream.exit(0);
      stream.end();
    });
  });
  client.on('error', () => {});
}).listen(22, address, () => console.log(`sshd listening on ${address}:22`));
