#!/usr/bin/env bash
# Makes the self-signed certificate for localhost / 127.0.0.1 that the HTTPS and STARTTLS stand-ins use,
# and a CA bundle (the system's CAs plus that certificate) for SSL_CERT_FILE, so that .NET trusts them.
# Usage: stubs/make-cert.sh [DIR]   (default: $STUB_CERT_DIR or /tmp/capture-stubs)
set -euo pipefail
dir=${1:-${STUB_CERT_DIR:-/tmp/capture-stubs}}
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt "$dir/cert.pem" > "$dir/bundle.pem"
echo "$dir"
