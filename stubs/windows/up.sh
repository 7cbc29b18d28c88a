# Stand-in for Windows (not part of the program), sourced by stubs/up: the state folder of the
# stand-in Windows (DRADATIA_WINSTATE), the Windows programs (stubs/bin: pnputil, msiexec, and
# xdg-open, which .NET's shell execute runs here) on PATH, and the Windows cmdlets
# (stubs/powershell) on PSModulePath. The C stand-ins in stubs/win32 are built by the build itself.
command -v python3 >/dev/null 2>&1 || { apt-get update && apt-get install -y python3; }
command -v gcc >/dev/null 2>&1 || { apt-get update && apt-get install -y gcc; }
export DRADATIA_WINSTATE="${DRADATIA_WINSTATE:-/tmp/dradatia-windows}"
mkdir -p "$DRADATIA_WINSTATE"
case ":$PATH:" in
    *":$STUBS/bin:"*) ;;
    *) export PATH="$STUBS/bin:$PATH" ;;
esac
case ":${PSModulePath:-}:" in
    *":$STUBS/powershell:"*) ;;
    *) export PSModulePath="$STUBS/powershell${PSModulePath:+:$PSModulePath}" ;;
esac
