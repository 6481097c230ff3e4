#!/bin/bash
# Stand-in helper for the whisper stand-ins (whisper-cli.exe, ffmpeg.exe); own code written from
# their callers. Usage: recognize.sh AUDIO OUTFILE. Decodes AUDIO with Debian's ffmpeg to 16 kHz
# mono 16-bit, recognizes it with Debian's pocketsphinx (en-us model: English only, whatever
# language was asked) and writes the transcript to OUTFILE as one UTF-8 line. Exits non-zero on
# failure. Edge silence is trimmed and replaced by 0.5 s pads, and faint fixed-seed noise is mixed in:
# pocketsphinx does much better on espeak-ng speech that way.
set -u
[ $# -eq 2 ] || { echo "usage: recognize.sh AUDIO OUTFILE" >&2; exit 2; }
[ -f "$1" ] || { echo "recognize: no audio file: $1" >&2; exit 1; }
tmp=$(mktemp -d) || exit 1; trap 'rm -rf "$tmp"' EXIT
/usr/bin/ffmpeg -nostdin -hide_banner -loglevel error -y -i "$1" -vn -ar 16000 -ac 1 -c:a pcm_s16le "$tmp/a.wav" || { echo "recognize: cannot decode $1" >&2; exit 1; }
sox "$tmp/a.wav" "$tmp/b.wav" silence 1 0.02 0.5% reverse silence 1 0.02 0.5% reverse pad 0.5 0.5 || exit 1
n=$(soxi -s "$tmp/b.wav") || exit 1
if [ "$n" -gt 16000 ]; then   # more than the pads alone: something was said
  sox -R -n -r 16000 -c 1 -b 16 "$tmp/n.wav" synth "${n}s" whitenoise vol 0.002 && sox -m "$tmp/b.wav" "$tmp/n.wav" "$tmp/c.wav" || exit 1
  pocketsphinx_continuous -infile "$tmp/c.wav" -remove_noise no >"$tmp/hyp" 2>"$tmp/log" || { tail -5 "$tmp/log" >&2; echo "recognize: pocketsphinx failed" >&2; exit 1; }
else : >"$tmp/hyp"; fi
printf "%s\n" "$(tr -s ' \n' '  ' <"$tmp/hyp" | sed 's/^ *//; s/ *$//')" >"$tmp/txt" && mv -f "$tmp/txt" "$2"
