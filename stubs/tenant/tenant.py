#!/usr/bin/env python3
# Stand-in for the Azure AD sign-in service, Microsoft Graph, Azure AD Graph and App Proxy registration
# (one tenant in memory, served as an HTTPS intercepting proxy), used because those services cannot be reached here.
import argparse, base64, json, os, re, secrets, shutil, signal, socketserver, ssl, subprocess, sys, tempfile, threading, time, traceback, uuid
from http.server import BaseHTTPRequestHandler
from urllib.parse import parse_qs, unquote, urlencode, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
LOGIN, MSG, AADG, REG = "login.microsoftonline.com", "graph.microsoft.com", "graph.windows.net", ".registration.msappproxy.net"
JSON, AAD_JSON = "application/json", "application/json;odata=minimalmetadata"
AAD_FIELDS = ["displayName", "identifierUris", "replyUrls", "homepage", "availableToOtherTenants", "publicClient",
              "passwordCredentials", "requiredResourceAccess"]
# collection names matched case-insensitively
NAMES = {n.lower(): n for n in ["organization", "extensions", "users", "memberOf", "onPremisesPublishingProfiles",
                                "applicationProxy", "connectorGroups", "connectors", "applications", "connectorGroup",
                                "$ref", "tenantDetails", "servicePrincipals", "directoryObjects", "discovery", "instance",
                                "oauth2", "authorize", "token", "register", "RegisterConnector"]}
DISCOVERY = {"tenant_discovery_endpoint": "https://login.microsoftonline.com/common/.well-known/openid-configuration",
             "api-version": "1.1",
             "metadata": [{"preferred_network": "login.microsoftonline.com", "preferred_cache": "login.windows.net",
                           "aliases": ["login.microsoftonline.com", "login.windows.net", "login.microsoft.com",
                                       "sts.windows.net"]}]}
LOCK = threading.Lock()  # guards everything below
S = {}  # the tenant (seed + changes), shown by GET /state
CODES, REFRESH, TOKENS = {}, {}, set()
QUIET = False
CTX = None


class Fail(Exception):
    def __init__(self, status, body):
        super().__init__(status)
        self.status, self.body = status, body


def new_id():
    return str(uuid.uuid4())


def ms_err(status, code, msg):
    return Fail(status, {"error": {"code": code, "message": msg}})


def aad_err(status, code, msg):
    return Fail(status, {"odata.error": {"code": code, "message": {"lang": "en", "value": msg}}})


def oauth_err(status, code, msg):
    return Fail(status, {"error": code, "error_description": msg})


def find(items, key, value):
    return next((x for x in items if str(x.get(key, "")).lower() == str(value).lower()), None)


def by_appid(items, flt):
    """Honours $filter=appId eq '<id>'; None when the filter is something else."""
    if not flt:
        return items
    m = re.fullmatch(r"\s*appId\s+eq\s+'(.*)'\s*", flt, re.I | re.S)
    return m and [x for x in items if x["appId"].lower() == m.group(1).replace("''", "'").lower()]


# ---- tokens ---------------------------------------------------------------------------------------------------

def b64(obj):
    return base64.urlsafe_b64encode(json.dumps(obj, separators=(",", ":")).encode()).rstrip(b"=").decode()


def jwt(claims):
    return b64({"alg": "none", "typ": "JWT"}) + "." + b64(claims) + "."


def issue(upn, resource, client_id):
    user = find(S["users"], "userPrincipalName", upn)
    now, tid = int(time.time()), S["tenantId"]
    claims = {"iss": f"https://sts.windows.net/{tid}/", "tid": tid, "oid": user["id"], "upn": upn,
              "unique_name": upn, "name": user.get("displayName"), "iat": now, "nbf": now, "exp": now + 3599}
    access = jwt({**claims, "aud": resource, "scp": "user_impersonation", "uti": secrets.token_urlsafe(8)})
    refresh = secrets.token_urlsafe(32)
    TOKENS.add(access)
    REFRESH[refresh] = upn
    return {"token_type": "Bearer", "access_token": access, "id_token": jwt({**claims, "aud": client_id or ""}),
            "refresh_token": refresh, "resource": resource, "expires_in": "3599", "expires_on": str(now + 3599),
            "scope": "user_impersonation"}


def check_bearer(h, err, code="InvalidAuthenticationToken"):
    scheme, _, tok = h.headers.get("Authorization", "").partition(" ")
    if scheme.lower() != "bearer" or tok.strip() not in TOKENS:
        raise err(401, code, "Access token is missing or was not issued by this tenant.")


