// Stand-in for the app's local web server that the installer puts beside the launcher. It
// serves only what the launcher uses: the health check, the live desk and the projector page.
const http = require("http");

const pages = {
  "/": "<!DOCTYPE html><title>Live desk</title><h1>Live desk</h1>",
  "/projector.html": "<!DOCTYPE html><title>Projector</title><h1>Projector</h1>"
};

const server = http.createServer((request, response) => {
  if (request.method === "GET" && request.url === "/api/health") {
    response.writeHead(200, { "Content-Type": "application/json" });
    response.end(JSON.stringify({
      app: "Scripture Stage",
      instance: process.env.SCRIPTURE_DESKTOP_INSTANCE
    }));
  } else if (request.method === "GET" && pages.hasOwnProperty(request.url)) {
    response.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    response.end(pages[request.url]);
  } else {
    response.writeHead(404);
    response.end();
  }
});
server.listen(Number(process.env.SCRIPTURE_PORT), "127.0.0.1");

// The launcher closes stdin to stop the server. server.close() would wait for the browser's
// keep-alive connections, so the process exits by itself.
if (process.argv.includes("--desktop")) {
  process.stdin.on("end", () => process.exit(0));
  process.stdin.resume();
}
