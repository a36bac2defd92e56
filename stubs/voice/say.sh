#!/usr/bin/env bash
# Stand-in for the voice listener (a microphone with a speech recognizer, a device): the words
# given as arguments are one spoken order. It writes one order file in the listener's protocol,
# cmd_<n>.txt holding "text|seconds spoken|seconds since speech ended", first under another name
# and then renamed, into <UserData>/DoppelV2/voice/ (UserData is $USERDATA_DIR, else ./UserData).
#   stubs/voice/say.sh follow me
# SPOKEN and SINCE set the two timings (defaults 1.00 and 0.10).
set -euo pipefail
dir="${USERDATA_DIR:-UserData}/DoppelV2/voice"
mkdir -p "$dir"
n=$(date +%s%N)
text=$(printf '%s' "$*" | tr '|' ' ')
printf '%s|%s|%s' "$text" "${SPOKEN:-1.00}" "${SINCE:-0.10}" > "$dir/.say_$n.tmp"
mv "$dir/.say_$n.tmp" "$dir/cmd_$n.txt"