# ---- sign-in (login.microsoftonline.com) --------------------------------------------------------------------

def login(h):
    q = h.q
    match [h.command] + h.segs[1:]:
        case ["GET", "discovery", "instance"]:
            return 200, DISCOVERY
        case ["GET", "oauth2", "authorize"]:
            if not q.get("redirect_uri"):
                raise oauth_err(400, "invalid_request", "redirect_uri is missing.")
            upn = q.get("login_hint") or S["defaultUser"]
            user = find(S["users"], "userPrincipalName", upn)
            if not user:
                raise oauth_err(400, "invalid_request", f"Unknown user {upn}.")
            code = secrets.token_urlsafe(24)
            CODES[code] = {"upn": user["userPrincipalName"], "resource": q.get("resource"), "client_id": q.get("client_id")}
            params = {"code": code, **({"state": q["state"]} if "state" in q else {})}
            ru = q["redirect_uri"]
            return 302, None, {"Location": ru + ("&" if "?" in ru else "?") + urlencode(params)}
        case ["POST", "oauth2", "token"]:
            f = {k: v[0] for k, v in parse_qs(h.raw.decode("utf-8", "replace"), keep_blank_values=True).items()}
            grant = f.get("grant_type")
            if grant == "authorization_code":
                c = CODES.pop(f.get("code", ""), None)
                if not c:
                    raise oauth_err(400, "invalid_grant", "The authorization code is unknown or was already used.")
                upn, resource, client = c["upn"], f.get("resource") or c["resource"], f.get("client_id") or c["client_id"]
            elif grant == "refresh_token":
                upn, resource, client = REFRESH.get(f.get("refresh_token", "")), f.get("resource"), f.get("client_id")
                if not upn:
                    raise oauth_err(400, "invalid_grant", "The refresh token is unknown.")
            else:
                raise oauth_err(400, "unsupported_grant_type", f"Unsupported grant_type {grant}.")
            if not resource:
                raise oauth_err(400, "invalid_request", "resource is missing.")
            return 200, issue(upn, resource, client)
    raise oauth_err(404, "not_found", "Unknown sign-in endpoint.")


# ---- Microsoft Graph (graph.microsoft.com) ------------------------------------------------------------------

def ms_app(a):
    return {"id": a["objectId"], "appId": a["appId"], "displayName": a["displayName"],
            "identifierUris": a["identifierUris"], "web": {"redirectUris": a["replyUrls"], "homePageUrl": a["homepage"]},
            "onPremisesPublishing": a["onPremisesPublishing"]}


def new_app():
    a = {"objectId": new_id(), "appId": new_id(), "identifierUris": [], "replyUrls": [], "passwordCredentials": [],
         "requiredResourceAccess": [], "homepage": None, "availableToOtherTenants": False, "publicClient": None,
         "onPremisesPublishing": None, "connectorGroupId": None}
    return a


def set_ms(a, body):
    for k in ("displayName", "identifierUris"):
        if k in body:
            a[k] = body[k]
    web = body.get("web") or {}
    if "redirectUris" in web:
        a["replyUrls"] = web["redirectUris"]
    if "homePageUrl" in web:
        a["homepage"] = web["homePageUrl"]
    if "onPremisesPublishing" in body:
        opp = body["onPremisesPublishing"]
        if opp is not None and not isinstance(opp, dict):
            raise ms_err(400, "BadRequest", "onPremisesPublishing must be an object.")
        url = (opp or {}).get("externalUrl")
        if url and any(o is not a and (o["onPremisesPublishing"] or {}).get("externalUrl") == url for o in S["applications"]):
            raise ms_err(409, "Conflict", f"The external URL {url} is already used by another application.")
        a["onPremisesPublishing"] = opp if opp is None else {**(a["onPremisesPublishing"] or {}), **opp}


def ms_find_app(aid):
    a = find(S["applications"], "objectId", aid)
    if not a:
        raise ms_err(404, "Request_ResourceNotFound", f"Resource '{aid}' does not exist.")
    return a


def organization(q):
    org = {"id": S["tenantId"], "displayName": S["displayName"],
           "verifiedDomains": [{"name": S["initialDomain"], "isInitial": True, "isDefault": True, "type": "Managed"}]}
    if "extensions" in q.get("$expand", "").lower():
        org["extensions"] = S["extensions"]
    return org


def extension_of(oid, name):
    if oid.lower() != S["tenantId"].lower():
        raise ms_err(404, "Request_ResourceNotFound", f"Resource '{oid}' does not exist.")
    return name and find(S["extensions"], "id", name)


