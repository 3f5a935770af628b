# Installs TORVOTRA from the package unpacked beside this script. torvotra-o-rnat.exe runs it as
# ornatish.ps1 -Paket -PaketVersiya <version>; it exits 0 only when everything is in place.
param([switch]$Paket, [string]$PaketVersiya)
. (Join-Path $PSScriptRoot 'umumiy.ps1')
try {
    Yoz "O'rnatish boshlandi: $PaketVersiya"
    $ishlardi = Toxtat
    New-Item -ItemType Directory -Force -Path $Papka | Out-Null
    Get-ChildItem -Path $PSScriptRoot -Exclude '*.ps1', 'versiya.txt' | Copy-Item -Destination $Papka -Recurse -Force
    # The installer that started this script stays beside the program, for uninstalling.
    $ota = (Get-CimInstance Win32_Process -Filter "ProcessId=$PID").ParentProcessId
    Copy-Item -Path (Get-CimInstance Win32_Process -Filter "ProcessId=$ota").ExecutablePath -Destination $Ornatuvchi -Force

    $y = (New-Object -ComObject WScript.Shell).CreateShortcut($Yorliq)
    $y.TargetPath = $Dastur
    $y.Arguments = '--kassa'
    $y.WorkingDirectory = $Papka
    $y.Save()
    Set-ItemProperty -Path $Avto -Name 'TORVOTRA' -Value ('"' + $Dastur + '"')

    New-Item -Path $Royxat -Force | Out-Null
    Set-ItemProperty -Path $Royxat -Name 'DisplayName' -Value 'TORVOTRA'
    Set-ItemProperty -Path $Royxat -Name 'DisplayVersion' -Value $PaketVersiya
    Set-ItemProperty -Path $Royxat -Name 'DisplayIcon' -Value $Dastur
    Set-ItemProperty -Path $Royxat -Name 'UninstallString' -Value ('"' + $Ornatuvchi + '" /uninstall')

    if ($ishlardi) { Start-Process -FilePath $Dastur }
    Yoz "O'rnatildi: $PaketVersiya"
    exit 0
} catch {
    Yoz "Xato: $_"
    exit 1
}
