// Stand-in for the editor server (server.js): answers the launcher's health check and shows
// what it was started with. The real editor is not part of this code.
const http = require("http");

http.createServer((request, response) => {
  if (request.url === "/api/health") {
    response.writeHead(200, { "Content-Type": "application/json" });
    return response.end(JSON.stringify({ app: "jalbetor-site-editor", version: "0.5.0" }));
  }
  const names = ["JALBETOR_EDITOR_DATA_ROOT", "JALBETOR_EDITOR_WORKSPACE", "JALBETOR_GIT_PATH"];
  response.writeHead(200, { "Content-Type": "text/plain" });
  response.end(names.map((name) => name + ": " + (process.env[name] || "not set")).join("\n") + "\n");
}).listen(5180, "127.0.0.1");
