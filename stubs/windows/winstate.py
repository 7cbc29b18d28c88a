#!/usr/bin/env python3
# Stand-in for Windows (not part of the program): the state of the stand-in Windows, kept as plain
# JSON files in $DRADATIA_WINSTATE (default /tmp/dradatia-windows), shared with the C# stand-ins
# (stubs/System.Management, stubs/Registry), the C stand-ins (stubs/win32) and the PowerShell
# module (stubs/powershell). All writers take the lock file "<state>/.lock" (flock) first.
#   wmi/<class>.json          JSON array of WMI instances (Win32_Printer, Win32_TCPIPPrinterPort,
#                             Win32_PrinterDriver, Win32_Product), property name -> value
#   registry.json             full key path ("HKEY_LOCAL_MACHINE\...") -> {value name: value}
#                             (string = REG_SZ, number = REG_DWORD, list of strings = REG_MULTI_SZ)
#   driverstore.json          driver packages staged by pnputil; the files are under DriverStore/
#   pnp.json                  PnP devices (IPP printers added), with their properties
#   appx.json, appxlog.json   packages added by Add-AppxPackage and the deployment log
#   opened.json               files and web addresses handed to the shell (xdg-open)
# Usage: winstate.py <command> [args]; see the functions below for the commands.
import fcntl, hashlib, json, os, platform, re, shutil, sys, time

STATE = os.environ.get("DRADATIA_WINSTATE") or "/tmp/dradatia-windows"
KEYS = {"Win32_Printer": "DeviceID", "Win32_TCPIPPrinterPort": "Name", "Win32_PrinterDriver": "Name", "Win32_Product": "Name"}


class Locked:
    def __enter__(self):
        os.makedirs(STATE, exist_ok=True)
        self.f = open(os.path.join(STATE, ".lock"), "a+")
        fcntl.flock(self.f, fcntl.LOCK_EX)
        return self

    def __exit__(self, *a):
        fcntl.flock(self.f, fcntl.LOCK_UN)
        self.f.close()


def read(rel, empty):
    p = os.path.join(STATE, rel)
    if not os.path.exists(p):
        return empty
    with open(p, encoding="utf-8") as f:
        text = f.read()
    return json.loads(text) if text.strip() else empty


def write(rel, data):
    p = os.path.join(STATE, rel)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    with open(p + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2, ensure_ascii=False)
    os.replace(p + ".tmp", p)


def find(items, prop, value):
    for item in items:
        if str(item.get(prop, "")).lower() == str(value).lower():
            return item
    return None


def set_reg(reg, path, name, value):
    """Sets a value, creating the key and the keys above it; key names compare without case."""
    current = None
    for part in path.split("\\"):
        wanted = part if current is None else current + "\\" + part
        current = next((k for k in reg if k.lower() == wanted.lower()), wanted)
        if current.count("\\") > 0:
            reg.setdefault(current, {})
    key = reg[current]
    key[next((k for k in key if k.lower() == name.lower()), name)] = value


def environment():
    m = platform.machine().lower()
    return "Windows ARM64" if m in ("aarch64", "arm64") else "Windows x64" if m in ("x86_64", "amd64") else "Windows NT x86"


def printer_exists(name):
    """printer-exists NAME: exit 0 when the print queue exists."""
    with Locked():
        return 0 if find(read("wmi/Win32_Printer.json", []), "DeviceID", name) else 1801  # ERROR_INVALID_PRINTER_NAME


def set_printer_data(queue, key, value_name, kind, hexdata):
    """set-printer-data QUEUE KEY VALUE KIND HEX: SetPrinterDataEx; the spooler keeps it in the registry."""
    data = bytes.fromhex(hexdata)
    kind = int(kind)
    if kind in (1, 2):          # REG_SZ, REG_EXPAND_SZ: UTF-16 with its terminating null
        value = data.decode("utf-16-le").split("\0")[0]
    elif kind == 4:             # REG_DWORD
        value = int.from_bytes(data[:4], "little", signed=True)
    elif kind == 7:             # REG_MULTI_SZ
        value = [s for s in data.decode("utf-16-le").split("\0") if s]
    else:
        return 87               # ERROR_INVALID_PARAMETER
    with Locked():
        if not find(read("wmi/Win32_Printer.json", []), "DeviceID", queue):
            return 1801
        reg = read("registry.json", {})
        set_reg(reg, "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\%s\\%s" % (queue, key), value_name, value)
        write("registry.json", reg)
    return 0


