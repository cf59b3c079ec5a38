// Stand-in for the editor server: answers the launcher's health check, and any other page with the
// folders it was started with. The real editor is not part of this code.
require("http").createServer((request, response) => {
  if (request.url === "/api/health")
    return response.end(JSON.stringify({ app: "jalbetor-site-editor", version: "0.5.0" }));
  response.end(["JALBETOR_EDITOR_DATA_ROOT", "JALBETOR_EDITOR_WORKSPACE", "JALBETOR_GIT_PATH"]
    .map((name) => name + ": " + (process.env[name] || "not set") + "\n").join(""));
}).listen(5180, "127.0.0.1");
