#!/usr/bin/env bash
# Prepares this Linux machine (as root, idempotent) to run MouseWalk with the stand-ins in stubs/:
# Mono, Xvfb, trayer, xdotool and a Korean font from Debian; a CA and a certificate for the two
# server names, trusted by Mono; the hosts line that points both names at 127.0.0.1; the Windows
# stand-in libuser32.so and the server stand-in.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/.build"
need=(mono-complete ca-certificates-mono xvfb trayer xdotool gcc libx11-dev openssl fonts-nanum)
missing=()
for p in "${need[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
mkdir -p "$out"
if [ ! -f "$out/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MouseWalk stand-in CA" \
    -keyout "$out/ca.key" -out "$out/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=mouse-walk.example" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:mouse-walk.example,DNS:updates.example,IP:127.0.0.1\n' > "$out/san.ext"
  openssl x509 -req -in "$out/server.csr" -CA "$out/ca.pem" -CAkey "$out/ca.key" -CAcreateserial -days 3650 \
    -extfile "$out/san.ext" -out "$out/server.pem" 2>/dev/null
fi
if ! cmp -s "$out/ca.pem" /usr/local/share/ca-certificates/mouse-walk-stand-in.crt; then
  cp "$out/ca.pem" /usr/local/share/ca-certificates/mouse-walk-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi
grep -q "mouse-walk.example" /etc/hosts || echo "127.0.0.1 mouse-walk.example updates.example" >> /etc/hosts
gcc -shared -fPIC -O2 -Wl,-z,nodelete -o "$out/libuser32.so" "$here/user32.c" -lX11 -lpthread -ldl
dotnet build "$here/server/server.csproj" -v q -nologo -o "$out/server" >/dev/null
