#!/bin/sh
# Stand-in for mt.exe (Windows-only), for the Linux compile check: copies the first input
# manifest to the -out: path.
input=""; output=""
for a in "$@"; do
  case "$a" in
    -out:*) output="${a#-out:}" ;;
    -manifest) ;;
    -*) ;;
    *) [ -z "$input" ] && input="$a" ;;
  esac
done
[ -n "$input" ] && [ -n "$output" ] && cp "$input" "$output"
exit 0