def msgraph(h):
    check_bearer(h, ms_err)
    if not h.segs or h.segs[0] not in ("v1.0", "beta"):
        raise ms_err(404, "BadRequest", "Unknown API version.")
    match [h.command] + h.segs[1:]:
        case ["GET", "organization"]:
            return 200, {"value": [organization(h.q)]}
        case ["POST", "organization", oid, "extensions"]:
            body = h.json()
            name = body.get("extensionName")
            if not name:
                raise ms_err(400, "BadRequest", "extensionName is required.")
            if extension_of(oid, name):
                raise ms_err(409, "NameAlreadyExists", f"An extension named {name} already exists.")
            ext = {**body, "@odata.type": "#microsoft.graph.openTypeExtension", "id": name, "extensionName": name}
            S["extensions"].append(ext)
            return 201, ext
        case ["PATCH", "organization", oid, "extensions", name]:
            ext = extension_of(oid, name)
            if not ext:
                raise ms_err(404, "Request_ResourceNotFound", f"Extension '{name}' does not exist.")
            ext.update({k: v for k, v in h.json().items() if k not in ("@odata.type", "id", "extensionName")})
            return 204, None
        case ["GET", "users", upn, "memberOf"]:
            user = find(S["users"], "userPrincipalName", upn) or find(S["users"], "id", upn)
            if not user:
                raise ms_err(404, "Request_ResourceNotFound", f"Resource '{upn}' does not exist.")
            roles = [r for r in S["directoryRoles"] if user["userPrincipalName"] in r["members"]]
            return 200, {"value": [{"@odata.type": "#microsoft.graph.directoryRole", "id": r["id"],
                                    "displayName": r["displayName"], "roleTemplateId": r["roleTemplateId"]}
                                   for r in roles]}
        case ["GET", "onPremisesPublishingProfiles", "applicationProxy", "connectorGroups"]:
            return 200, {"value": S["connectorGroups"]}
        case ["GET", "onPremisesPublishingProfiles", "applicationProxy", "connectors"]:
            return 200, {"value": [{k: c[k] for k in ("id", "machineName", "externalIp", "status")}
                                   for c in S["connectors"]]}
        case ["GET", "applications"]:
            apps = by_appid(S["applications"], h.q.get("$filter"))
            return 200, {"value": [ms_app(a) for a in (S["applications"] if apps is None else apps)]}
        case ["POST", "applications"]:
            body = h.json()
            if not body.get("displayName"):
                raise ms_err(400, "BadRequest", "displayName is required.")
            a = new_app()
            set_ms(a, body)
            S["applications"].append(a)
            return 201, ms_app(a)
        case ["PATCH", "applications", aid]:
            set_ms(ms_find_app(aid), h.json())
            return 204, None
        case ["DELETE", "applications", aid]:
            S["applications"].remove(ms_find_app(aid))
            return 204, None
        case ["PUT", "applications", aid, "connectorGroup", "$ref"]:
            a = ms_find_app(aid)
            gid = str(h.json().get("@odata.id", "")).rstrip("/").rsplit("/", 1)[-1]
            if not find(S["connectorGroups"], "id", gid):
                raise ms_err(404, "Request_ResourceNotFound", f"Connector group '{gid}' does not exist.")
            a["connectorGroupId"] = gid
            return 204, None
    raise ms_err(404, "Request_ResourceNotFound", "Unknown resource.")


# ---- Azure AD Graph (graph.windows.net) ---------------------------------------------------------------------

def aad_app(a):
    return {"odata.type": "Microsoft.DirectoryServices.Application", "objectType": "Application",
            "objectId": a["objectId"], "appId": a["appId"], **{k: a.get(k) for k in AAD_FIELDS}}


def aad_find_app(oid):
    a = find(S["applications"], "objectId", oid)
    if not a:
        raise aad_err(404, "Request_ResourceNotFound", f"Resource '{oid}' does not exist or one of its queried "
                                                       "reference-property objects are not present.")
    return a


def metadata(kind):
    return f"https://graph.windows.net/{S['tenantId']}/$metadata#{kind}"


def filtered(items, q):
    found = by_appid(items, q.get("$filter"))
    if found is None:
        raise aad_err(400, "Request_UnsupportedQuery", "Unsupported query.")
    return found


