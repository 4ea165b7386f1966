#!/usr/bin/env bash
# Starts the stand-ins (funasr server, LLM server; the engine is run by the service itself) and
# then the service, all on loopback, with a copy of stubs/server.json (run/server.json). Ctrl+C stops everything.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export VALNERO_HOME="$root"

# Placeholder model weights (over 1 MiB, so the service does not try to download them).
model=run/models/moss-transcribe-q8_0.gguf
if [ ! -f "$model" ] || [ "$(stat -c %s "$model")" -le 1048576 ]; then
  mkdir -p "$(dirname "$model")"
  head -c 2097152 /dev/zero > "$model"
fi
chmod +x stubs/moss_engine.py

python3 stubs/funasr_server.py --port "${FUNASR_PORT:-10095}" &
funasr=$!
python3 stubs/llm_server.py --port "${LLM_PORT:-11434}" &
llm=$!
trap 'kill $funasr $llm 2>/dev/null || true' EXIT

# Without an argument the config is run/server.json, copied from stubs/server.json at the first start:
# settings changed through the API are saved into it, not into the checkout.
[ -n "${1:-}" ] || [ -f run/server.json ] || { mkdir -p run; cp stubs/server.json run/server.json; }
dotnet run --project src -c Release -- "${1:-run/server.json}"