def driver_ver(text):
    m = re.search(r"^\s*DriverVer\s*=\s*([^,\r\n]*),\s*([^\s;]+)", text, re.I | re.M)
    return (m.group(1).strip(), m.group(2)) if m else (None, None)


def read_inf(path):
    with open(path, "rb") as f:
        raw = f.read()
    return raw.decode("utf-16") if raw[:2] in (b"\xff\xfe", b"\xfe\xff") else raw.decode("utf-8", "replace")


def pnputil(*args):
    """pnputil [-i] -a INF | /add-driver INF [/install]: stages the driver package in the store."""
    args = list(args)
    install = any(a.lower() in ("-i", "/install") for a in args)
    flags = [i for i, a in enumerate(args) if a.lower() in ("-a", "/add-driver")]
    infs = [args[flags[0] + 1]] if flags and flags[0] + 1 < len(args) else []
    if not infs:
        print("Usage: pnputil [-i] -a <inf>", file=sys.stderr)
        return 87
    inf = infs[0]
    if not os.path.isfile(inf):
        print("Failed to add driver package: The system cannot find the file specified.", file=sys.stderr)
        return 2
    text = read_inf(inf)
    date, version = driver_ver(text)
    if version is None:
        print("Failed to add driver package: The INF has no DriverVer.", file=sys.stderr)
        return 13                              # ERROR_INVALID_DATA
    cls = re.search(r"^\s*Class\s*=\s*(\S+)", text, re.I | re.M)
    provider = re.search(r"^\s*Provider\s*=\s*(.+?)\s*$", text, re.I | re.M)
    with Locked():
        store = read("driverstore.json", [])
        digest = hashlib.sha1(text.encode("utf-8")).hexdigest()[:16]
        arch = {"Windows x64": "amd64", "Windows ARM64": "arm64"}.get(environment(), "x86")
        folder = os.path.join(STATE, "DriverStore", "FileRepository", "%s_%s_%s" % (os.path.basename(inf).lower(), arch, digest))
        entry = next((e for e in store if e["OriginalFileName"] == os.path.join(folder, os.path.basename(inf))), None)
        if entry is None:
            # The package is the INF and the files its [SourceDisksFiles] sections name.
            os.makedirs(folder, exist_ok=True)
            shutil.copy2(inf, folder)
            for section in re.findall(r"^\s*\[SourceDisksFiles[^\]]*\]([^\[]*)", text, re.I | re.M):
                for line in section.splitlines():
                    name = line.split(";")[0].split("=")[0].strip()
                    src = os.path.join(os.path.dirname(os.path.abspath(inf)), name)
                    if name and os.path.isfile(src):
                        shutil.copy2(src, folder)
            entry = {"Driver": "oem%d.inf" % len(store), "OriginalFileName": os.path.join(folder, os.path.basename(inf)),
                     "ClassName": cls.group(1) if cls else "", "ProviderName": provider.group(1) if provider else "",
                     "Date": date, "Version": version, "Installed": install}
            store.append(entry)
        else:
            entry["Installed"] = entry["Installed"] or install
        write("driverstore.json", store)
    # Started with no window by the program, pnputil's report is seen nowhere; it is not printed.
    return 0


def add_driver(name, inf, major=None):
    """add-driver NAME INF [MAJOR]: Add-PrinterDriver; records the driver and its spooler registry key.
    Without MAJOR, a v4 INF ([Version] ClassVer=4.0) gives a version-4 driver, any other version 3."""
    if not os.path.isfile(inf):
        return 2                                   # ERROR_FILE_NOT_FOUND
    text = read_inf(inf)
    if major is None:
        major = "4" if re.search(r"^\s*ClassVer\s*=\s*4", text, re.I | re.M) else "3"
    if ('"%s"' % name).lower() not in text.lower():
        return 1797                                # ERROR_UNKNOWN_PRINTER_DRIVER
    date, version = driver_ver(text)
    if version is None:
        return 87
    env = environment()
    with Locked():
        reg = read("registry.json", {})
        key = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\%s\\Drivers\\Version-%s\\%s" % (env, major, name)
        set_reg(reg, key, "DriverVersion", version)
        set_reg(reg, key, "InfPath", os.path.abspath(inf))
        write("registry.json", reg)
        drivers = read("wmi/Win32_PrinterDriver.json", [])
        entry = find(drivers, "Name", name)
        if entry is None:
            entry = {"Name": name}
            drivers.append(entry)
        entry.update({"Version": int(major), "SupportedPlatform": env, "InfName": os.path.abspath(inf),
                      "FilePath": os.path.dirname(os.path.abspath(inf)), "DriverPath": os.path.abspath(inf)})
        write("wmi/Win32_PrinterDriver.json", drivers)
    return 0


