// Stand-in for the product's public relay agent: checks the device credential with the gateway at
// start and every 5 s. A 401 ends it with exit code 3; the first 2xx connects it and it lists the
// local MCP tools once.
const gatewayUrl = process.env.BRIDEMEX_GATEWAY_URL;
let connected = false;

async function check() {
  try {
    const response = await fetch(`${gatewayUrl}/device/relay`, { headers: { Authorization: `Device ${process.env.BRIDEMEX_DEVICE_TOKEN}` } });
    if (response.status === 401) {
      console.error('Gateway rejected the device credential.');
      process.exit(3);
    }
    if (!response.ok || connected) return;
    connected = true;
    console.log(`Relay connected to ${gatewayUrl}.`);
    const mcp = await fetch(process.env.BRIDEMEX_LOCAL_MCP_URL, {
      method: 'POST',
      headers: { 'content-type': 'application/json' },
      body: JSON.stringify({ jsonrpc: '2.0', id: 1, method: 'tools/list', params: {} }),
    });
    console.log(`Local MCP offers ${(await mcp.json()).result.tools.length} tools.`);
  } catch (error) {
    console.error(`Gateway check failed: ${error.message}`);
  }
}

await check();
setInterval(check, 5000);
