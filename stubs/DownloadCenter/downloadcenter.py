#!/usr/bin/env python3
"""Stand-in for Intel's Download Center (downloadcenter.intel.com, downloadmirror.intel.com and
downloadcenteradmin.intel.com, with their -dev and -test hosts), for running DSA on a machine
without them.

It is an HTTP proxy on 127.0.0.1: clients reach it through http_proxy and ask CONNECT host:443; it
then answers TLS for the Intel host itself, with a certificate from its own authority (the start
script issues it; `cert-sync --user` makes Mono trust the authority). Every answer is computed
from a catalog folder (catalog.json, and files/<record id>/<file>): DSACore's IDUU API,
Intel.DSADownloadCenter's API, the admin API, and the files themselves with Range support.
Sizes and MD5 sums are computed from the files.
"""
import argparse
import hashlib
import io
import json
import os
import re
import socketserver
import ssl
import sys
import time
import zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

MIRROR = "https://downloadmirror.intel.com/"
DOWNLOAD_TYPE, MANIFEST_TYPE = 1, 4


class Catalog:
    def __init__(self, folder, installer):
        self.folder = folder
        with open(os.path.join(folder, "catalog.json"), encoding="utf-8") as f:
            self.data = json.load(f)
        with open(installer, "rb") as f:
            self.installer = f.read()
        self.records = {r["id"]: r for r in self.data["records"]}

    def file_bytes(self, record_id, entry):
        """The content of a file of the catalog: from files/, or made from the installer stand-in
        (padded with zeros to "size" when the entry gives one, as a package carries its payload)."""
        source = entry.get("from")
        if source == "installer":
            return self.installer.ljust(entry.get("size", 0), b"\0")
        if source == "installer-zip":
            buffer = io.BytesIO()
            with zipfile.ZipFile(buffer, "w") as archive:
                info = zipfile.ZipInfo("setup.exe", date_time=(2019, 1, 1, 0, 0, 0))
                archive.writestr(info, self.installer)
            return buffer.getvalue()
        name = entry.get("file") or os.path.join(str(record_id), entry["name"])
        with open(os.path.join(self.folder, "files", name), "rb") as f:
            return f.read()

    def mirror_file(self, path):
        """The file at a path of the mirror, or None."""
        for version in self.data["dsaVersions"]:
            if version["file"] == path:
                return self.file_bytes(None, version)
        parts = path.split("/")
        if len(parts) == 2 and parts[0].isdigit() and int(parts[0]) in self.records:
            for entry in self.records[int(parts[0])]["files"]:
                if entry["name"] == parts[1]:
                    return self.file_bytes(int(parts[0]), entry)
        return None

    def manifest(self, record):
        entry = next((f for f in record["files"] if f["type"] == MANIFEST_TYPE), None)
        if entry is None:
            return None
        return ET.fromstring(self.file_bytes(record["id"], entry).decode("utf-8-sig")).find("Manifest")

    @staticmethod
    def text(record, language):
        texts = record["text"]
        language = (language or "en").lower()
        for key in (language, language.split("-")[0], "en"):
            match = next((v for k, v in texts.items() if k.lower() == key), None)
            if match:
                return match
        return next(iter(texts.values()))

    def boards(self):
        for group in self.data["productGroups"]:
            for board in group["boards"]:
                yield group, board


def element(tag, text=None, children=()):
    node = ET.Element(tag)
    if text is not None:
        node.text = str(text)
    for child in children:
        node.append(child)
    return node