def ipp_attributes(url, names):
    """IPP Get-Printer-Attributes of the printer at an ipp:// address: {name: first value}."""
    import struct, urllib.request
    m = re.match(r"^ipps?://(\[[^\]]+\]|[^/:]+)(?::(\d+))?(/.*)?$", url, re.I)
    if not m:
        return None
    def attr(tag, name, value):
        name, value = name.encode(), value.encode()
        return struct.pack(">BH", tag, len(name)) + name + struct.pack(">H", len(value)) + value
    body = struct.pack(">BBHI", 2, 0, 0x000B, 1) + b"\x01" + attr(0x47, "attributes-charset", "utf-8") \
        + attr(0x48, "attributes-natural-language", "en") + attr(0x45, "printer-uri", url)
    for i, n in enumerate(names):
        body += attr(0x44, "requested-attributes" if i == 0 else "", n)
    body += b"\x03"
    http = "http://%s:%s%s" % (m.group(1), m.group(2) or "631", m.group(3) or "/")
    request = urllib.request.Request(http, data=body, headers={"Content-Type": "application/ipp"})
    with urllib.request.urlopen(request, timeout=5) as response:
        data = response.read()
    if len(data) < 8 or struct.unpack(">H", data[2:4])[0] >= 0x0100:
        return None
    result, pos, last = {}, 8, None
    while pos < len(data):
        tag = data[pos]
        pos += 1
        if tag == 0x03:
            break
        if tag < 0x10:
            continue
        nlen = struct.unpack(">H", data[pos:pos + 2])[0]
        name = data[pos + 2:pos + 2 + nlen].decode("utf-8", "replace")
        pos += 2 + nlen
        vlen = struct.unpack(">H", data[pos:pos + 2])[0]
        value = data[pos + 2:pos + 2 + vlen]
        pos += 2 + vlen
        last = name or last
        if name and tag in (0x41, 0x42, 0x44, 0x45, 0x47, 0x48):
            result.setdefault(name, value.decode("utf-8", "replace"))
    return result


def add_ipp_printer(url):
    """add-ipp-printer URL: what Windows does for an IPP printer (Add-Printer -IppURL, the WSD Port
    monitor's AssocIppDirected): asks the printer for its make and model and device ID, then adds a
    WSD port, a queue on the Microsoft IPP Class Driver and the printer's PnP device."""
    import uuid
    url = url.rstrip("\0")
    if "://" not in url:
        # A bare host or address names the printer's standard IPP endpoint.
        host = "[%s]" % url if ":" in url and not url.startswith("[") else url
        url = "ipp://%s:631/ipp/print" % host
    try:
        attrs = ipp_attributes(url, ["printer-make-and-model", "printer-device-id"])
    except Exception as e:
        print("The printer at %s did not answer: %s" % (url, e), file=sys.stderr)
        attrs = None
    if not attrs or not attrs.get("printer-make-and-model"):
        return 3012                                # ERROR_PRINTER_NOT_FOUND
    with Locked():
        # A printer already associated keeps its queue.
        for device in read("pnp.json", []):
            if any(p["KeyName"] == "DEVPKEY_Device_LocationInfo" and p["Data"] == url for p in device.get("Properties", [])):
                return 0
    model = attrs["printer-make-and-model"]
    device_id = attrs.get("printer-device-id") or "MFG:%s;MDL:%s;" % (model.split(" ")[0], model)
    ident = uuid.uuid4()
    port = "WSD-" + str(ident)
    with Locked():
        printers = read("wmi/Win32_Printer.json", [])
        name, n = model, 1
        while find(printers, "DeviceID", name):
            n += 1
            name = "%s (%d)" % (model, n)
        printers.append({"DeviceID": name, "Name": name, "DriverName": "Microsoft IPP Class Driver", "PortName": port})
        write("wmi/Win32_Printer.json", printers)
        devices = read("pnp.json", [])
        devices.append({"InstanceId": "SWD\\IPP\\" + str(ident).upper(), "Name": name, "Class": "PrintQueue",
                        "FriendlyName": name, "Status": "OK",
                        "Properties": [{"KeyName": "DEVPKEY_Device_LocationInfo", "Data": url},
                                       {"KeyName": "DEVPKEY_Device_PrinterPortName", "Data": port},
                                       {"KeyName": "DEVPKEY_Device_BusReportedDeviceDesc", "Data": model},
                                       {"KeyName": "DEVPKEY_Device_DeviceId1284", "Data": device_id}]})
        write("pnp.json", devices)
    return 0


