# Stops and removes the Windows service "Velocity" that install-service.ps1 registered. Run
# elevated; WindowsServiceManager runs it for the --uninstall-service switch. Nothing to do when
# the service is not installed.
$ErrorActionPreference = 'Stop'
$name = 'Velocity'

$svc = Get-Service -Name $name -ErrorAction SilentlyContinue
if (-not $svc) { Write-Output "Service '$name' is not installed."; exit 0 }
if ($svc.Status -ne 'Stopped') { Stop-Service -Name $name -Force; $svc.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(30)) }
& sc.exe delete $name | Out-Null
if ($LASTEXITCODE -ne 0) { throw "sc.exe delete failed with exit code $LASTEXITCODE." }
Write-Output "Service '$name' removed."
