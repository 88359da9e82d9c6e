#!/usr/bin/env bash
# Stand-in for the semen analyzer (a device): appends one test record to its tab-separated data
# file, the header line first when the file is new or empty, with today's date and time and
# made-up measurements.
# Usage: analyzer.sh DATAFILE SERIAL ID NAME
set -e
file=$1 serial=$2 id=$3 name=$4
fields="SERIAL_NUMBER DATE TIME ID NAME VOLUME DILUTION"
for group in TOTAL MOTILE_WHO SLOW MOTILE STATIC RAPID MEDIUM; do
  fields="$fields ${group}_COUNT ${group}_PCT ${group}_CONC ${group}_SAMPLE"
done
fields="$fields VCL LIN ELONGATION VSL ALH SIZE VAP BCF STR"
mkdir -p "$(dirname "$file")"
if [ ! -s "$file" ]; then
  echo "$fields" | tr ' ' '\t' >> "$file"
fi
t=$'\t'
record="$serial$t$(date +%d/%m/%Y)$t$(date +%H:%M:%S)$t$id$t$name"
for field in $fields; do
  case $field in
    SERIAL_NUMBER|DATE|TIME|ID|NAME) ;;
    *_COUNT) record="$record$t$((RANDOM % 500))" ;;
    *) record="$record$t$((RANDOM % 100)).$((RANDOM % 10))" ;;
  esac
done
echo "$record" >> "$file"
