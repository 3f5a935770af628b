# Shared by ornatish.ps1 and ochirish.ps1, which dot-source it: where TORVOTRA is installed, what
# the install adds to Windows, and the log under %ProgramData%\TORVOTRA\jurnal.
$ErrorActionPreference = 'Stop'
$Papka = Join-Path $env:ProgramFiles 'TORVOTRA'
$Dastur = Join-Path $Papka 'TORVOTRA.exe'
$Ornatuvchi = Join-Path $Papka 'torvotra-o-rnat.exe'
$Yorliq = Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'TORVOTRA kassa.lnk'
$Avto = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run'
$Royxat = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TORVOTRA'
$Jurnal = Join-Path $env:ProgramData 'TORVOTRA\jurnal'

function Yoz([string]$Matn) {
    New-Item -ItemType Directory -Force -Path $Jurnal | Out-Null
    Add-Content -Path (Join-Path $Jurnal 'ornatish.log') -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $Matn)
}

# Stops running copies of the tray app; returns whether any ran.
function Toxtat {
    $ishlar = @(Get-Process -Name 'TORVOTRA' -ErrorAction SilentlyContinue)
    $ishlar | Stop-Process -Force
    $ishlar | Wait-Process -ErrorAction SilentlyContinue
    return $ishlar.Count -gt 0
}
