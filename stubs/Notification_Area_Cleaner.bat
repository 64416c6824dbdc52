#!/usr/bin/env bash
# Stand-in for Notification_Area_Cleaner.bat, which ClearTrayIconCache looks for beside the exe.
# It removes the IconStreams and PastIconsStream values from the TrayNotify keys that
# _TrayNotifyKey1-3 name, in the current user's Mono store ($HOME/.mono/registry/CurrentUser).
store="$HOME/.mono/registry/CurrentUser"
for key in "local settings/software/microsoft/windows/currentversion/traynotify" \
           "software/classes/local settings/software/microsoft/windows/currentversion/traynotify" \
           "software/microsoft/windows/currentversion/explorer/traynotify"; do
    values="$store/$key/values.xml"
    [ -f "$values" ] || continue
    perl -0pi -e 's{<value name="(?:IconStreams|PastIconsStream)"\s[^>]*?(?:/>|>.*?</value>)\n?}{}gs' "$values"
done
exit 0