def fields(tag, **values):
    return element(tag, children=[element(k, v) for k, v in values.items()])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.tunnel_host or "-", format % args))

    def do_CONNECT(self):
        host = self.path.split(":")[0].lower()
        if not host.endswith(".intel.com"):
            self.send_error(403, "Only Intel's hosts are served here")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = socketserver._SocketWriter(self.connection)
        self.tunnel_host = host
        self.close_connection = False

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_GET(self, head=False):
        if not self.tunnel_host:
            self.send_error(400, "Use CONNECT")
            return
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        host = self.tunnel_host.split(".")[0]
        try:
            if host.startswith("downloadcenteradmin"):
                answer = self.admin(path)
            elif host.startswith("downloadcenter"):
                answer = self.download_center(path, query)
            elif host.startswith("downloadmirror"):
                answer = self.mirror(path)
            else:
                answer = None
        except (KeyError, ValueError) as error:
            self.send_error(400, str(error))
            return
        if answer is None:
            self.send_page(404, "text/html", b"<html><body>Not found</body></html>", head)
        elif isinstance(answer, bytes) and answer.startswith(b"<html>"):
            self.send_page(200, "text/html", answer, head)
        elif isinstance(answer, ET.Element):
            body = b'<?xml version="1.0" encoding="utf-8"?>' + ET.tostring(answer, encoding="utf-8", xml_declaration=False)
            self.send_page(200, "application/xml", body, head)
        else:
            self.send_file(answer, head)

    def send_page(self, status, content_type, body, head):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if not head:
            self.wfile.write(body)

    def send_file(self, body, head):
        start = 0
        match = re.match(r"bytes=(\d+)-$", self.headers.get("Range", ""))
        if match and int(match.group(1)) < len(body):
            start = int(match.group(1))
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(body) - 1, len(body)))
        else:
            self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(len(body) - start))
        self.end_headers()
        if not head:
            # Sent at the rate of --rate bytes a second, so that a download can be watched, paused and resumed
            chunk = 65536
            for offset in range(start, len(body), chunk):
                self.wfile.write(body[offset:offset + chunk])
                if self.server.rate:
                    time.sleep(chunk / self.server.rate)

    # downloadcenter.intel.com
    def download_center(self, path, query):
        catalog = self.server.catalog
        iduu = re.match(r"^/iduu/(\w+)/?$", path, re.I)
        if iduu:
            return self.iduu(iduu.group(1).lower(), query)
        api = re.match(r"^(?:/([A-Za-z]{2}(?:-[A-Za-z]{2})?))?/api/v1/(.*?)/?$", path)
        if not api:
            return None
        language, call = api.group(1), api.group(2)
        alias = re.match(r"^products/alias/(.+)$", call)
        if alias:
            board = next((b for _, b in catalog.boards() if b["model"].lower() == alias.group(1).lower()), None)
            return None if board is None else fields("Product", ProductId=board["id"], ProductName=board["name"], Model=board["model"])
        downloads = re.match(r"^downloads(?:/os/(\d+))?(?:/product/(\d+))?$", call)
        if not downloads:
            return None
        os_id = int(downloads.group(1)) if downloads.group(1) else None
        product = int(downloads.group(2)) if downloads.group(2) else None
        records = [r for r in catalog.data["records"]
                   if (os_id is None or any(os_id in f["oses"] for f in r["files"]))
                   and (product is None or product in r["products"])]
        return element("Records", children=[self.record(r, language) for r in records])

    def record(self, record, language):
        catalog = self.server.catalog
        text = catalog.text(record, language)
        files = []
        for entry in record["files"]:
            body = catalog.file_bytes(record["id"], entry)
            files.append(element("File", children=[
                element("Name", entry["name"]), element("TypeId", entry["type"]),
                element("Url", "%s%d/%s" % (MIRROR, record["id"], entry["name"])),
                element("MD5", hashlib.md5(body).hexdigest()), element("Size", len(body)),
                element("LanguageCode", entry["language"]),
                element("OSes", children=[element("OS", o) for o in entry["oses"]])]))
        return element("Record", children=[
            element("RecordId", record["id"]), element("Name", text["name"]), element("Version", record["version"]),
            element("ReleaseDate", record["releaseDate"]), element("FileDate", record["fileDate"]),
            element("Details", text["details"]), element("Files", children=files)])

    def iduu(self, call, query):
        """The IDUU API of DSACore.DownloadCenterController."""
        catalog = self.server.catalog
        if call == "getproductgroups":
            return element("Chipsets", children=[fields("Chipset", Chipset_ID=g["id"], Chipset_Name=g["name"])
                                                 for g in catalog.data["productGroups"]])
        if call == "getproductsbygroup":
            group = next(g for g in catalog.data["productGroups"] if g["id"] == int(query["id"][0]))
            return element("DesktopBoards", children=[fields("DesktopBoard", Motherboard_ID=b["id"], Motherboard_Name=b["name"])
                                                      for b in group["boards"]])
        if call == "getproductsbyalias":
            board = next((b for _, b in catalog.boards() if b["model"].lower() == query["alias"][0].lower()), None)
            return element("DesktopBoard") if board is None else fields("DesktopBoard", Motherboard_ID=board["id"], Motherboard_Name=board["name"])
        if call == "getbyproductid":
            product = int(query["id"][0])
            return element("Drivers", children=[self.iduu_record(r) for r in catalog.data["records"] if product in r["products"]])
        if call == "getalldownloads":
            return element("Drivers", children=[self.iduu_record(r) for r in catalog.data["records"]])
        return None

    def iduu_record(self, record):
        catalog = self.server.catalog
        entry = next(f for f in record["files"] if f["type"] == DOWNLOAD_TYPE)
        manifest = catalog.manifest(record)
        signatures = [s.text for s in manifest.iter("Signature")] if manifest is not None else []
        return element("Driver", children=[
            element("File_Url", "%s%d/%s" % (MIRROR, record["id"], entry["name"])),
            element("Languages", children=[fields("Language", Language_Code=code, Driver_Name=t["name"], Driver_Details=t["details"])
                                           for code, t in record["text"].items()]),
            element("HardwareSignatures", children=[element("Signature", s) for s in signatures]),
            element("IsComponent", str(record["isComponent"]).lower()), element("Status", record["status"]),
            element("Release_Date", record["releaseDate"]), element("Version", record["version"]),
            element("File_Name", entry["name"]), element("File_Size", len(catalog.file_bytes(record["id"], entry))),
            element("Installer_Reboot_Flag", manifest.findtext("Reboot") if manifest is not None else "None"),
            element("Installer_Cmd_Line", manifest.findtext("CommandParameters") if manifest is not None else ""),
            element("OSes", children=[element("OS", o) for o in entry["oses"]]),
            element("Type", record["type"])])

    # downloadmirror.intel.com
    def mirror(self, path):
        catalog = self.server.catalog
        if path.lower() == "/iduu/oslist.xml":
            return element("OSList", children=[fields("OperatingSystem", Name=o["name"], EPMID=o["id"], Is64=o["is64"],
                                                      IsServer=o["isServer"], Version=o["version"])
                                               for o in catalog.data["operatingSystems"]])
        if path.lower() == "/iduu/iduu_version.xml":
            return element("IDUU", children=[fields("IDUU_Version_Detail", Version=v["version"],
                                                    IsCriticalUpdate=str(v["isCriticalUpdate"]).lower(),
                                                    DownloadUrl=MIRROR + v["file"], LaunchFilePath=v["launchFilePath"],
                                                    Is32BitApp=str(v["is32BitApp"]).lower())
                                             for v in catalog.data["dsaVersions"]])
        body = catalog.mirror_file(path.lstrip("/"))
        # A file that the mirror does not hold (moved, renamed or archived) answers with a web page
        return body if body is not None else b"<html><body>This file has moved.</body></html>"

    # downloadcenteradmin.intel.com
    def admin(self, path):
        record = re.match(r"^/api/record/(\d+)$", path)
        if record:
            found = self.server.catalog.records.get(int(record.group(1)))
            return None if found is None else element("Records", children=[self.record(found, "en")])
        file = re.match(r"^/api/file/(.+)$", path)
        return self.server.catalog.mirror_file(file.group(1)) if file else None


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=38080)
    parser.add_argument("--catalog", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog"))
    parser.add_argument("--installer", required=True, help="the installer stand-in's exe")
    parser.add_argument("--cert", required=True, help="PEM certificate for the Intel hosts")
    parser.add_argument("--key", required=True, help="PEM key of that certificate")
    parser.add_argument("--rate", type=int, default=0, help="bytes a second for files, 0 for no limit")
    args = parser.parse_args()

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.catalog = Catalog(args.catalog, args.installer)
    server.rate = args.rate
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(args.cert, args.key)
    print("Download Center stand-in on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
