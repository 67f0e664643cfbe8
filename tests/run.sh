#!/usr/bin/env bash
# Builds the program, then runs it as a user does (mono, Enter on standard input), each case with
# its own copy of the exe, registry folder, stand-in spooler and stand-in system folder.
set -u
cd "$(dirname "$0")/.."
dotnet build src --nologo -v q || exit 1
export MONO_IOMAP=all
NT=("CSF Writer" "Black Ice EMF Driver" "EMF Print Processor" "Ice Monitor E")
TS=("CSF Writer" "Black Ice EMF Driver TS" "EMF PrintProcessorTS" "Ice Monitor TS E")
SUCCESS="Finished removing BlackIce. Press Enter to Exit."
passed=0 failed=0
scratch=$(mktemp -d)
trap 'chattr -R -i "$scratch" 2>/dev/null; rm -rf "$scratch"' EXIT

# run VALUES LINE...: runs the program with VALUES in ProductOptions and a spooler holding the
# LINEs; the system folder is stubs/system with a file in each folder that no pattern matches,
# then changed by the command in $prepare, if any.
run() {
    dir=$(mktemp -d -p "$scratch")
    cp src/bin/Debug/net48/BlackIce_14_Cleanup.exe* "$dir"
    mkdir -p "$dir/registry/LocalMachine/system/currentcontrolset/control/productoptions"
    echo "<values>$1</values>" > "$dir/registry/LocalMachine/system/currentcontrolset/control/productoptions/values.xml"
    shift
    printf '%s\n' "$@" > "$dir/spooler.txt"
    cp -r stubs/system "$dir"
    touch "$dir/system/Keep.dll" "$dir/system/spool/drivers/x64/Keep.dll" "$dir/system/spool/drivers/x64/3/Keep.dll"
    eval "${prepare:-}"
    out=$(echo | MONO_REGISTRY_PATH="$dir/registry" BUERMV_SPOOLER="$dir/spooler.txt" \
        SYSTEM_DIRECTORY="$dir/system" mono "$dir/BlackIce_14_Cleanup.exe" 2>&1)
}

expect() {
    eval "$1" && return
    echo "  expected: $1"
    echo "  output: $out"
    return 1
}

# cleaned [KEPT]: the system folder holds the Keep.dll files and the files KEPT ("./a ./b ") alone.
cleaned() {
    [ "$(cd "$dir/system" && find . -type f | sort | tr '\n' ' ')" = "${1:-}./Keep.dll ./spool/drivers/x64/3/Keep.dll ./spool/drivers/x64/Keep.dll " ]
}

workstation_uninstalls_nt_and_cleans_up() {
    run '<value name="ProductType" type="string">WinNT</value>' "${NT[@]}" "Other Printer"
    expect '[ -f "$dir/BuERmvNT.dll" ] && [ ! -e "$dir/BuERmvTS.dll" ]' &&
    expect '[ "$(cat "$dir/spooler.txt")" = "Other Printer" ]' &&
    expect cleaned &&
    expect '[ "$out" = "$SUCCESS" ]' || return 1
    # A 32-bit system has no x64 spool folders.
    prepare='rm -r "$dir/system/spool"' run '<value name="ProductType" type="string">WinNT</value>' "${NT[@]}"
    expect '[ "$(cd "$dir/system" && find . -type f)" = "./Keep.dll" ]' &&
    expect '[ "$out" = "$SUCCESS" ]'
}

server_and_missing_value_uninstall_ts() {
    for values in '<value name="ProductType" type="string">ServerNT</value>' ''; do
        run "$values" "${TS[@]}" "${NT[@]:1}"
        expect '[ -f "$dir/BuERmvTS.dll" ] && [ ! -e "$dir/BuERmvNT.dll" ]' &&
        expect '[ "$(cat "$dir/spooler.txt")" = "$(printf "%s\n" "${NT[@]:1}")" ]' &&
        expect '[ "$out" = "$SUCCESS" ]' || return 1
    done
}

printer_not_installed_reports_problem_after_cleanup() {
    run '<value name="ProductType" type="string">WinNT</value>' "${NT[@]:1}"
    expect '[ "$out" = "There was a problem uninstalling the BlackIce Print Driver." ]' &&
    expect cleaned || return 1
    # The spooler still has the monitor loaded, so it can't be deleted (an immutable file here).
    prepare='chattr +i "$dir/system/BuEMon.dll"' run '<value name="ProductType" type="string">WinNT</value>' "${NT[@]:1}"
    expect '[ "$out" = "There was a problem uninstalling the BlackIce Print Driver." ]' &&
    expect 'cleaned "./BuEMon.dll "'
}

for test in workstation_uninstalls_nt_and_cleans_up server_and_missing_value_uninstall_ts \
        printer_not_installed_reports_problem_after_cleanup; do
    if $test; then passed=$((passed + 1)); echo "ok: $test"; else failed=$((failed + 1)); echo "FAILED: $test"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
