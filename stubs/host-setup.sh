#!/usr/bin/env bash
# 宿主机替身：安装程序与测试所需的 Debian 包，编译 winspool.drv 替身，启动 cupsd 并添加虚拟 PDF 打印机
# （票据打印机的替身，每页打印结果落在 $HOME/PDF），建好 Windows 本来就有的注册表启动项键。以 root 运行，可重复执行。
set -euo pipefail
packages="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-net-http4.0-cil
  libmono-system-drawing4.0-cil libgdiplus xvfb xauth cups printer-driver-cups-pdf poppler-utils fonts-wqy-microhei gcc libcups2-dev"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
fi
winspool="$(dirname "$0")/winspool.c"
if [ "$winspool" -nt /usr/local/lib/libwinspool.drv.so ]; then
  gcc -shared -fPIC -O2 -Wl,-soname,libwinspool.drv.so -o /usr/local/lib/libwinspool.drv.so "$winspool" -lcups
  ldconfig
fi
pgrep -x -r R,S,D cupsd >/dev/null || cupsd
for _ in $(seq 30); do LC_ALL=C lpstat -r 2>/dev/null | grep -qx "scheduler is running" && break; sleep 1; done
if ! lpstat -p SnailBillPrinter >/dev/null 2>&1; then
  lpadmin -p SnailBillPrinter -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
fi
lpadmin -d SnailBillPrinter
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
