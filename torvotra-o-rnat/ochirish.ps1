# Removes what ornatish.ps1 made but the running uninstaller, which torvotra-o-rnat.exe /uninstall
# schedules for deletion at restart after it deletes the uninstall entry. It runs this script as
# ochirish.ps1 -Sukut, with nothing to ask; it exits 0 only when everything is gone.
param([switch]$Sukut)
. (Join-Path $PSScriptRoot 'umumiy.ps1')
try {
    Yoz "O'chirish boshlandi"
    Toxtat | Out-Null
    Remove-Item -Path $Yorliq -Force -ErrorAction SilentlyContinue
    Remove-ItemProperty -Path $Avto -Name 'TORVOTRA' -ErrorAction SilentlyContinue
    Get-ChildItem -Path $Papka -Exclude 'torvotra-o-rnat.exe' -ErrorAction SilentlyContinue | Remove-Item -Recurse -Force
    Yoz "O'chirildi"
    exit 0
} catch {
    Yoz "Xato: $_"
    exit 1
}
