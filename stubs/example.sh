#!/usr/bin/env bash
# Starts the stand-ins with the example data of stubs/example.sql and puts events on the mail
# server stand-in for perito@example.it, as the README's start shows: a new one, a weekly recurring
# one, two duplicates and a changed version of the appointment 'esempioaggiornato'.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/stubs.sh" start "$here/example.sql"

b64() { printf '%s' "$1" | base64 -w0; }
# event GUID KEY=VALUE ...: AddCalendarEx with each value Base64-encoded, as the program sends them.
event() {
  local keys="" vals="" pair
  for pair in "${@:2}" "guid=$1"; do
    keys+="<string>${pair%%=*}</string>"
    vals+="<string>$(b64 "${pair#*=}")</string>"
  done
  curl -sf -o /dev/null -H 'Content-Type: text/xml; charset=utf-8' -H 'SOAPAction: "http://tempuri.org/AddCalendarEx"' \
    --data "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><AddCalendarEx xmlns=\"http://tempuri.org/\"><username>perito@example.it</username><password>perito</password><owner>perito@example.it</owner><item><key>$keys</key><val>$vals</val></item></AddCalendarEx></soap:Body></soap:Envelope>" \
    http://127.0.0.1:8085/Services/svcOutlookAddin.asmx
}
day() { date -d "$1" '+%m/%d/%Y'; }
event esempionuovo subject="Perizia Bianchi" description="Danni da grandine" "startDate=$(day tomorrow) 08:00" "endDate=$(day tomorrow) 09:00"
event esempioricorrente subject="Riunione di studio" "startDate=$(day tomorrow) 13:00" "endDate=$(day tomorrow) 14:00" \
  recurring=True weekly=True interval=1 occurrences=10 daysofweek=2
event esempiodoppio1 subject="Telefonata" "startDate=$(day '3 days') 10:00" "endDate=$(day '3 days') 10:30"
event esempiodoppio2 subject="Telefonata" "startDate=$(day '3 days') 10:00" "endDate=$(day '3 days') 10:30"
event esempioaggiornato subject="Perizia Verdi" description="Spostata al pomeriggio" "startDate=$(day '2 days') 14:00" "endDate=$(day '2 days') 15:00"
echo "stand-ins running with the example data; stop them with: bash stubs/stubs.sh stop"
