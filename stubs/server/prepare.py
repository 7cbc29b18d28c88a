#!/usr/bin/env python3
"""Stand-in for the maker's servers (not part of the program).

Fills the folder that stubs/server/up.sh serves: copies the text files of stubs/server and
builds, from what ObvoTor.xml names, the files it points at: one driver package zip per
driver address (holding the driver's INF, made from driver.inf), the desktop application and
scan manager installers, and the model pictures. An installer is a Windows .reg text giving
the registry values the installed product leaves (what the program reads back afterwards).
Files are written only when their bytes change, so a running server never serves half a file.

Usage: prepare.py SOURCE_DIR OUT_DIR
"""
import io, os, struct, sys, zipfile, zlib
import xml.etree.ElementTree as ET

SRC, OUT = sys.argv[1], sys.argv[2]
STAMP = (2026, 11, 20, 0, 0, 0)


def put(rel, data):
    path = os.path.join(OUT, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    if os.path.exists(path):
        with open(path, "rb") as f:
            if f.read() == data:
                return
    with open(path + ".part", "wb") as f:
        f.write(data)
    os.replace(path + ".part", path)


def zip_of(name, text):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        info = zipfile.ZipInfo(name, STAMP)
        info.compress_type = zipfile.ZIP_DEFLATED
        z.writestr(info, text)
    return buf.getvalue()


def reg(comment, key, values):
    lines = ["REGEDIT4", "", "; " + comment, "", "[" + key + "]"]
    for name, value in values:
        if isinstance(value, int):
            lines.append('"%s"=dword:%08x' % (name, value))
        else:
            lines.append('"%s"="%s"' % (name, value.replace("\\", "\\\\")))
    return ("\r\n".join(lines) + "\r\n").encode("ascii")


def png(rgb, size=48):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * size for _ in range(size))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))


for rel in ("ObvoTor.xml", "eula.json", "register.html", "kb.html"):
    with open(os.path.join(SRC, rel), "rb") as f:
        put(rel, f.read())

root = ET.parse(os.path.join(SRC, "ObvoTor.xml")).getroot()
with open(os.path.join(SRC, "driver.inf"), encoding="utf-8") as f:
    template = f.read()

for n, product in enumerate(root.iter("Product")):
    for model in product.iter("Model"):
        hwid = "USBPRINT\\" + model.findtext("USBPnpId")
        for picture in {model.findtext("GraphicLarge"), product.findtext("GraphicLarge")} - {None}:
            put("graphics/" + picture, png((40 + 120 * (n % 2), 90, 160 - 120 * (n % 2))))
        for driver in model.find("Drivers"):
            section = os.path.splitext(driver.findtext("InfFile"))[0].upper()
            version = driver.findtext("Version")
            if driver.tag != "V4":
                # V3 drivers carry the maker's packed version, which the program unpacks:
                # 5.4.2.0 is written 54.200.
                a, b, c, d = version.split(".")
                version = a + b + "." + str(int(c) * 100 + int(d))
            inf = (template.replace("@NAME@", driver.findtext("Name"))
                   .replace("@VERSION@", version)
                   .replace("@SECTION@", section).replace("@HWID@", hwid)
                   .replace("@CLASSVER@\n", "ClassVer=4.0\n" if driver.tag == "V4" else ""))
            for arch in ("x64Driver", "x86Driver"):
                put(driver.findtext(arch), zip_of(driver.findtext("InfFile"), inf.replace("\n", "\r\n")))

for tag in ("DesktopApplication64", "DesktopApplication32"):
    node = root.find(tag)
    put(node.text, reg("Stand-in desktop application installer (not part of the program)",
                       r"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ObrefenDesktopPrintExperience",
                       [("DisplayName", "Obrefen Desktop Print Experience"), ("DisplayVersion", node.get("version"))]))

for sm in root.find("ScanManagers"):
    key = sm.findtext("ConnectScanKey").replace("HKLM\\", "HKEY_LOCAL_MACHINE\\", 1).replace("HKCU\\", "HKEY_CURRENT_USER\\", 1)
    for arch in ("x64Driver", "x86Driver"):
        put(sm.findtext(arch), reg("Stand-in scan manager installer (not part of the program)", key,
                                   [("Version", sm.findtext("Version")), ("installed", 1),
                                    ("ConnectScanExecutable", "%ProgramFiles%\\Obrefen\\" + sm.get("Name") + "\\ConnectScan.exe")]))
