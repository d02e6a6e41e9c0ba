# RegisterAzureProxy.ps1
# Registers this machine as an App Proxy connector of the tenant.
# Run through ExecutePS: no output, a failure is a terminating error.
param(
    [string]$token,
    [string]$tenantId
)

$ErrorActionPreference = 'Stop'

$body = @{ machineName = [Environment]::MachineName } | ConvertTo-Json
$null = Invoke-RestMethod -Method Post -Uri "https://$tenantId.registration.msappproxy.net/register/RegisterConnector" `
    -Headers @{ Authorization = "Bearer $token" } -ContentType 'application/json; charset=utf-8' -Body $body -ErrorAction Stop
