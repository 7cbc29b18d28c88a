# Stand-in printers (not part of the program), sourced by stubs/up: two SNMP printers (Debian's
# snmpd, one instance per printer on 127.0.0.1 and 127.0.0.2, port 161) and one IPP printer
# (ippeveprinter from cups-ipp-utils on 127.0.0.3, port 631). Idempotent: what runs is kept.
PRINTERS="$STUBS/printers"

printers_missing=""
command -v snmpd >/dev/null 2>&1 || printers_missing="$printers_missing snmpd"
command -v ippeveprinter >/dev/null 2>&1 || printers_missing="$printers_missing cups-ipp-utils"
command -v avahi-daemon >/dev/null 2>&1 || printers_missing="$printers_missing avahi-daemon"
command -v dbus-daemon >/dev/null 2>&1 || printers_missing="$printers_missing dbus"
[ -n "$(ls /usr/lib/*/libnss_wrapper.so 2>/dev/null)" ] || printers_missing="$printers_missing libnss-wrapper"
if [ -n "$printers_missing" ]; then
    apt-get update -qq >/tmp/printers-apt.log 2>&1 || true
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $printers_missing >>/tmp/printers-apt.log 2>&1
fi

# Host names of the printers, so that the program's reverse look-up of their addresses stays on
# this machine.
if ! grep -q "zentra-gamma" /etc/hosts; then
    printf '# printer stand-ins (stubs/printers/up.sh)\n127.0.0.2 zentra-beta\n127.0.0.3 zentra-gamma\n' >>/etc/hosts
fi

# True when the pid file names a live process (not a zombie left unreaped).
printers_running() {
    [ -f "$1" ] && [ -f "/proc/$(cat "$1")/status" ] && ! grep -q '^State:[[:space:]]*Z' "/proc/$(cat "$1")/status"
}

# SNMP printers: own config each (-C: no system config), no MIB files loaded, log and pid in /tmp.
for printer in alpha beta; do
    if ! printers_running "/tmp/snmpd-$printer.pid"; then
        mkdir -p "/tmp/snmpd-$printer"
        MIBS= SNMP_PERSISTENT_DIR="/tmp/snmpd-$printer" /usr/sbin/snmpd -C -c "$PRINTERS/snmpd-$printer.conf" \
            -M /nonexistent -m "" -Lf "/tmp/snmpd-$printer.log" -p "/tmp/snmpd-$printer.pid"
    fi
done

# ippeveprinter needs a DNS-SD daemon: a system D-Bus and avahi-daemon that uses no interface.
# (a bus socket without a pid file is taken as a bus started by the machine).
if [ ! -S /run/dbus/system_bus_socket ] || { [ -f /run/dbus/pid ] && ! printers_running /run/dbus/pid; }; then
    mkdir -p /run/dbus
    rm -f /run/dbus/pid /run/dbus/system_bus_socket
    dbus-daemon --system --fork >/dev/null
fi
if ! printers_running /run/avahi-daemon/pid; then
    rm -f /run/avahi-daemon/pid
    avahi-daemon -f "$PRINTERS/avahi-daemon.conf" -D --no-drop-root --no-chroot
    sleep 0.5
fi

# IPP printer: it listens on the first IPv4 and IPv6 address of its host name, which a hosts
# file of its own (nss_wrapper) makes 127.0.0.3 and ::1 (glibc would give 127.0.0.1 for ::1).
if ! printers_running /tmp/ippeveprinter.pid; then
    mkdir -p /tmp/ippeveprinter-spool
    printf '127.0.0.3 zentra-gamma\n::1 zentra-gamma\n' >/tmp/ippeveprinter-hosts
    LD_PRELOAD="$(ls /usr/lib/*/libnss_wrapper.so | head -n 1)" NSS_WRAPPER_HOSTS=/tmp/ippeveprinter-hosts \
    nohup ippeveprinter -n zentra-gamma -p 631 -M Zentra -m "Gamma 700" -l "Lab 3" \
    -d /tmp/ippeveprinter-spool "ZENTRA-GAMMA" >/tmp/ippeveprinter.log 2>&1 </dev/null &
    echo $! >/tmp/ippeveprinter.pid
fi

# Wait (up to 5 s) until the IPP printer accepts connections.
for printers_try in 1 2 3 4 5 6 7 8 9 10; do
    (exec 3<>/dev/tcp/127.0.0.3/631) 2>/dev/null && break
    sleep 0.5
done

# SNMP discovery sends to this address instead of the broadcast address.
export DRADATIA_SNMP="${DRADATIA_SNMP:-127.0.0.1}"
