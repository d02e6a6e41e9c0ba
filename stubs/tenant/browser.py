#!/usr/bin/env python3
# Stand-in for a web browser on the sign-in page (used because no browser or real sign-in page is had here):
# opens the sign-in address through the tenant stand-in and prints where it redirects, the address to paste.
import http.client, os, ssl, sys
from urllib.parse import parse_qsl, urlencode, urlsplit

if len(sys.argv) not in (2, 3):
    sys.exit("usage: browser.py <sign-in address> [user upn]   (uses HTTPS_PROXY and SSL_CERT_FILE)")
url = urlsplit(sys.argv[1].strip())
query = parse_qsl(url.query, keep_blank_values=True)
if len(sys.argv) == 3:
    query = [(k, v) for k, v in query if k != "login_hint"] + [("login_hint", sys.argv[2])]
proxy = urlsplit(os.environ.get("HTTPS_PROXY") or os.environ.get("https_proxy") or sys.exit("HTTPS_PROXY is not set"))
context = ssl.create_default_context(cafile=os.environ.get("SSL_CERT_FILE"))
conn = http.client.HTTPSConnection(proxy.hostname, proxy.port or 80, context=context, timeout=30)
conn.set_tunnel(url.hostname, url.port or 443)
conn.request("GET", (url.path or "/") + ("?" + urlencode(query) if query else ""))
resp = conn.getresponse()
location = resp.getheader("Location")
if resp.status not in (301, 302, 303, 307, 308) or not location:
    sys.exit(f"sign-in failed: {resp.status} {resp.read().decode('utf-8', 'replace')}")
print(location)
