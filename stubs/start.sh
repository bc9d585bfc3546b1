#!/usr/bin/env bash
# 启动：准备宿主机替身，构建，在 $DISPLAY 上运行 SnailPrinter.exe；没有显示器时先启动 Xvfb。
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/host-setup.sh"
dotnet build "$here/../src/SnailPrinter.csproj" -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  n=99
  while [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x800x24 >/dev/null 2>&1 &
  export DISPLAY=:$n
  while [ ! -e /tmp/.X11-unix/X$n ]; do sleep 0.2; done
  echo "没有显示器，已启动 Xvfb $DISPLAY"
else
  echo "使用显示器 $DISPLAY"
fi
export PATH="$here:$PATH"
exec mono "$here/../src/bin/Debug/net48/SnailPrinter.exe"
