# Stand-in for the maker's servers (not part of the program), sourced by stubs/up: fills
# /tmp/dradatia-server from stubs/server (prepare.py builds the driver zips and installers that
# ObvoTor.xml names), serves it with python3's http.server on 127.0.0.1:8631 (started once,
# detached; a later run finds it answering and leaves it), and points the program at it:
#   OBVOTOR        the manifest's address (XManifest downloads it from there)
#   DRADATIA_EULA  the EULA service's address; EulaDownloadHelper appends the language to it
# Values already set in the environment are kept.
DRADATIA_SERVER_DIR=/tmp/dradatia-server
DRADATIA_SERVER_URL=http://127.0.0.1:8631/
python3 "$STUBS/server/prepare.py" "$STUBS/server" "$DRADATIA_SERVER_DIR"

# True when our manifest answers at the address (no proxy: the request stays on this machine).
dradatia_server_answers()
{
    python3 -c 'import sys, urllib.request as u
try:
    d = u.build_opener(u.ProxyHandler({})).open(sys.argv[1] + "ObvoTor.xml", timeout=2).read()
except Exception:
    sys.exit(1)
sys.exit(0 if b"<ObvoTor>" in d else 1)' "$DRADATIA_SERVER_URL"
}

if ! dradatia_server_answers; then
    nohup setsid python3 -m http.server 8631 --bind 127.0.0.1 --directory "$DRADATIA_SERVER_DIR" \
        </dev/null >/tmp/dradatia-server.log 2>&1 &
    for _ in $(seq 50); do
        dradatia_server_answers && break
        sleep 0.2
    done
    if ! dradatia_server_answers; then
        echo "stubs/server: nothing serves the manifest at $DRADATIA_SERVER_URL (see /tmp/dradatia-server.log)" >&2
        return 1
    fi
fi

export OBVOTOR="${OBVOTOR:-${DRADATIA_SERVER_URL}ObvoTor.xml}"
export DRADATIA_EULA="${DRADATIA_EULA:-${DRADATIA_SERVER_URL}eula.json?eulaId=88&locale=}"
unset -f dradatia_server_answers
unset DRADATIA_SERVER_DIR DRADATIA_SERVER_URL