def publisher_id(publisher):
    """The 13-character publisher ID of a package family name (Crockford base32 of the SHA-256 of the
    UTF-16 publisher name, first 65 bits)."""
    digest = int.from_bytes(hashlib.sha256(publisher.encode("utf-16-le")).digest()[:8], "big") << 1
    alphabet = "0123456789abcdefghjkmnpqrstvwxyz"
    return "".join(alphabet[(digest >> (60 - 5 * i)) & 31] for i in range(13))


def appx_log(message, activity):
    log = read("appxlog.json", [])
    log.append({"Time": time.strftime("%Y-%m-%dT%H:%M:%S"), "ID": 400 if "error" in message else 300,
                "Message": message, "ActivityId": activity})
    write("appxlog.json", log)


def appx_add(installer):
    """appx-add FILE: Add-AppxPackage -AppInstallerFile; the package named by the .appinstaller file's
    MainPackage (or MainBundle) is recorded, and the deployment log gets its entry."""
    import uuid
    import xml.etree.ElementTree as ET
    activity = "{%s}" % uuid.uuid4()
    try:
        root = ET.parse(installer).getroot()
        main = next(e for e in root if e.tag.split("}")[-1] in ("MainPackage", "MainBundle"))
        name, version, publisher = main.get("Name"), main.get("Version"), main.get("Publisher")
        arch = main.get("ProcessorArchitecture") or "neutral"
        if not (name and version and publisher):
            raise ValueError
    except (OSError, ValueError, StopIteration, ET.ParseError) as e:
        code = 0x80070002 if isinstance(e, OSError) else 0x80080204   # file not found / bad manifest
        with Locked():
            appx_log("Deployment Add operation on %s failed with error code 0x%08X." % (installer, code), activity)
        print("0x%08X" % code)
        return 1
    full = "%s_%s_%s__%s" % (name, version, arch, publisher_id(publisher))
    with Locked():
        packages = [p for p in read("appx.json", []) if p["Name"] != name]
        packages.append({"Name": name, "Version": version, "Publisher": publisher, "PackageFullName": full,
                         "InstallLocation": os.path.join(STATE, "WindowsApps", full)})
        write("appx.json", packages)
        appx_log("Deployment Add operation on Package %s from: (%s) finished successfully." % (full, installer), activity)
    return 0


def appx_remove(full):
    """appx-remove PACKAGEFULLNAME: Remove-AppxPackage."""
    import uuid
    activity = "{%s}" % uuid.uuid4()
    with Locked():
        packages = read("appx.json", [])
        left = [p for p in packages if p["PackageFullName"].lower() != full.lower()]
        if len(left) == len(packages):
            appx_log("Deployment Remove operation on Package %s failed with error code 0x80073CF1." % full, activity)
            print("0x80073CF1")
            return 1
        write("appx.json", left)
        appx_log("Deployment Remove operation on Package %s finished successfully." % full, activity)
    return 0


def reg_file(text):
    """The keys and values of a registry file (REGEDIT4 / version 5.00): [(key, name, value)]."""
    entries, key = [], None
    for line in text.splitlines():
        line = line.strip()
        m = re.match(r"^\[(.+)\]$", line)
        if m:
            key = m.group(1)
            continue
        m = re.match(r'^(@|"((?:\\.|[^"\\])*)")=(?:"((?:\\.|[^"\\])*)"|dword:([0-9a-fA-F]{1,8}))$', line)
        if key and m:
            name = "" if m.group(1) == "@" else re.sub(r"\\(.)", r"\1", m.group(2))
            if m.group(4) is not None:
                value = int(m.group(4), 16)
                value = value - (1 << 32) if value >= 1 << 31 else value
            else:
                value = re.sub(r"\\(.)", r"\1", m.group(3))
            entries.append((key, name, value))
    return entries


