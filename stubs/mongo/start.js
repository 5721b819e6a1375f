// Stand-in for the MongoDB server: CongoDB, the MongoDB wire-protocol server of
// @push.rocks/smartmongo, listening on 127.0.0.1 (port from MONGO_PORT, 27017 when unset).
import { CongoServer, UpdateEngine } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';

// CongoDB's update clones BSON Binary values (Guids, byte[]) into plain objects, after which the
// driver can't read the document: Binary values are kept as they are.
const deepClone = UpdateEngine.deepClone;
UpdateEngine.deepClone = function (obj) {
  return obj && obj._bsontype === 'Binary' ? obj : deepClone.call(this, obj);
};

const port = Number(process.env.MONGO_PORT || 27017);
const server = new CongoServer({ port, host: '127.0.0.1' });
await server.start();
console.log(`MongoDB stand-in listening on 127.0.0.1:${port}`);

const stop = async () => { await server.stop(); process.exit(0); };
process.on('SIGTERM', stop);
process.on('SIGINT', stop);
