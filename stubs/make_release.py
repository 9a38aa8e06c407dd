#!/usr/bin/env python3
"""Lays out a release of the Melsatia client for the update server stand-in (update_server.py).

Not a part of the product: the real releases are made elsewhere. From the build output it writes
RELEASE_DIR/files/ (Install.exe, Install.exe.config, InstallerLib.dll and the libraries beside it,
Actions.xml, the client stand-in MelsatiaClient.exe, Version.txt gzipped as Version.txt.igz and,
with --agz, extras.agz: a gzipped tar of the FirefoxToolbar and LanguageResources folders with its
own InstallFiles/InstallFilesen-GB.xml, whose entries are Local:// urls), Version.txt,
InstallFiles.xml and InstallFiles.xml.gz with each file's MD5, Actions.xml, content.xml naming one
pack, packs/sample.wpk, below BASE_URL, SupportedLanguages.xml (en-GB and fr-FR) and a
LanguageResources/languagepack.<code>.tar.gz for each. The same folder serves as the AGZs_ folder of
a local installation.

Usage: make_release.py BUILD_DIR RELEASE_DIR BASE_URL [--version VERSION] [--agz]
"""
import argparse
import glob
import gzip
import hashlib
import io
import os
import shutil
import tarfile
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
CLIENT = os.path.join(HERE, "MelsatiaClient", "bin", "Debug", "net48", "MelsatiaClient.exe")


def md5(path):
    with open(path, "rb") as f:
        return hashlib.md5(f.read()).hexdigest().upper()


def entry(name, url, install_path, md5sum, version, kind):
    fields = [("Name", name), ("Status", "new"), ("Compatible", ""), ("Version", version),
              ("Type", kind), ("DownloadUrl", url), ("InstallPath", install_path), ("MD5", md5sum)]
    return "    <file>\n" + "".join("      <%s>%s</%s>\n" % (k, escape(v), k) for k, v in fields) + "    </file>\n"


def file_map(entries):
    return '<?xml version="1.0" encoding="utf-8"?>\n<InstallFiles>\n  <Files>\n' + "".join(entries) + "  </Files>\n</InstallFiles>\n"


def extras_agz(path, version):
    """FirefoxToolbar and LanguageResources in a gzipped tar, with the map of its own files."""
    members = {
        "FirefoxToolbar/suggest@melsatia.com/install.rdf": b"<RDF>suggest@melsatia.com</RDF>\n",
        "FirefoxToolbar/firecache@melsatia.com/install.rdf": b"<RDF>firecache@melsatia.com</RDF>\n",
        "LanguageResources/en-GB/strings.txt": b"Melsatia=Melsatia\n",
    }
    entries = [entry(name, "Local://" + name, name, hashlib.md5(data).hexdigest().upper(), version, "binary")
               for name, data in members.items()]
    members["InstallFiles/InstallFilesen-GB.xml"] = file_map(entries).encode("utf-8")
    raw = io.BytesIO()
    with tarfile.open(fileobj=raw, mode="w", format=tarfile.USTAR_FORMAT) as tar:
        for name, data in members.items():
            info = tarfile.TarInfo(name)
            info.size = len(data)
            tar.addfile(info, io.BytesIO(data))
    with gzip.open(path, "wb") as f:
        f.write(raw.getvalue())


LANGUAGES = {"en-GB": "English", "fr-FR": "Fran\u00e7ais"}


def languages(release):
    """SupportedLanguages.xml and a language pack for each language in it."""
    os.makedirs(os.path.join(release, "LanguageResources"), exist_ok=True)
    xml = '<?xml version="1.0" encoding="utf-8"?>\n<languages>\n'
    for code, name in LANGUAGES.items():
        xml += ("  <language>\n    <languagecountrycode>%s</languagecountrycode>\n"
                "    <languagename>%s</languagename>\n  </language>\n" % (code, name))
        data = ("Melsatia=Melsatia (%s)\n" % code).encode("utf-8")
        info = tarfile.TarInfo(code + "/strings.txt")
        info.size = len(data)
        with tarfile.open(os.path.join(release, "LanguageResources", "languagepack.%s.tar.gz" % code), "w:gz") as tar:
            tar.addfile(info, io.BytesIO(data))
    with open(os.path.join(release, "SupportedLanguages.xml"), "w", encoding="utf-8") as f:
        f.write(xml + "</languages>\n")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("build")
    parser.add_argument("release")
    parser.add_argument("base_url")
    parser.add_argument("--version", default="1.0.0.0")
    parser.add_argument("--agz", action="store_true")
    options = parser.parse_args()
    build, release, version = options.build, options.release, options.version
    base_url = options.base_url.rstrip("/") + "/"
    files = os.path.join(release, "files")
    os.makedirs(files, exist_ok=True)
    os.makedirs(os.path.join(release, "packs"), exist_ok=True)

    sources = [p for pattern in ("*.exe", "*.dll", "*.config", "Actions.xml")
               for p in glob.glob(os.path.join(build, pattern))] + [CLIENT]
    for source in sources:
        shutil.copy(source, os.path.join(files, os.path.basename(source)))
    with open(os.path.join(release, "Version.txt"), "w") as f:
        f.write(version + "\n")
    with open(os.path.join(release, "Version.txt"), "rb") as src, gzip.open(os.path.join(files, "Version.txt.igz"), "wb") as dst:
        dst.write(src.read())
    if options.agz:
        extras_agz(os.path.join(files, "extras.agz"), version)
    shutil.copy(os.path.join(build, "Actions.xml"), os.path.join(release, "Actions.xml"))
    languages(release)

    entries = []
    for name in sorted(os.listdir(files)):
        install_path = name[:-len(".igz")] if name.endswith(".igz") else name
        kind = "xml" if name.endswith(".xml") else "dll" if name.endswith(".dll") else "binary"
        entries.append(entry(install_path, "files/" + name, install_path, md5(os.path.join(files, name)), version, kind))
    xml = file_map(entries)
    with open(os.path.join(release, "InstallFiles.xml"), "w") as f:
        f.write(xml)
    with gzip.open(os.path.join(release, "InstallFiles.xml.gz"), "wb") as f:
        f.write(xml.encode("utf-8"))

    with open(os.path.join(release, "packs", "sample.wpk"), "wb") as f:
        f.write(b"sample pack " + version.encode() + b"\n")
    with open(os.path.join(release, "content.xml"), "w") as f:
        f.write('<?xml version="1.0" encoding="utf-8"?>\n<DataStore>\n  <package>\n    <Name>Sample</Name>\n'
                "    <DownloadUrl>%spacks/sample.wpk</DownloadUrl>\n  </package>\n</DataStore>\n" % escape(base_url))


if __name__ == "__main__":
    main()
