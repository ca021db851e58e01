# Stand-in for the pm2.ps1 shim that npm writes on Windows: runs the pm2 installed here by `npm ci --prefix stubs`.
node "$PSScriptRoot/node_modules/pm2/bin/pm2" @args
