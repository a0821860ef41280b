#!/bin/bash
# Stand-in for a SeltaLio series electronic load on its RS-232 line.
# Attach it to a pseudo-terminal with socat:
#   socat pty,raw,echo=0,link=PATH EXEC:"stubs/seltalio.sh V I"
# It answers each line that SeltaLioSeries sends, ending with CR LF: the measured
# values come from V (volts) and I (amperes); only the identity line is fixed.
V=$1
I=$2
read -r R P OUTPUT < <(awk -v v="$V" -v i="$I" 'BEGIN { print ((i == 0) ? "9.9E+37" : v / i), v * i, ((i == 0) ? 0 : 1) }')
while read -r line; do
	case "${line%$'\r'}" in
	"MEAS:VOLT?") answer=$V ;;
	"MEAS:CURR?") answer=$I ;;
	"MEAS:RES?") answer=$R ;;
	"MEAS:POW?") answer=$P ;;
	"INP?") answer=$OUTPUT ;;
	"*IDN?") answer="SELTALIO,SLE-150,0001234,1.02" ;;
	*) continue ;;
	esac
	printf '%s\r\n' "$answer"
done
