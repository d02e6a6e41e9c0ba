# DeactivateService.ps1
# Stops a Windows service and disables it.
# Run through ExecutePS: no output, a failure is a terminating error.
param(
    [string]$serviceName
)

$ErrorActionPreference = 'Stop'

Stop-Service -Name $serviceName -Force -ErrorAction Stop
Set-Service -Name $serviceName -StartupType Disabled -ErrorAction Stop
