# Stand-in web service: source this file (`source stubs/env.sh`) before running the stand-in or the tests.
# It makes a self-signed certificate for 127.0.0.1 once (in stubs/.cert/, git-ignored) and exports
# SSL_CERT_FILE, a bundle of the system's roots and that certificate, so .NET clients trust the
# stand-in without code changes, and the certificate and key Kestrel serves.
_stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if [ ! -s "$_stubs/.cert/trust.pem" ]; then
  mkdir -p "$_stubs/.cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$_stubs/.cert/key.pem" -out "$_stubs/.cert/cert.pem" 2>/dev/null
  cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$_stubs/.cert/cert.pem" > "$_stubs/.cert/trust.pem" 2>/dev/null \
    || cp "$_stubs/.cert/cert.pem" "$_stubs/.cert/trust.pem"
fi
export SSL_CERT_FILE="$_stubs/.cert/trust.pem"
export Kestrel__Certificates__Default__Path="$_stubs/.cert/cert.pem"
export Kestrel__Certificates__Default__KeyPath="$_stubs/.cert/key.pem"
unset _stubs
