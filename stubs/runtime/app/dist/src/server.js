// Stand-in for the product's MCP server: answers JSON-RPC POSTs on /mcp at 127.0.0.1:BRIDEMEX_PORT.
// tools/list gets the tools array; any other method gets a JSON-RPC error.
const http = require('node:http');

const tools = [{ name: 'echo', description: 'Returns its text argument.', inputSchema: { type: 'object', properties: { text: { type: 'string' } } } }];
const port = Number(process.env.BRIDEMEX_PORT);

http.createServer((request, response) => {
  if (request.method !== 'POST' || request.url !== '/mcp') {
    response.writeHead(404).end();
    return;
  }
  let body = '';
  request.on('data', (chunk) => { body += chunk; });
  request.on('end', () => {
    let answer;
    try {
      const call = JSON.parse(body);
      answer = call.method === 'tools/list'
        ? { jsonrpc: '2.0', id: call.id ?? null, result: { tools } }
        : { jsonrpc: '2.0', id: call.id ?? null, error: { code: -32601, message: `Method not found: ${call.method}` } };
    } catch {
      answer = { jsonrpc: '2.0', id: null, error: { code: -32700, message: 'Parse error' } };
    }
    response.writeHead(200, { 'content-type': 'application/json' }).end(JSON.stringify(answer));
  });
}).listen(port, '127.0.0.1', () => console.log(`MCP server listening on 127.0.0.1:${port}`));
