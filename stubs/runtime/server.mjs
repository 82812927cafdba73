// A stand-in for the trial's runtime, whose source is not part of this project. It records its pid in the
// process.json that Setup's RefuseMixedRuntimeUpdate reads, then stays running until it is closed.
import fs from "node:fs";
import os from "node:os";
import path from "node:path";

const folder = path.join(process.env.LOCALAPPDATA || path.join(os.homedir(), ".local", "share"), "CAPA", "Governance Trial");
fs.mkdirSync(folder, { recursive: true });
fs.writeFileSync(path.join(folder, "process.json"), JSON.stringify({ pid: process.pid }));
setInterval(() => {}, 1 << 30);