def windows_path(path):
    """A relative path as Windows resolves it: the working folder joined with a backslash, which
    here is part of the name of a folder such as "/usr/share\\Vendor\\temp\\"."""
    if os.path.exists(path) or os.path.isabs(path):
        return path
    cwd = os.getcwd()
    return cwd + ("" if cwd.endswith("\\") else "\\") + path


def msiexec(*args):
    """msiexec /i PACKAGE [/qn ...] | /x PACKAGE: installs or removes a Windows Installer package. The
    stand-in packages of stubs/server are registry files: installing writes their values (an
    ...\\Uninstall\\<product> key names the product: DisplayName, DisplayVersion) and records the
    product (Win32_Product); removing takes the product away again."""
    args = list(args)
    ops = [i for i, a in enumerate(args) if a.lower() in ("/i", "/package", "/x", "/uninstall")]
    pkgs = [args[ops[0] + 1]] if ops and ops[0] + 1 < len(args) else []
    if not ops or not pkgs:
        return 1639                                # ERROR_INVALID_COMMAND_LINE
    install = args[ops[0]].lower() in ("/i", "/package")
    pkg = windows_path(pkgs[0])
    if not os.path.isfile(pkg):
        return 1619                                # ERROR_INSTALL_PACKAGE_OPEN_FAILED
    with open(pkg, "rb") as f:
        raw = f.read()
    text = raw.decode("utf-16") if raw[:2] == b"\xff\xfe" else raw.decode("utf-8", "replace")
    if not re.match(r"^\s*(REGEDIT4|Windows Registry Editor Version 5\.00)", text):
        return 1620                                # ERROR_INSTALL_PACKAGE_INVALID
    entries = reg_file(text)
    name = next((v for k, n, v in entries if "\\uninstall\\" in k.lower() and n == "DisplayName"), os.path.splitext(os.path.basename(pkg))[0])
    version = next((str(v) for k, n, v in entries if "\\uninstall\\" in k.lower() and n == "DisplayVersion"), "")
    with Locked():
        products = read("wmi/Win32_Product.json", [])
        entry = find(products, "Name", name)
        reg = read("registry.json", {})
        if install:
            for key, value_name, value in entries:
                set_reg(reg, key, value_name, value)
            if entry is None:
                entry = {"Name": name}
                products.append(entry)
            entry.update({"Version": version, "PackageCache": os.path.abspath(pkg), "InstallDate": time.strftime("%Y%m%d")})
        else:
            if entry is None:
                return 1605                        # ERROR_UNKNOWN_PRODUCT
            for key in {k.lower() for k, n, v in entries}:
                for existing in [k for k in reg if k.lower() == key]:
                    del reg[existing]
            products.remove(entry)
        write("registry.json", reg)
        write("wmi/Win32_Product.json", products)
    return 0


def shell_open(target, *args):
    """open TARGET: what the Windows shell does with a file or web address (xdg-open here)."""
    if re.match(r"^[a-z][a-z0-9+.-]*://", target, re.I) or target.lower().startswith("mailto:"):
        with Locked():
            opened = read("opened.json", [])
            opened.append({"Target": target, "Time": time.strftime("%Y-%m-%dT%H:%M:%S")})
            write("opened.json", opened)
        return 0
    if target.lower().startswith("file://"):
        target = target[7:]
    target = windows_path(target)
    if not os.path.exists(target):
        return 2
    if target.lower().endswith(".msi"):
        return msiexec("/i", target)
    with Locked():
        opened = read("opened.json", [])
        opened.append({"Target": os.path.abspath(target), "Time": time.strftime("%Y-%m-%dT%H:%M:%S")})
        write("opened.json", opened)
    return 0


COMMANDS = {"printer-exists": printer_exists, "set-printer-data": set_printer_data, "pnputil": pnputil,
            "add-driver": add_driver, "add-ipp-printer": add_ipp_printer, "appx-add": appx_add,
            "appx-remove": appx_remove, "msiexec": msiexec, "open": shell_open}

if __name__ == "__main__":
    if len(sys.argv) < 2 or sys.argv[1] not in COMMANDS:
        print("usage: winstate.py " + "|".join(COMMANDS), file=sys.stderr)
        sys.exit(87)
    code = COMMANDS[sys.argv[1]](*sys.argv[2:])
    # An exit status holds 8 bits: a larger Windows error code is printed and leaves as 1.
    if code > 255:
        print("error %d" % code, file=sys.stderr)
    sys.exit(code if code <= 255 else 1)
