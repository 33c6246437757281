// Stand-in for the ShutterVault Server's library-info tool; that server is another program and
// not part of this project. Usage: node library-info.js <folder> [--count]
// Prints {isBackup, devices: [{name}], lastBackupAt, photoCount (only with --count), readError
// (only when the records can't be read)}, from the folder's records as server.js keeps them.
'use strict';
const fs = require('fs');
const path = require('path');
const { readRecords, listMedia, lastEnded, displayName, list } = require('../server.js');

const folder = process.argv[2];
if (!folder) {
  console.error('usage: node library-info.js <folder> [--count]');
  process.exit(2);
}
const has = (...parts) => fs.existsSync(path.join(folder, ...parts));

// The same test as the Hub's PeopleService.IsBackupFolder.
const isBackup = ['.shuttervault', '.homevault'].some((d) => has(d, 'server-secrets.json') || has(d, 'app.db'))
  || (has('server-secrets.json') && (has('app.db') || has('db.sqlite')));

const out = { isBackup, devices: [], lastBackupAt: null };
try {
  const dirs = ['.shuttervault', '.homevault', ''];
  const records = dirs.find((d) => has(d, 'app.db'));
  if (records !== undefined) {
    const rec = readRecords(path.join(folder, records, 'app.db'));
    out.devices = list(rec.devices).map((d) => ({ name: displayName(d) }));
    out.lastBackupAt = lastEnded(list(rec.runs));
  } else if (dirs.some((d) => has(d, 'db.sqlite'))) {
    throw new Error('records in db.sqlite cannot be read by this stand-in');
  }
} catch (e) {
  out.readError = e.message;
}
if (process.argv.includes('--count')) out.photoCount = listMedia(folder).length;
console.log(JSON.stringify(out));