def aadgraph(h):
    check_bearer(h, aad_err, "Authentication_MissingOrMalformed")
    if h.q.get("api-version") != "1.6":
        raise aad_err(400, "Request_BadRequest", "The api-version query parameter must be 1.6.")
    t = h.segs[0].lower() if h.segs else ""
    if t not in (S["tenantId"].lower(), S["initialDomain"].lower(), "myorganization"):
        raise aad_err(404, "Request_ResourceNotFound", f"Tenant '{t}' does not exist.")
    segs = h.segs[1:]
    if segs[:3] == ["directoryObjects", "$", "Microsoft.DirectoryServices.Application"]:
        segs = ["applications"] + segs[3:]
    match [h.command] + segs:
        case ["GET", "tenantDetails"]:
            domain = {"name": S["initialDomain"], "initial": True, "default": True, "type": "Managed"}
            return 200, {"odata.metadata": metadata("directoryObjects/Microsoft.DirectoryServices.TenantDetail"),
                         "value": [{"odata.type": "Microsoft.DirectoryServices.TenantDetail", "objectType": "Company",
                                    "objectId": S["tenantId"], "displayName": S["displayName"],
                                    "verifiedDomains": [domain]}]}
        case ["GET", "applications"]:
            apps = filtered(S["applications"], h.q)
            size, token = int(S.get("pageSize") or 100), h.q.get("$skiptoken") or "0"
            if not token.isdigit():
                raise aad_err(400, "Request_BadRequest", "Invalid $skiptoken.")
            skip = int(token)
            body = {"odata.metadata": metadata("directoryObjects/Microsoft.DirectoryServices.Application"),
                    "value": [aad_app(a) for a in apps[skip:skip + size]]}
            if skip + size < len(apps):
                body["odata.nextLink"] = ("directoryObjects/$/Microsoft.DirectoryServices.Application"
                                          f"?$skiptoken={skip + size}")
            return 200, body
        case ["POST", "applications"]:
            body = h.json()
            if not body.get("displayName"):
                raise aad_err(400, "Request_BadRequest", "displayName is required.")
            a = new_app()
            a.update({k: body[k] for k in AAD_FIELDS if k in body})
            S["applications"].append(a)
            return 201, {"odata.metadata": metadata("directoryObjects/@Element"), **aad_app(a)}
        case ["PATCH", "applications", oid]:
            body = h.json()
            aad_find_app(oid).update({k: body[k] for k in AAD_FIELDS if k in body})
            return 204, None
        case ["DELETE", "applications", oid]:
            S["applications"].remove(aad_find_app(oid))
            return 204, None
        case ["GET", "servicePrincipals"]:
            sps = filtered(S["servicePrincipals"], h.q)
            return 200, {"odata.metadata": metadata("directoryObjects/Microsoft.DirectoryServices.ServicePrincipal"),
                         "value": [{"odata.type": "Microsoft.DirectoryServices.ServicePrincipal",
                                    "objectType": "ServicePrincipal", **sp} for sp in sps]}
    raise aad_err(404, "Request_ResourceNotFound", "Unknown resource.")


# ---- App Proxy connector registration ({tenantId}.registration.msappproxy.net) ------------------------------

def register(h):
    if h.host[:-len(REG)] != S["tenantId"].lower():
        raise ms_err(404, "TenantNotFound", "Unknown tenant.")
    check_bearer(h, ms_err)
    if [h.command] + h.segs != ["POST", "register", "RegisterConnector"]:
        raise ms_err(404, "NotFound", "Unknown resource.")
    name = h.json().get("machineName")
    if not name:
        raise ms_err(400, "BadRequest", "machineName is required.")
    group = find(S["connectorGroups"], "isDefault", True)
    connector = {"id": new_id(), "machineName": name, "externalIp": "127.0.0.1", "status": "active",
                 "connectorGroupId": group and group["id"]}
    S["connectors"].append(connector)
    return 200, {"id": connector["id"]}


def known(host):
    return host in (LOGIN, MSG, AADG) or (host.endswith(REG) and "." not in host[:-len(REG)] and host != REG[1:])


def route(h):
    if h.host == LOGIN:
        return login(h)
    if h.host == MSG:
        return msgraph(h)
    if h.host == AADG:
        return aadgraph(h)
    return register(h)


