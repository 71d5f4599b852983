# Registers "Velocity.exe --service" (beside this script) as the Windows service "Velocity", running
# as Local System and starting with Windows, then starts it. Run elevated; WindowsServiceManager
# runs it for the --install-service switch. A service of that name that exists already is pointed
# at this executable instead.
$ErrorActionPreference = 'Stop'
$name = 'Velocity'
$exe = Join-Path $PSScriptRoot 'Velocity.exe'
if (-not (Test-Path -LiteralPath $exe)) { throw "Velocity.exe was not found beside this script ($PSScriptRoot)." }
$binPath = '"' + $exe + '" --service'

$svc = Get-Service -Name $name -ErrorAction SilentlyContinue
if ($svc) {
    if ($svc.Status -ne 'Stopped') { Stop-Service -Name $name -Force; $svc.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(30)) }
    & sc.exe config $name binPath= $binPath start= auto obj= LocalSystem | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "sc.exe config failed with exit code $LASTEXITCODE." }
} else {
    New-Service -Name $name -DisplayName 'Velocity' -BinaryPathName $binPath -StartupType Automatic `
        -Description 'Velocity Enterprise Backup Suite: runs scheduled backups and restores.' | Out-Null
}
# Restart after a crash: after 1 minute, twice, then every 5 minutes; the count resets after a day.
& sc.exe failure $name reset= 86400 actions= restart/60000/restart/60000/restart/300000 | Out-Null

Start-Service -Name $name
(Get-Service -Name $name).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))
Write-Output "Service '$name' installed and running: $binPath"
