#!/bin/sh
# Stand-in for ParkMountTalon6Immediately.exe, the park tool that WatchDog's Event starts:
# records that it ran by appending a line to talon6.log in the working folder.
echo "$(date '+%F %T') ParkMountTalon6Immediately ran" >> talon6.log
