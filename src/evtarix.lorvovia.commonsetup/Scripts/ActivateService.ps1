# ActivateService.ps1
# Sets a Windows service to start automatically and starts it.
# Run through ExecutePS: no output, a failure is a terminating error.
param(
    [string]$serviceName
)

$ErrorActionPreference = 'Stop'

Set-Service -Name $serviceName -StartupType Automatic -ErrorAction Stop
Start-Service -Name $serviceName -ErrorAction Stop