# ---- HTTP plumbing ------------------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 300
    host = "-"

    def log_message(self, fmt, *args):
        if not QUIET:
            sys.stderr.write(f"tenant: {self.host} {fmt % args}\n")

    def reply(self, status, body=None, headers=None, ctype=JSON):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        if data:
            self.send_header("Content-Type", ctype)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Api(Handler):
    """Serves the HTTP/1.1 requests inside one TLS tunnel, for the host named by CONNECT."""

    def __init__(self, sock, addr, server, host):
        self.host = host
        super().__init__(sock, addr, server)

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            parts = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if not size:
                    break
                parts.append(self.rfile.read(size))
                self.rfile.readline()
            while self.rfile.readline().strip():  # trailers
                pass
            return b"".join(parts)
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def json(self):
        try:
            body = json.loads(self.raw or b"{}")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            raise Fail(400, {"error": {"code": "BadRequest", "message": "The body is not a JSON object."}})
        return body

    def dispatch(self):
        url = urlsplit(self.path)
        self.segs = [NAMES.get(s.lower(), s) for s in (unquote(p) for p in url.path.split("/")) if s]
        self.q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        self.raw = self.read_body()
        try:
            with LOCK:
                result = route(self)
        except Fail as f:
            result = (f.status, f.body)
        except Exception as e:  # a bug or an unexpected body: answer 500 rather than drop the connection
            traceback.print_exc()
            result = (500, {"error": {"code": "InternalServerError", "message": repr(e)}})
        status, body, headers = (result + (None,))[:3]
        if status == 401:
            headers = {"WWW-Authenticate": "Bearer"}
        self.reply(status, body, headers, AAD_JSON if self.host == AADG else JSON)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = dispatch


class Proxy(Handler):
    """The proxy port itself: CONNECT tunnels, and GET /state."""

    def log_request(self, code="-", size="-"):
        if self.command != "CONNECT":
            super().log_request(code, size)

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0].lower()
        self.close_connection = True
        if not known(host):
            return self.reply(502)
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tls = CTX.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            return self.log_message("TLS handshake with %s failed: %s", host, e)
        try:
            Api(tls, self.client_address, self.server, host)
        finally:
            tls.close()

    def do_GET(self):
        if urlsplit(self.path).path != "/state":
            return self.reply(404)
        with LOCK:
            state = json.loads(json.dumps(S))
        self.reply(200, state)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = allow_reuse_address = True


CNF = """[req]
distinguished_name = dn
[dn]
[ca]
basicConstraints = critical, CA:TRUE
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[leaf]
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:login.microsoftonline.com, DNS:graph.microsoft.com, DNS:graph.windows.net, DNS:*.registration.msappproxy.net
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
"""


def make_certs(d):
    with open(os.path.join(d, "openssl.cnf"), "w") as f:
        f.write(CNF)

    def openssl(*args):
        subprocess.run(["openssl", *args], cwd=d, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)
    common = ["-config", "openssl.cnf", "-newkey", "rsa:2048", "-nodes", "-sha256"]
    openssl("req", "-x509", *common, "-days", "3", "-subj", "/CN=Tenant stand-in CA", "-extensions", "ca",
            "-keyout", "ca.key", "-out", "ca.pem")
    openssl("req", "-new", *common, "-subj", "/CN=login.microsoftonline.com", "-keyout", "leaf.key", "-out", "leaf.csr")
    openssl("x509", "-req", "-in", "leaf.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-sha256", "-days", "3",
            "-set_serial", str(secrets.randbits(62) + 1), "-extfile", "openssl.cnf", "-extensions", "leaf",
            "-out", "leaf.pem")
    return [os.path.join(d, n) for n in ("ca.pem", "leaf.pem", "leaf.key")]


def main():
    global QUIET, CTX
    ap = argparse.ArgumentParser(description="Tenant stand-in (HTTPS intercepting proxy).")
    ap.add_argument("--port", type=int, default=8888, help="proxy port (0 = any free port)")
    ap.add_argument("--seed", default=os.path.join(HERE, "seed.json"), help="tenant seed JSON")
    ap.add_argument("--quiet", action="store_true", help="no request log on standard error")
    args = ap.parse_args()
    QUIET = args.quiet
    with open(args.seed, encoding="utf-8") as f:
        S.update(json.load(f))
    tmp = tempfile.mkdtemp(prefix="tenant-stand-in-")
    try:
        ca, cert, key = make_certs(tmp)
        CTX = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        CTX.load_cert_chain(cert, key)
        server = Server(("127.0.0.1", args.port), Proxy)
        print(f"HTTPS_PROXY=http://127.0.0.1:{server.server_address[1]}")
        print(f"SSL_CERT_FILE={ca}", flush=True)
        for sig in (signal.SIGTERM, signal.SIGINT):
            signal.signal(sig, lambda *_: sys.exit(0))
        server.serve_forever()
    finally:
        shutil.rmtree(tmp, ignore_errors=True)


if __name__ == "__main__":
    main()
