#!/usr/bin/env bash
# Stand-in firmware: the *.bin files here are small placeholder images (no real firmware is to be
# had). This script encrypted them into the program's embedded payloads, src/Firmware/*.bin.enc,
# with the keys that FirmwareBundle holds: "RRF1", a random IV, the AES-256-CBC ciphertext and an
# HMAC-SHA256 over everything before it.
set -euo pipefail
cd "$(dirname "$0")"
encryption_key=a3a433c95676d869e055a87e78dd800f953ba06417af69dac722be4926af7d78
authentication_key=f81165ed94ecbea02ad3e530ca8e73a21455b0e4a65a0df00727c57825d8fcb6
for image in *.bin; do
    payload=../../src/Firmware/$image.enc
    iv=$(openssl rand -hex 16)
    { printf 'RRF1'; printf "$(sed 's/../\\x&/g' <<< "$iv")"; openssl enc -aes-256-cbc -K "$encryption_key" -iv "$iv" -in "$image"; } > "$payload.part"
    openssl dgst -sha256 -mac HMAC -macopt "hexkey:$authentication_key" -binary "$payload.part" | cat "$payload.part" - > "$payload"
    rm "$payload.part"
    echo "$(sha256sum "$image" | cut -d' ' -f1)  $image"
done
