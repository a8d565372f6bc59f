#!/bin/sh
# Installs the talon6 stand-ins where Mono starts Event's tools: Mono turns
# C:\Users\...\X.exe into /Users/.../X.exe (drive letter dropped, backslashes turned).
set -e
cd "$(dirname "$0")"
for n in ParkMountTalon6Gracefuly ParkMountTalon6Immediately KillParkMountTalon6Gracefuly; do
	d="/Users/BelriTec/Documents/Visual Studio 2017/Projects/$n/$n/bin/Debug"
	mkdir -p "$d"
	cp "$n.sh" "$d/$n.exe"
	chmod +x "$d/$n.exe"
done
