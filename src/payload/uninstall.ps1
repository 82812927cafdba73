# Removes what Setup made: the Start menu folder, the uninstall key and the install folder, this script's own.
# Windows will not delete a process's current folder, so the script leaves it first.
Set-Location ([IO.Path]::GetTempPath())
Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('ApplicationData')) 'Microsoft\Windows\Start Menu\Programs\CAPA Governance Trial') -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\CAPA Governance Trial' -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $PSScriptRoot -Recurse -Force
