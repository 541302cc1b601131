// Stand-in for the preview's bootstrap: reads the settings in its working folder (the payload
// folder) and prints their name with the mode. Settings that don't parse throw, so node exits 1.
import { readFileSync } from "node:fs";

const settings = JSON.parse(readFileSync("garnevia-preview.json", "utf8"));
console.log(`${settings.name}: ${process.argv[2] || "plain start"}`);
