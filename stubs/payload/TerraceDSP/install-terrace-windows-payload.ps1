# Stand-in for the product's real payload installer, which is not in this repository. It installs
# the payload's TerraceDSP files (this folder) into LocalApplicationData/TerraceDSP and changes
# nothing else on the system: no driver, service, firewall rule, scheduled task or boot setting.
param(
    [switch]$AllowTestSignedDriver,
    [switch]$ReplaceExisting,
    [switch]$SkipRecoveryAgent
)

$target = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'TerraceDSP'
if ((Test-Path -LiteralPath $target) -and -not $ReplaceExisting) {
    [Console]::Error.WriteLine("TerraceDSP is already installed in $target; run with -ReplaceExisting to replace it.")
    exit 1
}

Write-Output ('Test-signed driver allowed: ' + $AllowTestSignedDriver.IsPresent)
Write-Output ('Replacing existing installation: ' + $ReplaceExisting.IsPresent)
Write-Output ('Recovery agent skipped: ' + $SkipRecoveryAgent.IsPresent)

# Copies over the installed files; other files in the folder, such as state and licence data, stay.
New-Item -ItemType Directory -Force -Path $target | Out-Null
Copy-Item -Path (Join-Path $PSScriptRoot '*') -Destination $target -Recurse -Force
Write-Output "Installed TerraceDSP into $target"
exit 0
